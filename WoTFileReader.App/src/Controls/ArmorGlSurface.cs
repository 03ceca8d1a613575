/*
 * Renders a vehicle's armour model inside an Avalonia OpenGL control with OpenGL ES 3.0 shaders.
 * It draws in one of three ways: plates in their own colours, a penetration map for a chosen
 * shell, or the textured visual model. Each render asks FrameSource for an ArmorGlFrame. Vertex
 * data is re-uploaded only when the frame's armour or visual version changes. The frame is drawn
 * into an offscreen multisampled target, which is then blitted into Avalonia's framebuffer. In
 * penetration mode a first pass sums the loss through spaced armour into a float texture, which
 * the second pass reads per pixel. GL objects live from OnOpenGlInit to OnOpenGlDeinit, and a
 * recoverable error sets a flag that stops further setup and drawing.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Threading;
using Silk.NET.OpenGL;
using WoTFileReader.Armor;
using WoTFileReader.Localization;

namespace WoTFileReader.App.Controls;

/// <summary>Die Panzeransicht auf der Grafikkarte: ein OpenGL-ES-Bild in Avalonia.</summary>
internal sealed class ArmorGlSurface : OpenGlControlBase
{
    /// <summary>
    /// Raised through the UI dispatcher once all GL objects exist, so handlers run on the UI thread
    /// rather than inside the GL callback.
    /// </summary>
    public event Action? Ready;
    /// <summary>
    /// Raised on the UI thread with the first recoverable exception from setup or drawing; after
    /// that the control draws nothing more.
    /// </summary>
    public event Action<Exception>? Failed;
    /// <summary>
    /// Called on each render with the control's size in device pixels (bounds times render
    /// scaling); returning null clears the surface to transparent instead of drawing.
    /// </summary>
    public Func<int, int, ArmorGlFrame?>? FrameSource;
    private GL? gl;
    /// <summary>
    /// Set by Fail; once true, OnOpenGlInit and OnOpenGlRender return at once, so a broken context
    /// is not tried again.
    /// </summary>
    private bool failed;
    private bool hasAnisotropy;
    /// <summary>
    /// Multisample count for the colour target: at most 4, and never more than the driver's
    /// GL_MAX_SAMPLES.
    /// </summary>
    private int samples;
    private uint armorProgram, depthProgram, spacedProgram, backdropProgram, penetrationProgram, visualProgram;
    private uint armorVao, armorVbo, visualVao, visualVbo;
    /// <summary>
    /// Vertex counts (three per triangle) of the three consecutive ranges in the armour buffer:
    /// plain armour first, then spaced and track plates, then modules.
    /// </summary>
    private int armorCount, spacedCount, moduleCount;
    /// <summary>
    /// Size the offscreen targets were last built for; 0 makes EnsureTargets build them on the next
    /// frame.
    /// </summary>
    private int targetWidth, targetHeight;
    /// <summary>
    /// Multisampled RGBA8 colour and depth renderbuffers that every mode draws into before the
    /// blit.
    /// </summary>
    private uint colorFbo, colorBuffer, colorDepth;
    /// <summary>
    /// Single-sample float target in which the spaced-armour pass accumulates per-pixel totals for
    /// the penetration pass.
    /// </summary>
    private uint spacedFbo, spacedTexture, spacedDepth;
    private const int FloatsPerArmorVertex = 12;   // Lage, Normale, Farbe, Stärke, Bauteil, Platte
    private const int FloatsPerVisualVertex = 9;   // Lage, Normale, Bildkoordinaten, Bauteil
    private const int MaxAnisotropyExt = 0x84FE;

    /// <summary>
    /// Only schedules another OnOpenGlRender; the frame content is fetched from FrameSource at that
    /// time.
    /// </summary>
    public void Redraw() => RequestNextFrameRendering();

    protected override void OnOpenGlInit(GlInterface glInterface)
    {
        if (failed) return;
        try
        {
            // Binds Silk.NET to the entry points of Avalonia's context; all later calls go through
            // this GL instance, which OnOpenGlDeinit clears again.
            GL api = GL.GetApi(glInterface.GetProcAddress);
            gl = api;
            // Runs before any GL object is created, so a missing extension throws while there is
            // still nothing to delete.
            RequireFeatures(api);
            CreatePrograms(api);
            armorVao = api.GenVertexArray();
            armorVbo = api.GenBuffer();
            visualVao = api.GenVertexArray();
            visualVbo = api.GenBuffer();
            // Only the framebuffer names are made here; their attachments depend on the control
            // size and are created in EnsureTargets.
            colorFbo = api.GenFramebuffer();
            spacedFbo = api.GenFramebuffer();
            Dispatcher.UIThread.Post(() => Ready?.Invoke());
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            Fail(ex);
        }
    }

    protected override void OnOpenGlDeinit(GlInterface glInterface)
    {
        // Deletes what this context owns, then resets the caches so a later OnOpenGlInit on a new
        // context starts from scratch.
        GL? api = gl;
        if (api is not null)
        {
            foreach (uint texture in textures)
                api.DeleteTexture(texture);
            // colorBuffer stays 0 until EnsureTargets has run once, and EnsureTargets creates the
            // four attachments together.
            if (colorBuffer != 0)
            {
                api.DeleteRenderbuffer(colorBuffer);
                api.DeleteRenderbuffer(colorDepth);
                api.DeleteTexture(spacedTexture);
                api.DeleteRenderbuffer(spacedDepth);
            }
            api.DeleteFramebuffer(colorFbo);
            api.DeleteFramebuffer(spacedFbo);
            api.DeleteVertexArray(armorVao);
            api.DeleteVertexArray(visualVao);
            api.DeleteBuffer(armorVbo);
            api.DeleteBuffer(visualVbo);
            foreach (uint program in new[] { armorProgram, depthProgram, spacedProgram, backdropProgram, penetrationProgram, visualProgram })
                api.DeleteProgram(program);
        }
        gl = null;
        // Cached uniform locations and texture handles belong to the old context's programs and
        // textures, so they are dropped along with them.
        uniforms.Clear();
        visualDraws.Clear();
        textures.Clear();
        // -1 marks both vertex buffers as not yet uploaded for the next context.
        uploadedArmor = uploadedVisual = -1;
        // A zero size makes EnsureTargets rebuild the offscreen targets, and zeroed handles keep
        // it from deleting names of the old context.
        targetWidth = targetHeight = 0;
        colorBuffer = colorDepth = spacedTexture = spacedDepth = 0;
    }

    protected override void OnOpenGlRender(GlInterface glInterface, int fb)
    {
        GL? api = gl;
        if (api is null || failed) return;
        try
        {
            // Avalonia bounds are in device-independent units; the render scaling turns them into
            // pixels, e.g. 400×300 at 1.5 gives about 600×450.
            double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            PixelSize size = PixelSize.FromSize(Bounds.Size, scale);
            ArmorGlFrame? frame = FrameSource?.Invoke(size.Width, size.Height);
            // fb is Avalonia's framebuffer for this control; it is bound and sized first so the
            // empty case below clears the right target.
            api.BindFramebuffer(FramebufferTarget.Framebuffer, (uint)fb);
            api.Viewport(0, 0, (uint)size.Width, (uint)size.Height);
            if (frame is null)
            {
                api.ClearColor(0, 0, 0, 0);
                api.Clear(ClearBufferMask.ColorBufferBit);
                return;
            }
            // Draw renders offscreen and ends by blitting the image into fb.
            Draw(api, frame, (uint)fb);
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            Fail(ex);
        }
    }

    /// <summary>
    /// The flag is set before posting, so any render already queued returns early. The event is
    /// posted so handler code runs on the UI thread, not inside the GL callback.
    /// </summary>
    private void Fail(Exception ex)
    {
        failed = true;
        Dispatcher.UIThread.Post(() => Failed?.Invoke(ex));
    }

    // -- Aufbau --------------------------------------------------------------

    private void RequireFeatures(GL api)
    {
        // Extension names are queried by index and collected into a set for the lookups below.
        var extensions = new HashSet<string>();
        api.GetInteger(GLEnum.NumExtensions, out int count);
        for (uint i = 0; i < count; i++) extensions.Add(api.GetStringS(StringName.Extensions, i));
        // Desktop OpenGL has float colour buffers and their blending in its core; only OpenGL ES names them as extensions.
        foreach (string extension in new[] { "GL_EXT_color_buffer_float", "GL_EXT_float_blend" })
            if (GlVersion.Type == GlProfileType.OpenGLES && !extensions.Contains(extension))
                throw new NotSupportedException(Tr.L("OpenGL-Erweiterung fehlt: ") + extension);
        // Optional: without this extension, textures get plain trilinear mipmap filtering.
        hasAnisotropy = extensions.Contains("GL_EXT_texture_filter_anisotropic");
        api.GetInteger(GLEnum.MaxSamples, out int available);
        // Caps the multisample count at 4; a driver that reports 2 gets 2.
        samples = Math.Min(4, available);
    }

    /// <summary>
    /// The five armour programs share ArmorVertex, and so one vertex layout, and differ only in the
    /// fragment stage; the visual program has its own layout.
    /// </summary>
    private void CreatePrograms(GL api)
    {
        armorProgram = Link(api, ArmorVertex, ThicknessFragment);
        depthProgram = Link(api, ArmorVertex, DepthFragment);
        spacedProgram = Link(api, ArmorVertex, SpacedFragment);
        backdropProgram = Link(api, ArmorVertex, BackdropFragment);
        penetrationProgram = Link(api, ArmorVertex, PenetrationFragment);
        visualProgram = Link(api, VisualVertex, VisualFragment);
    }

    /// <summary>
    /// If linking fails, the driver's link log becomes part of the exception message. On success
    /// both shader objects are deleted straight away, and the linked program keeps working without
    /// them.
    /// </summary>
    private static uint Link(GL api, string vertex, string fragment)
    {
        uint program = api.CreateProgram();
        uint vs = Compile(api, ShaderType.VertexShader, vertex);
        uint fs = Compile(api, ShaderType.FragmentShader, fragment);
        api.AttachShader(program, vs);
        api.AttachShader(program, fs);
        api.LinkProgram(program);
        api.GetProgram(program, ProgramPropertyARB.LinkStatus, out int status);
        if (status == 0) throw new InvalidOperationException(Tr.L("Shader nicht gelinkt: ") + api.GetProgramInfoLog(program));
        api.DeleteShader(vs);
        api.DeleteShader(fs);
        return program;
    }

    /// <summary>
    /// Every source gets Header in front, so every stage is compiled as GLSL ES 3.00 with
    /// high-precision floats and ints.
    /// </summary>
    private static uint Compile(GL api, ShaderType type, string source)
    {
        uint shader = api.CreateShader(type);
        api.ShaderSource(shader, Header + source);
        api.CompileShader(shader);
        api.GetShader(shader, ShaderParameterName.CompileStatus, out int status);
        if (status == 0) throw new InvalidOperationException(Tr.L("Shader nicht übersetzt: ") + api.GetShaderInfoLog(shader));
        return shader;
    }

    /// <summary>
    /// Locations are cached per program and name, including -1 for names a program does not use. GL
    /// ignores uniform calls at location -1, so lookups for unused uniforms simply have no effect.
    /// </summary>
    private readonly Dictionary<(uint Program, string Name), int> uniforms = new();
    /// <summary>
    /// Versions of the frame data last uploaded to armorVbo and visualVbo; Draw compares them with
    /// the frame's versions to decide whether to upload again.
    /// </summary>
    private int uploadedArmor = -1, uploadedVisual = -1;
    /// <summary>
    /// Runs of consecutive visual triangles that share one texture index, stored as first vertex,
    /// vertex count and index into textures.
    /// </summary>
    private readonly List<(int First, int Count, int Texture)> visualDraws = new();
    /// <summary>
    /// GL texture names in the order of the visual's Textures list; 0 stands for a missing image,
    /// and DrawVisual draws that run untextured.
    /// </summary>
    private readonly List<uint> textures = new();

    private int Uniform(GL api, uint program, string name)
    {
        if (!uniforms.TryGetValue((program, name), out int value))
        {
            value = api.GetUniformLocation(program, name);
            uniforms[(program, name)] = value;
        }
        return value;
    }

    /// <summary>
    /// Maps 0–255 channels to 0–1, e.g. R 128 becomes about 0.502; alpha is dropped.
    /// </summary>
    private static Vector3 Rgb(Color color) => new(color.R / 255f, color.G / 255f, color.B / 255f);

    // -- Daten ---------------------------------------------------------------

    private unsafe void UploadArmor(GL api, ArmorGlFrame frame)
    {
        // The counts are reset first, so a frame without a model or plates uploads a buffer that
        // no draw call reads.
        armorCount = spacedCount = moduleCount = 0;
        int triangles = frame.ArmorPlates.Length;
        // Sized for every triangle; triangles of any other plate kind are skipped by all three
        // passes and leave zeros at the end that no DrawArrays range reaches.
        var data = new float[triangles * 3 * FloatsPerArmorVertex];
        VehicleArmorModel model = frame.Model;
        if (model is not null && triangles > 0)
        {
            int offset = 0;
            // Each call appends one kind group, so three calls order the buffer into armour,
            // spaced/track and module ranges without sorting the input. Each triangle repeats its
            // flat normal, colour and plate data on all three vertices.
            void Write(Func<PlateKind, bool> kinds, ref int counter)
            {
                for (int i = 0; i < triangles; i++)
                {
                    // frame.ArmorPlates[i] is the model plate index of triangle i; normals and
                    // parts use the same i, and vertices sit at 3i to 3i+2.
                    ArmorPlate plate = model.Plates[frame.ArmorPlates[i]];
                    if (!kinds(plate.Kind)) continue;
                    counter += 3;
                    Vector3 color = Rgb(ArmorView.PlateColor(plate));
                    Vector3 normal = frame.ArmorNormals[i];
                    for (int v = 0; v < 3; v++)
                    {
                        Vector3 vertex = frame.ArmorVertices[3 * i + v];
                        data[offset++] = vertex.X; data[offset++] = vertex.Y; data[offset++] = vertex.Z;
                        data[offset++] = normal.X; data[offset++] = normal.Y; data[offset++] = normal.Z;
                        data[offset++] = color.X; data[offset++] = color.Y; data[offset++] = color.Z;
                        // Thickness, part and plate index travel together as one vec3 at location
                        // 3. The part becomes the uPose index in the vertex shader, and the plate
                        // index is matched against uHovered in the fragment shaders.
                        data[offset++] = (float)plate.Thickness;
                        data[offset++] = (int)frame.ArmorParts[i];
                        data[offset++] = frame.ArmorPlates[i];
                    }
                }
            }
            Write(k => k == PlateKind.Armor, ref armorCount);
            Write(k => k == PlateKind.Spaced || k == PlateKind.Track, ref spacedCount);
            Write(k => k == PlateKind.Module, ref moduleCount);
        }

        // Attribute pointers are recorded in the bound VAO together with the bound buffer, so
        // later draws only need to bind armorVao.
        api.BindVertexArray(armorVao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, armorVbo);
        fixed (float* pointer = data)
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), pointer, BufferUsageARB.StaticDraw);
        const uint stride = FloatsPerArmorVertex * sizeof(float);
        Attribute(api, 0, 3, stride, 0);
        Attribute(api, 1, 3, stride, 3);
        Attribute(api, 2, 3, stride, 6);
        Attribute(api, 3, 3, stride, 9);
        // Draw now skips this upload until the frame's ArmorVersion changes.
        uploadedArmor = frame.ArmorVersion;
    }

    private unsafe void UploadVisual(GL api, ArmorGlFrame frame)
    {
        // Textures of the previous visual are freed before new ones are made; 0 entries stand for
        // missing images and own no texture.
        foreach (uint texture in textures)
            if (texture != 0) api.DeleteTexture(texture);
        textures.Clear();
        visualDraws.Clear();
        int triangles = frame.VisualTextures.Length;
        var data = new float[triangles * 3 * FloatsPerVisualVertex];
        int offset = 0;
        for (int i = 0; i < triangles; i++)
        {
            Vector3 normal = frame.VisualNormals[i];
            for (int v = 0; v < 3; v++)
            {
                Vector3 vertex = frame.VisualVertices[3 * i + v];
                Vector2 uv = frame.VisualUvs[3 * i + v];
                data[offset++] = vertex.X; data[offset++] = vertex.Y; data[offset++] = vertex.Z;
                data[offset++] = normal.X; data[offset++] = normal.Y; data[offset++] = normal.Z;
                data[offset++] = uv.X; data[offset++] = uv.Y;
                // The part is stored as a float, and int(aPart) in VisualVertex turns it back into
                // the uPose index.
                data[offset++] = (int)frame.VisualParts[i];
            }
            // Gleich texturierte Dreiecke hintereinander reihen sich zu weniger Zeichenaufrufen.
            int last = visualDraws.Count - 1;
            // Example: triangle texture indices 2, 2, 5, 2 give runs (0, 6, 2), (6, 3, 5) and (9,
            // 3, 2); the last 2 starts a new run because only the latest run is checked.
            if (last >= 0 && visualDraws[last].Texture == frame.VisualTextures[i])
                visualDraws[last] = (visualDraws[last].First, visualDraws[last].Count + 3, frame.VisualTextures[i]);
            else
                visualDraws.Add((3 * i, 3, frame.VisualTextures[i]));
        }
        api.BindVertexArray(visualVao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, visualVbo);
        fixed (float* pointer = data)
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), pointer, BufferUsageARB.StaticDraw);
        const uint stride = FloatsPerVisualVertex * sizeof(float);
        Attribute(api, 0, 3, stride, 0);
        Attribute(api, 1, 3, stride, 3);
        Attribute(api, 2, 2, stride, 6);
        Attribute(api, 3, 1, stride, 8);
        // Texture indices in VisualTextures point into visual.Textures; with no visual the list
        // stays empty, and every run is drawn untextured.
        var visual = frame.Visual;
        if (visual is not null)
            foreach (TextureImage? image in visual.Textures)
                textures.Add(image is null ? 0 : UploadTexture(api, image));
        uploadedVisual = frame.VisualVersion;
    }

    private unsafe uint UploadTexture(GL api, TextureImage image)
    {
        // The uint pixel array is passed as bytes, four per pixel; VisualFragment deals with the
        // channel order when it samples.
        uint texture = api.GenTexture();
        api.BindTexture(TextureTarget.Texture2D, texture);
        fixed (uint* pixels = image.Pixels)
            api.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)image.Width, (uint)image.Height, 0,
                PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        // Mipmaps must exist for the LinearMipmapLinear minification set next; without them the
        // texture would be incomplete.
        api.GenerateMipmap(TextureTarget.Texture2D);
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        // Repeat wrapping makes UV coordinates outside 0–1 tile the texture.
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.Repeat);
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.Repeat);
        // Set only when the extension was found, because drivers without it do not know this
        // parameter; 8 is the requested maximum anisotropy.
        if (hasAnisotropy) api.TexParameter(TextureTarget.Texture2D, (TextureParameterName)MaxAnisotropyExt, 8f);
        return texture;
    }

    /// <summary>
    /// Offsets are given in floats and turned into the byte offset GL expects, e.g. offset 9 in
    /// 12-float vertices means byte 36 within each 48-byte stride.
    /// </summary>
    private static unsafe void Attribute(GL api, uint index, int size, uint stride, int offsetFloats)
    {
        api.EnableVertexAttribArray(index);
        api.VertexAttribPointer(index, size, VertexAttribPointerType.Float, false, stride, (void*)(offsetFloats * sizeof(float)));
    }

    // -- Zeichnen ------------------------------------------------------------

    private void EnsureTargets(GL api, int width, int height)
    {
        // Targets are rebuilt only when the size changes. The spaced texture is read with
        // texelFetch, so both targets must always match the frame size.
        if (width == targetWidth && height == targetHeight) return;
        targetWidth = width; targetHeight = height;
        // On the first call colorBuffer is still 0, so there is nothing to delete.
        if (colorBuffer != 0)
        {
            api.DeleteRenderbuffer(colorBuffer);
            api.DeleteRenderbuffer(colorDepth);
            api.DeleteTexture(spacedTexture);
            api.DeleteRenderbuffer(spacedDepth);
        }
        colorBuffer = api.GenRenderbuffer(); api.BindRenderbuffer(RenderbufferTarget.Renderbuffer, colorBuffer);
        // The colour target is multisampled and cannot be shown directly; Draw resolves it with a
        // blit.
        api.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, (uint)samples, InternalFormat.Rgba8, (uint)width, (uint)height);
        colorDepth = api.GenRenderbuffer(); api.BindRenderbuffer(RenderbufferTarget.Renderbuffer, colorDepth);
        api.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, (uint)samples, InternalFormat.DepthComponent24, (uint)width, (uint)height);
        api.BindFramebuffer(FramebufferTarget.Framebuffer, colorFbo);
        api.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, RenderbufferTarget.Renderbuffer, colorBuffer);
        api.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, colorDepth);
        // Throws, and so ends rendering through Fail, if the driver rejects this combination of
        // formats and sample count.
        CheckComplete(api, "Bild");

        spacedTexture = api.GenTexture(); api.BindTexture(TextureTarget.Texture2D, spacedTexture);
        // RGBA32F as a render target needs GL_EXT_color_buffer_float, and the additive blend into
        // it needs GL_EXT_float_blend on OpenGL ES. That is why RequireFeatures refuses to run there without both.
        // The texture is read with texelFetch at gl_FragCoord, so it must match the colour
        // target's size, and both are created with the same width and height.
        api.TexStorage2D(TextureTarget.Texture2D, 1, SizedInternalFormat.Rgba32f, (uint)width, (uint)height);
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        spacedDepth = api.GenRenderbuffer(); api.BindRenderbuffer(RenderbufferTarget.Renderbuffer, spacedDepth);
        // The spaced pass has its own single-sample depth buffer: all attachments of one
        // framebuffer must share a sample count, so the multisampled colorDepth could not be
        // attached here.
        api.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.DepthComponent24, (uint)width, (uint)height);
        api.BindFramebuffer(FramebufferTarget.Framebuffer, spacedFbo);
        api.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, spacedTexture, 0);
        api.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, spacedDepth);
        CheckComplete(api, Tr.L("Schürzen"));
    }

    private static void CheckComplete(GL api, string name)
    {
        // Checks whichever framebuffer is bound, so callers must bind the one they mean first.
        GLEnum status = api.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
            throw new InvalidOperationException(Tr.L("Zeichenziel „{0}“ unvollständig: {1}", name, status));
    }

    private void Draw(GL api, ArmorGlFrame frame, uint target)
    {
        // A zero-sized frame is drawn as 1×1, so renderbuffer and texture sizes stay valid.
        int width = Math.Max(1, frame.Width), height = Math.Max(1, frame.Height);
        // Uploads happen only when the frame reports a new version, so camera moves and hover
        // changes reuse the existing buffers.
        if (uploadedArmor != frame.ArmorVersion) UploadArmor(api, frame);
        if (uploadedVisual != frame.VisualVersion) UploadVisual(api, frame);
        EnsureTargets(api, width, height);
        api.Viewport(0, 0, (uint)width, (uint)height);
        // State is set the same way on every frame: no blending, both faces drawn, nearest surface
        // wins. DrawSpacedLoss changes blending and masks, then restores them.
        api.Disable(EnableCap.Blend);
        api.Disable(EnableCap.CullFace);
        api.Enable(EnableCap.DepthTest);
        api.DepthFunc(DepthFunction.Less);
        api.DepthMask(true);
        api.ColorMask(true, true, true, true);
        api.ClearColor(0, 0, 0, 0);

        // DrawPenetration reads the spaced totals, so this pass must finish first; it also binds
        // its own framebuffer, which is why it runs before colorFbo is bound.
        if (frame.Mode == ArmorGlMode.Penetration)
            DrawSpacedLoss(api, frame);

        api.BindFramebuffer(FramebufferTarget.Framebuffer, colorFbo);
        api.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        switch (frame.Mode)
        {
            case ArmorGlMode.Penetration:
                DrawPenetration(api, frame);
                break;
            case ArmorGlMode.Visual:
                DrawVisual(api, frame);
                break;
            default:
                UseArmor(api, armorProgram, frame);
                // The default mode draws all three ranges (armour, spaced/track and modules) in
                // one call.
                api.DrawArrays(PrimitiveType.Triangles, 0, (uint)(armorCount + spacedCount + moduleCount));
                break;
        }
        // Resolves the multisampled image into Avalonia's framebuffer. A multisample resolve needs
        // source and destination rectangles of equal size, which they are here.
        api.BindFramebuffer(FramebufferTarget.ReadFramebuffer, colorFbo);
        api.BindFramebuffer(FramebufferTarget.DrawFramebuffer, target);
        api.BlitFramebuffer(0, 0, width, height, 0, 0, width, height, ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
        // Leaves Avalonia's framebuffer bound for both reading and drawing when the callback
        // returns.
        api.BindFramebuffer(FramebufferTarget.Framebuffer, target);
    }

    /// <summary>Addiert den Verlust der Schürzen löcherweise, bevor die Panzerung durchsucht wird.</summary>
    private void DrawSpacedLoss(GL api, ArmorGlFrame frame)
    {
        // Afterwards each pixel of spacedTexture holds: r = summed effective thickness of the
        // front-facing spaced plates in front of the armour; g = how many there are; b = their
        // summed nominal thickness; a = the largest value of 2000 − distance, raised by 4000 for a
        // ricochet.
        api.BindFramebuffer(FramebufferTarget.Framebuffer, spacedFbo);
        api.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        // Nur die Tiefe nach vorn ziehen, damit keine Schürze eine Panzerung verdeckt
        api.ColorMask(false, false, false, false);
        UseArmor(api, depthProgram, frame);
        // Writing only depth from the armour range makes the later depth test reject spaced
        // fragments that lie behind the armour.
        api.DrawArrays(PrimitiveType.Triangles, 0, (uint)armorCount);
        api.ColorMask(true, true, true, true);
        // With depth writes off, every spaced layer in front of the armour passes the test, so all
        // of them are summed, not just the nearest.
        api.DepthMask(false);
        api.Enable(EnableCap.Blend);
        api.BlendFunc(BlendingFactor.One, BlendingFactor.One);
        // Colour channels add up across layers, while alpha keeps the maximum: the nearest plate,
        // unless a ricochet's extra 4000 outranks it.
        api.BlendEquationSeparate(BlendEquationModeEXT.FuncAdd, BlendEquationModeEXT.Max);
        UseArmor(api, spacedProgram, frame);
        SetRules(api, spacedProgram, frame);
        api.DrawArrays(PrimitiveType.Triangles, armorCount, (uint)spacedCount);
        api.Disable(EnableCap.Blend);
        // Restores the blend equation and depth writes that Draw expects for the following passes.
        api.BlendEquation(BlendEquationModeEXT.FuncAdd);
        api.DepthMask(true);
    }

    private void DrawPenetration(GL api, ArmorGlFrame frame)
    {
        // Spaced plates and modules are drawn dimmed first. Clearing depth afterwards puts the
        // armour plates on top of them wherever they overlap on screen.
        UseArmor(api, backdropProgram, frame);
        api.DrawArrays(PrimitiveType.Triangles, armorCount, (uint)(spacedCount + moduleCount));
        api.Clear(ClearBufferMask.DepthBufferBit);
        UseArmor(api, penetrationProgram, frame);
        SetRules(api, penetrationProgram, frame);
        api.ActiveTexture(TextureUnit.Texture0);
        api.BindTexture(TextureTarget.Texture2D, spacedTexture);
        api.Uniform1(Uniform(api, penetrationProgram, "uSpaced"), 0);
        SetColor(api, penetrationProgram, "uPenColor", ArmorView.PenColor);
        SetColor(api, penetrationProgram, "uMaybeColor", ArmorView.MaybeColor);
        SetColor(api, penetrationProgram, "uNoPenColor", ArmorView.NoPenColor);
        SetColor(api, penetrationProgram, "uRicochetColor", ArmorView.RicochetColor);
        api.DrawArrays(PrimitiveType.Triangles, 0, (uint)armorCount);
    }

    private void DrawVisual(GL api, ArmorGlFrame frame)
    {
        api.UseProgram(visualProgram);
        SetCamera(api, visualProgram, frame);
        api.BindVertexArray(visualVao);
        api.ActiveTexture(TextureUnit.Texture0);
        api.Uniform1(Uniform(api, visualProgram, "uTexture"), 0);
        SetColor(api, visualProgram, "uPlain", ArmorView.UntexturedColor);
        int textured = Uniform(api, visualProgram, "uTextured");
        foreach (var (first, count, texture) in visualDraws)
        {
            // A texture index outside the list, or a missing image, falls back to handle 0 and the
            // uPlain colour.
            uint handle = texture >= 0 && texture < textures.Count ? textures[texture] : 0;
            api.Uniform1(textured, handle != 0 ? 1f : 0f);
            api.BindTexture(TextureTarget.Texture2D, handle);
            api.DrawArrays(PrimitiveType.Triangles, first, (uint)count);
        }
    }

    /// <summary>
    /// Binds the program, the camera uniforms and the armour VAO; callers then choose the vertex
    /// range to draw.
    /// </summary>
    private void UseArmor(GL api, uint program, ArmorGlFrame frame)
    {
        api.UseProgram(program);
        SetCamera(api, program, frame);
        api.BindVertexArray(armorVao);
        // The hovered plate index goes in as a float, to match the float plate index in the vertex
        // data.
        api.Uniform1(Uniform(api, program, "uHovered"), (float)frame.HoveredPlate);
    }

    private void SetRules(GL api, uint program, ArmorGlFrame frame)
    {
        // Used only by the spaced and penetration programs, the two that include RulesCode.
        api.Uniform1(Uniform(api, program, "uShell"), (int)frame.Shell);
        api.Uniform1(Uniform(api, program, "uCaliber"), frame.Caliber);
        api.Uniform1(Uniform(api, program, "uPenetration"), frame.Penetration);
    }

    private void SetColor(GL api, uint program, string name, Color color)
    {
        Vector3 rgb = Rgb(color);
        api.Uniform3(Uniform(api, program, name), rgb.X, rgb.Y, rgb.Z);
    }

    private unsafe void SetCamera(GL api, uint program, ArmorGlFrame frame)
    {
        // Only the 3×3 rotation part of ViewRotation is used. GL reads the nine floats column by
        // column, so uView * x in GLSL equals transforming the row vector x by this matrix the way
        // System.Numerics does.
        Matrix4x4 view = frame.ViewRotation;
        float* matrix = stackalloc float[9]
        {
            view.M11, view.M12, view.M13,
            view.M21, view.M22, view.M23,
            view.M31, view.M32, view.M33
        };
        api.UniformMatrix3(Uniform(api, program, "uView"), 1, false, matrix);
        Matrix4x4 identity = Matrix4x4.Identity;
        // A part value of 3 gets the identity. Matrix4x4's fields are read by GL as column-major,
        // so uPose * v matches Vector4.Transform(v, pose).
        Matrix4x4* poses = stackalloc Matrix4x4[4] { frame.Hull, frame.Turret, frame.Gun, identity };
        api.UniformMatrix4(Uniform(api, program, "uPose"), 4, false, (float*)poses);
        api.Uniform3(Uniform(api, program, "uCenter"), frame.Center.X, frame.Center.Y, frame.Center.Z);
        api.Uniform1(Uniform(api, program, "uDistance"), frame.Distance);
        // Perspective scale from a focal length in pixels: NDC x = uClip.x · v.x / d. For example,
        // focal 800 on a 1600-pixel-wide frame gives uClip.x = −1, which also mirrors x.
        api.Uniform2(Uniform(api, program, "uClip"), -2 * frame.Focal / frame.Width, 2 * frame.Focal / frame.Height);
        // Near and far planes sit 2.5 radii in front of and behind the centre, with near kept at
        // 0.01 or more.
        float near = Math.Max(0.01f, frame.Distance - 2.5f * frame.Radius);
        float far = frame.Distance + 2.5f * frame.Radius;
        // With w = d, z = uDepth.x · d + uDepth.y maps near to −1 and far to +1. Example: distance
        // 10 and radius 2 give near 5, far 15 and a = −15, so uDepth = (2, −15); d = 5 yields (10
        // − 15)/5 = −1.
        float a = 2 * near * far / (near - far);
        api.Uniform2(Uniform(api, program, "uDepth"), 1 - a / far, a);
        Vector3 light = ArmorView.LightDirection;
        api.Uniform3(Uniform(api, program, "uLight"), light.X, light.Y, light.Z);
    }

    // -- Shader --------------------------------------------------------------

    private const string Header = "#version 300 es\nprecision highp float;\nprecision highp int;\n";

    /// <summary>
    /// place() moves a vertex by its part's pose and rotates it about uCenter into view space. The
    /// camera sits on the +z axis at uDistance, so d is the depth in front of it and vRay points
    /// from the camera to the vertex.
    /// </summary>
    private const string CameraCode = """
        uniform mat3 uView;
        uniform mat4 uPose[4];
        uniform vec3 uCenter;
        uniform float uDistance;
        uniform vec2 uClip;
        uniform vec2 uDepth;
        out vec3 vNormal;
        out vec3 vRay;
        void place(vec3 position, vec3 normal, int part) {
          vec3 p = (uPose[part] * vec4(position, 1.0)).xyz;
          vec3 v = uView * (p - uCenter);
          float d = uDistance - v.z;
          vNormal = uView * (mat3(uPose[part]) * normal);
          vRay = vec3(v.xy, -d);
          gl_Position = vec4(uClip * v.xy, uDepth.x * d + uDepth.y, d);
        }

        """;

    /// <summary>
    /// The flat outputs take a single vertex's value per triangle; UploadArmor writes the same
    /// values to all three vertices, so which vertex supplies them does not matter.
    /// </summary>
    private const string ArmorVertex = CameraCode + """
        layout(location = 0) in vec3 aPosition;
        layout(location = 1) in vec3 aNormal;
        layout(location = 2) in vec3 aColor;
        layout(location = 3) in vec3 aData; // Stärke, Bauteil, Platte
        flat out vec3 vColor;
        flat out float vThickness;
        flat out float vPlate;
        void main() {
          place(aPosition, aNormal, int(aData.y));
          vColor = aColor;
          vThickness = aData.x;
          vPlate = aData.z;
        }
        """;

    private const string VisualVertex = CameraCode + """
        layout(location = 0) in vec3 aPosition;
        layout(location = 1) in vec3 aNormal;
        layout(location = 2) in vec2 aUv;
        layout(location = 3) in float aPart;
        out vec2 vUv;
        void main() {
          place(aPosition, aNormal, int(aPart));
          vUv = aUv;
        }
        """;

    /// <summary>
    /// Inputs shared by the armour fragment programs; they must match ArmorVertex's outputs by name
    /// and qualifier.
    /// </summary>
    private const string ArmorInputs = """
        in vec3 vNormal;
        in vec3 vRay;
        flat in vec3 vColor;
        flat in float vThickness;
        flat in float vPlate;
        uniform vec3 uLight;
        uniform float uHovered;
        out vec4 result;

        """;

    /// <summary>
    /// Lighting is two-sided through abs(), ranging from 0.38 edge-on to 1.0 when facing the light;
    /// the hovered plate is lifted 35% toward white.
    /// </summary>
    private const string ThicknessFragment = ArmorInputs + """
        void main() {
          float shade = 0.38 + 0.62 * abs(dot(normalize(vNormal), uLight));
          vec3 color = abs(vPlate - uHovered) < 0.5 ? mix(vColor, vec3(1.0), 0.35) : vColor;
          result = vec4(color * shade, 1.0);
        }
        """;

    /// <summary>
    /// Used only for the depth-only armour pass, where colour writes are masked off.
    /// </summary>
    private const string DepthFragment = """
        out vec4 result;
        void main() { result = vec4(0.0); }
        """;

    /// <summary>Dieselbe Rechnung wie der Reiter, nur für ganze Tafeln in GLSL.</summary>
    private const string RulesCode = """
        uniform int uShell; // 0 AP, 1 APCR, 2 HEAT, 3 HE
        uniform float uCaliber;
        uniform float uPenetration;
        const float Spread = 0.25;
        const float Degrees = 57.29577951;
        const float Infinite = 1.0e9;
        const float JetLossPerMeter = 0.5;

        void hit(float thickness, float angle, out float effective, out bool ricochet) {
          bool overmatch = thickness > 0.0 && uCaliber > 3.0 * thickness;
          float normalization = uShell == 0 ? 5.0 : uShell == 1 ? 2.0 : 0.0;
          if (normalization > 0.0 && thickness > 0.0 && uCaliber > 2.0 * thickness) {
            normalization *= 1.4 * uCaliber / (2.0 * thickness);
          }
          float normalized = max(0.0, angle - normalization);
          float limit = uShell == 2 ? 85.0 : uShell == 3 ? 90.0 : 70.0;
          ricochet = uShell != 3 && !overmatch && angle >= limit;
          float c = cos(normalized / Degrees);
          effective = c <= 1.0e-6 ? Infinite : thickness / c;
        }

        float chance(float effective) {
          float low = uPenetration * (1.0 - Spread);
          float high = uPenetration * (1.0 + Spread);
          if (effective <= low) { return 1.0; }
          return effective >= high ? 0.0 : (high - effective) / (high - low);
        }

        """;

    /// <summary>
    /// Faces turned away from the camera are discarded, so only faces toward the viewer add to the
    /// totals; effective thickness is capped at 10000. In hit(), AP with calibre 100 against 40
    /// thickness: 100 &gt; 80 raises normalisation from 5 to 5 · 1.4 · 100/80 = 8.75. Thickness 100
    /// at 60° with normalisation 5 gives 100 / cos 55° ≈ 174. A calibre above three times the
    /// thickness blocks ricochet, and HE never ricochets.
    /// </summary>
    private const string SpacedFragment = ArmorInputs + RulesCode + """
        void main() {
          float facing = dot(normalize(vNormal), normalize(vRay));
          if (facing >= 0.0) { discard; }
          float effective; bool ricochet;
          hit(vThickness, acos(min(1.0, -facing)) * Degrees, effective, ricochet);
          result = vec4(min(effective, 10000.0), 1.0, vThickness, (ricochet ? 4000.0 : 0.0) + 2000.0 - length(vRay));
        }
        """;

    /// <summary>
    /// Modules and spaced plates are mixed 55% toward a dark grey and shaded from 0.38 to 1.0.
    /// </summary>
    private const string BackdropFragment = ArmorInputs + """
        void main() {
          float shade = 0.38 + 0.62 * abs(dot(normalize(vNormal), uLight));
          result = vec4(mix(vColor, vec3(30.0 / 255.0), 0.55) * shade, 1.0);
        }
        """;

    /// <summary>
    /// The needed value is the plate's effective thickness plus the summed spaced loss. chance()
    /// ramps linearly between 75% and 125% of penetration: penetration 200 gives 1 at 150 or less,
    /// 0.5 at 200 and 0 at 250 or more. For HEAT behind spaced armour, the plate's share is divided
    /// by jetFactor. first turns alpha back into the nearest plate's distance. Example: a gap of
    /// 1.2 beyond it, minus 200 × 0.001, leaves 1.0, so the factor is 0.5 and the share doubles.
    /// </summary>
    private const string PenetrationFragment = ArmorInputs + RulesCode + """
        uniform highp sampler2D uSpaced;
        uniform vec3 uPenColor;
        uniform vec3 uMaybeColor;
        uniform vec3 uNoPenColor;
        uniform vec3 uRicochetColor;
        void main() {
          vec3 n = normalize(vNormal);
          vec4 spaced = texelFetch(uSpaced, ivec2(gl_FragCoord.xy), 0);
          float c = clamp(abs(dot(n, normalize(vRay))), 0.0, 1.0);
          float effective; bool ricochet;
          hit(vThickness, acos(c) * Degrees, effective, ricochet);
          bool heStopped = uShell == 3 && spaced.g > 0.5;
          // Hinter einer Schürze läuft die Hohlladung als Strahl weiter: Sie verliert in der Luft und prallt nicht mehr ab
          bool jet = uShell == 2 && spaced.g > 0.5;
          bool spacedRicochet = spaced.a >= 3000.0;
          float first = 2000.0 - (spacedRicochet ? spaced.a - 4000.0 : spaced.a);
          float jetFactor = max(0.0, 1.0 - max(0.0, length(vRay) - first - spaced.b * 0.001) * JetLossPerMeter);
          float needed = !jet ? effective + spaced.r : jetFactor <= 0.0 ? Infinite : spaced.r + effective / jetFactor;
          float p = heStopped ? 0.0 : chance(needed);
          vec3 color;
          if ((ricochet && !jet) || spacedRicochet) { color = uRicochetColor; }
          else if (p >= 1.0) { color = uPenColor; }
          else if (p <= 0.0) { color = uNoPenColor; }
          else { color = p >= 0.5 ? mix(uMaybeColor, uPenColor, (p - 0.5) * 2.0) : mix(uNoPenColor, uMaybeColor, p * 2.0); }
          if (abs(vPlate - uHovered) < 0.5) { color = mix(color, vec3(1.0), 0.25); }
          result = vec4(color * (0.45 + 0.55 * abs(dot(n, uLight))), 1.0);
        }
        """;

    /// <summary>
    /// Untextured runs use uPlain. Shading runs from 0.6 to 1.25 and is clamped, so bright faces
    /// stop at white.
    /// </summary>
    private const string VisualFragment = """
        in vec3 vNormal;
        in vec3 vRay;
        in vec2 vUv;
        uniform vec3 uLight;
        uniform sampler2D uTexture;
        uniform float uTextured;
        uniform vec3 uPlain;
        out vec4 result;
        void main() {
          vec3 color = uPlain;
          if (uTextured > 0.5) {
            vec4 texel = texture(uTexture, vUv);
            if (texel.a < 0.02) { discard; } // durchsichtig (z. B. Netze)
            color = texel.bgr; // TextureImage liegt als BGRA im Speicher
          }
          float shade = 0.6 + 0.65 * abs(dot(normalize(vNormal), uLight));
          result = vec4(min(color * shade, vec3(1.0)), 1.0);
        }
        """;
}
