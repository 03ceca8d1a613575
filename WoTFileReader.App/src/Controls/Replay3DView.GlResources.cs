/*
 * Manages the OpenGL side of the 3D replay view. It uploads terrain, tank models, textures,
 * instanced map objects and trees into GPU buffers, draws the map objects, and keeps a
 * multisampled offscreen target that matches the control's pixel size. On deinit it releases every
 * one of these resources. Each upload helper binds its vertex array before setting attribute
 * pointers, so the layout is stored in that array. Uniform locations are cached per program in a
 * dictionary that deinit clears along with the meshes. Map objects are uploaded a few at a time
 * across frames until all are on the GPU.
 */
using System.Diagnostics;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;
using Avalonia.Threading;
using Silk.NET.OpenGL;
using WoTFileReader.Armor;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
{
    /// <summary>
    /// Frees every GL object this view owns and then resets the bookkeeping fields, so a later init
    /// starts from empty state. The environment teardown gets the field directly, even when it is
    /// already null; the deletes below only run while the context is still available.
    /// </summary>
    protected override void OnOpenGlDeinit(GlInterface glInterface)
    {
        deinitEnvironment(gl);
        if (gl is { } api)
        {
            foreach (var mesh in tankMeshes.Values) deleteMesh(api, mesh);
            deleteObjects(api);
            deinitHeat(api);
            if (mapTexture != 0) api.DeleteTexture(mapTexture);
            // The depth renderbuffer is deleted together with the color one, because ensureTarget
            // always creates the two as a pair.
            if (colorBuffer != 0) { api.DeleteRenderbuffer(colorBuffer); api.DeleteRenderbuffer(colorDepth); }
            api.DeleteFramebuffer(colorFbo);
            api.DeleteVertexArray(terrainVao); api.DeleteBuffer(terrainVbo); api.DeleteBuffer(terrainEbo);
            api.DeleteVertexArray(boxVao); api.DeleteBuffer(boxVbo);
            api.DeleteVertexArray(effectVao); api.DeleteBuffer(effectVbo);
            foreach (var program in new[]
                { terrainProgram, tankProgram, plainProgram, objectProgram, treeProgram, effectProgram, outlineProgram })
                api.DeleteProgram(program);
        }

        gl = null;
        // The cached uniform locations belong to the programs just deleted, so they must not
        // survive into a new context.
        uniforms.Clear();
        tankMeshes.Clear();
        objectMeshes.Clear(); treeMeshes.Clear(); objectTextures.Clear(); resetObjectExtras(); uploadedObjects = null;
        uploadedTerrain = null;
        groundAt = null;
        uploadedMap = null;
        mapTexture = colorBuffer = colorDepth = 0;
        terrainIndexCount = 0;
        // Zeroing the size and sample count makes the next ensureTarget call see a mismatch and
        // allocate fresh renderbuffers.
        targetSamples = targetHeight = targetWidth = 0;
    }

    protected override void OnOpenGlRender(GlInterface glInterface, int fb)
    {
        // After one failure every later frame does nothing, so a broken driver does not log the
        // same error each frame.
        if (gl is not { } api || failed) return;
        try
        {
            // Falls back to scaling 1 when the control is not attached to a top level; for
            // example, 400×300 logical units at scaling 1.5 become 600×450 pixels.
            var scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            var size = PixelSize.FromSize(Bounds.Size, scaling);
            // A collapsed or hidden control gives a zero-sized target, which the multisample
            // renderbuffers cannot use, so the frame is skipped.
            if (size.Width <= 0 || size.Height <= 0) return;
            // The costly Finish stall only happens while someone listens for frame times;
            // otherwise drawing runs unsynchronised.
            if (FrameMeasured is { } measure)
            {
                var clock = Stopwatch.StartNew();
                draw(api, size.Width, size.Height, (uint)fb);
                api.Finish();  // bis zum letzten Dreieck, sonst misst das Panel es vorbei
                measure(clock.Elapsed.TotalMilliseconds);
            }
            else draw(api, size.Width, size.Height, (uint)fb);
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex)) { fail(ex); }
    }

    /// <summary>
    /// Sets the flag that OnOpenGlRender checks, logs the exception, and posts the user-facing
    /// message to the UI thread instead of setting it from inside the render callback.
    /// </summary>
    private void fail(Exception ex)
    {
        failed = true;
        ErrorLog.Write("3D-Replay mit der GPU zeichnen", ex);
        Dispatcher.UIThread.Post(() => Problem = Localization.Tr.L("Die Grafikkarte kann die 3D-Ansicht nicht zeichnen ({0}). Details in logs/fehler.log", ErrorLog.Describe(ex)));
    }

    // Verknuepft Eckpunkt- und Farbshader zum Programm.
    private static uint link(GL api, string vertex, string fragment)
    {
        // Compiles both stages first, so a syntax error is reported by compile before linking is
        // attempted. If linking fails, the exception carries the driver's program log. The shader
        // objects are deleted only after a successful link; the linked program keeps its code.
        var program = api.CreateProgram();
        var vs = compile(api, ShaderType.VertexShader, vertex);
        var fs = compile(api, ShaderType.FragmentShader, fragment);
        api.AttachShader(program, vs);
        api.AttachShader(program, fs);
        api.LinkProgram(program);
        api.GetProgram(program, ProgramPropertyARB.LinkStatus, out var ok);
        if (ok == 0) throw new InvalidOperationException(Localization.Tr.L("Shader nicht gelinkt: ") + api.GetProgramInfoLog(program));
        api.DeleteShader(vs);
        api.DeleteShader(fs);
        return program;
    }

    private static uint compile(GL api, ShaderType type, string source)
    {
        var shader = api.CreateShader(type);
        // Every stage gets the shared Header, but only fragment shaders get EnvironmentCode, so
        // its helpers are visible to all fragment stages.
        api.ShaderSource(shader, Header
            + (type == ShaderType.FragmentShader ? EnvironmentCode : "") + source);
        api.CompileShader(shader);
        api.GetShader(shader, ShaderParameterName.CompileStatus, out var ok);
        // A failed compile throws with the driver's info log appended to the message.
        if (ok == 0) throw new InvalidOperationException(Localization.Tr.L("Shader nicht übersetzt: ") + api.GetShaderInfoLog(shader));
        return shader;
    }

    // Locations sind fuer die Programmlebensdauer konstant.
    private int uniform(GL api, uint program, string name)
    {
        // The key is the pair of program and name, so the same uniform name in two programs is
        // cached separately. A location of -1 for an unknown or optimised-away uniform is cached
        // as well, and GL ignores uniform calls on -1.
        if (!uniforms.TryGetValue((program, name), out var location))
            uniforms[(program, name)] = location = api.GetUniformLocation(program, name);
        return location;
    }

    private static float[] box()
    {
        // Builds a unit box from five quads of two triangles each: 30 vertices, or 90 floats. X
        // and Z are shifted to −0.5..0.5 while Y stays 0..1, so the box stands on its base at the
        // origin.
        Vector3 p(int x, int y, int z) => new(x, y, z);
        var data = new List<float>();
        void quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Splits the quad a-b-c-d into the triangles a-b-c and a-c-d.
            foreach (var corner in new[] { a, b, c, a, c, d })
            {
                data.Add(corner.X - 0.5f);
                data.Add(corner.Y);
                data.Add(corner.Z - 0.5f);
            }
        }

        quad(p(0, 0, 0), p(1, 0, 0), p(1, 1, 0), p(0, 1, 0));
        quad(p(0, 0, 1), p(1, 0, 1), p(1, 1, 1), p(0, 1, 1));
        quad(p(0, 0, 0), p(0, 0, 1), p(0, 1, 1), p(0, 1, 0));
        quad(p(1, 0, 0), p(1, 0, 1), p(1, 1, 1), p(1, 1, 0));
        // Top face; the five calls cover the four sides and the top, with no face at y = 0.
        quad(p(0, 1, 0), p(1, 1, 0), p(1, 1, 1), p(0, 1, 1));
        return [.. data];
    }

    private static unsafe (uint Vao, uint Vbo) uploadPlain(GL api, float[] data)
    {
        // Position-only layout: attribute 0 holds three floats with a stride of three floats. The
        // new vertex array is left bound on return.
        var vao = api.GenVertexArray();
        var vbo = api.GenBuffer();
        api.BindVertexArray(vao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        fixed (float* vertices = data)
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), vertices, BufferUsageARB.StaticDraw);
        attribute(api, 0, 3, 3 * sizeof(float), 0);
        return (vao, vbo);
    }

    private static unsafe void attribute(GL api, uint index, int size, uint stride, int offsetFloats)
    {
        api.EnableVertexAttribArray(index);
        // GL expects a byte offset into the bound buffer passed as a pointer, so a float count of
        // 3 becomes byte offset 12.
        api.VertexAttribPointer(index, size, VertexAttribPointerType.Float, false, stride, (void*)(offsetFloats * sizeof(float)));
    }

    private unsafe void uploadTerrain(GL api, MapTerrain terrain)
    {
        // The step thins the height grid. For example, 1025 samples with step 4 give (1025 − 1) /
        // 4 + 1 = 257 columns, covering samples 0 through 1024.
        var step = Graphics.TerrainStep(terrain.SamplesX, terrain.SamplesZ);
        var columns = (terrain.SamplesX - 1) / step + 1;
        var rows = (terrain.SamplesZ - 1) / step + 1;
        var data = new float[columns * rows * FloatsPerTerrainVertex];
        var cursor = 0;
        for (var r = 0; r < rows; r++)
        {
            var z = r * step;
            for (var c = 0; c < columns; c++)
            {
                var x = c * step;
                // Central differences around the sample feed the normal: the two heights lie
                // 2·step·Spacing apart horizontally, which is why that distance is the Y component
                // below. Flat ground yields (0, 1, 0).
                var dx = terrain.Height(x + step, z) - terrain.Height(x - step, z);
                var dz = terrain.Height(x, z + step) - terrain.Height(x, z - step);
                var normal = Vector3.Normalize(new Vector3(-dx, 2 * step * terrain.Spacing, -dz));
                // Each vertex holds world X, height and world Z, followed by the unit normal,
                // matching the two attributes set up after the upload.
                data[cursor++] = terrain.OriginX + x * terrain.Spacing;
                data[cursor++] = terrain.Height(x, z);
                data[cursor++] = terrain.OriginZ + z * terrain.Spacing;
                data[cursor++] = normal.X; data[cursor++] = normal.Y; data[cursor++] = normal.Z;
            }
        }

        // Each grid cell becomes two triangles. If columns or rows is 1, this array is empty and
        // nothing is drawn.
        var indices = new uint[(columns - 1) * (rows - 1) * 6];
        cursor = 0;
        for (var r = 0; r < rows - 1; r++)
            for (var c = 0; c < columns - 1; c++)
            {
                // a is the cell's top-left vertex, b is to its right, d is one row further, and e
                // is diagonal. With 257 columns, cell (0, 0) uses 0, 1, 257 and 258.
                var a = (uint)(r * columns + c);
                var b = a + 1u;
                var d = a + (uint)columns;
                var e = d + 1u;
                indices[cursor++] = a; indices[cursor++] = d; indices[cursor++] = b;
                indices[cursor++] = b; indices[cursor++] = d; indices[cursor++] = e;
            }

        // The terrain array and buffers are reused rather than created here. The element buffer is
        // bound while the terrain array is bound, so the array remembers it.
        api.BindVertexArray(terrainVao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, terrainVbo);
        fixed (float* vertices = data)
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), vertices, BufferUsageARB.StaticDraw);
        api.BindBuffer(BufferTargetARB.ElementArrayBuffer, terrainEbo);
        fixed (uint* triangles = indices)
            api.BufferData(BufferTargetARB.ElementArrayBuffer, (nuint)(indices.Length * sizeof(uint)), triangles, BufferUsageARB.StaticDraw);
        const uint stride = FloatsPerTerrainVertex * sizeof(float);
        attribute(api, 0, 3, stride, 0);
        attribute(api, 1, 3, stride, 3);
        // Records what now sits on the GPU: the index count for drawing, the terrain reference and
        // step for later comparison, and the height lookup for ground queries.
        terrainIndexCount = (uint)indices.Length;
        uploadedTerrain = terrain;
        groundAt = terrain.HeightAt;
        uploadedTerrainStep = step;
    }

    private unsafe uint uploadTexture(GL api, TextureImage image, GLEnum wrap)
    {
        var id = api.GenTexture();
        api.BindTexture(TextureTarget.Texture2D, id);
        // Each uint holds one pixel whose bytes are read as RGBA in memory order.
        fixed (uint* pixels = image.Pixels)
            api.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)image.Width,
                (uint)image.Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        // Mipmaps must exist before the trilinear minification filter below can sample them.
        api.GenerateMipmap(TextureTarget.Texture2D);
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.LinearMipmapLinear);
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)wrap);
        api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)wrap);
        // Anisotropic filtering is set to 8 only when the extension was detected; the texture
        // remains bound on return.
        if (hasAnisotropy)
            api.TexParameter(TextureTarget.Texture2D, (TextureParameterName)MaxAnisotropyExt, 8f);
        return id;
    }

    private unsafe TankMesh uploadTank(GL api, VehicleVisualModel visual)
    {
        // The mesh is flattened into unindexed triangles. Each vertex carries position, face
        // normal, UV and the part id stored as a float, which gives every triangle one flat
        // normal.
        var regions = visual.Meshes.Sum(m => m.Triangles.Length / 3);
        var data = new float[regions * 3 * FloatsPerTankVertex];
        var ranges = new List<(int First, int Count, int Texture)>();
        var cursor = 0;
        var offsetVertices = 0;
        foreach (var mesh in visual.Meshes)
        {
            // Trailing positions that do not complete a triangle are dropped, matching the integer
            // division used to size the array.
            var count = mesh.Triangles.Length - mesh.Triangles.Length % 3;
            for (var i = 0; i < count; i += 3)
            {
                var a = mesh.Triangles[i];
                var b = mesh.Triangles[i + 1];
                var c = mesh.Triangles[i + 2];
                var normal = Vector3.Cross(b - a, c - a);
                // A degenerate triangle has a zero cross product, and normalising it would give
                // NaN, so such triangles get an up normal instead.
                normal = normal.LengthSquared() > 0 ? Vector3.Normalize(normal) : Vector3.UnitY;
                for (var k = 0; k < 3; k++)
                {
                    var position = mesh.Triangles[i + k];
                    // Uvs is indexed in parallel with Triangles, so it must have at least as many
                    // entries.
                    var uv = mesh.Uvs[i + k];
                    data[cursor++] = position.X;
                    data[cursor++] = position.Y;
                    data[cursor++] = position.Z;
                    data[cursor++] = normal.X;
                    data[cursor++] = normal.Y;
                    data[cursor++] = normal.Z;
                    data[cursor++] = uv.X;
                    data[cursor++] = uv.Y;
                    data[cursor++] = (int)mesh.Part;
                }
            }

            // Aufeinanderfolgende Abschnitte mit derselben Textur bilden einen gemeinsamen Bereich.
            if (ranges.Count > 0 && ranges[^1].Texture == mesh.Texture)
                ranges[^1] = (ranges[^1].First, ranges[^1].Count + count, mesh.Texture);
            else
                ranges.Add((offsetVertices, count, mesh.Texture));
            // Ranges count vertices, not floats. For example, textures 2, 2, 5 with 30, 60 and 12
            // vertices give (0, 90, 2) and (90, 12, 5).
            offsetVertices += count;
        }

        var vao = api.GenVertexArray();
        var vbo = api.GenBuffer();
        api.BindVertexArray(vao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        fixed (float* vertices = data)
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), vertices, BufferUsageARB.StaticDraw);
        const uint stride = FloatsPerTankVertex * sizeof(float);
        attribute(api, 0, 3, stride, 0);
        attribute(api, 1, 3, stride, 3);
        attribute(api, 2, 2, stride, 6);
        attribute(api, 3, 1, stride, 8);
        // Texture slots stay aligned with visual.Textures; a missing image becomes 0, which
        // deleteMesh skips.
        var textures = visual.Textures.Select(t => t is null ? 0u : uploadTexture(api, t, GLEnum.Repeat)).ToList();
        return new TankMesh(vao, vbo, ranges, textures);
    }

    private unsafe TreeMesh uploadTrees(GL api, MapTreeBatch batch)
    {
        // One shared model per tree shape is drawn once per transform, with the per-vertex data in
        // vbo and the per-instance data in the second buffer.
        var model = MapObjectLoader.TreeMesh(batch.Shape);
        var vao = api.GenVertexArray();
        var vbo = api.GenBuffer();
        var own = api.GenBuffer();
        api.BindVertexArray(vao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        fixed (float* vertices = model)
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(model.Length * sizeof(float)), vertices, BufferUsageARB.StaticDraw);
        const uint vertexStride = FloatsPerTreeVertex * sizeof(float);
        attribute(api, 0, 3, vertexStride, 0);
        attribute(api, 1, 3, vertexStride, 3);
        // Each instance record starts with the 16 matrix floats in field order (M11…M44), followed
        // by three colour floats. Colors is read with the same index, so it must be at least as
        // long as Transforms.
        var data = new float[batch.Transforms.Length * FloatsPerTreeInstance];
        for (var i = 0; i < batch.Transforms.Length; i++)
        {
            var m = batch.Transforms[i];
            var color = batch.Colors[i];
            new float[]
            {
                m.M11, m.M12, m.M13, m.M14,
                m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34,
                m.M41, m.M42, m.M43, m.M44,
                color.X, color.Y, color.Z,
            }.CopyTo(data, i * FloatsPerTreeInstance);
        }

        api.BindBuffer(BufferTargetARB.ArrayBuffer, own);
        fixed (float* instances = data)
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), instances, BufferUsageARB.StaticDraw);
        const uint stride = FloatsPerTreeInstance * sizeof(float);
        instanceMatrix(api, stride);
        api.EnableVertexAttribArray(7);
        // Colour sits after the 16 matrix floats in each record, and a divisor of 1 makes it
        // advance once per instance, not per vertex.
        api.VertexAttribPointer(7, 3, VertexAttribPointerType.Float, false, stride, (void*)(16 * sizeof(float)));
        api.VertexAttribDivisor(7, 1);
        return new TreeMesh(vao, vbo, own,
            (uint)(model.Length / FloatsPerTreeVertex), (uint)batch.Transforms.Length);
    }

    private static unsafe void instanceMatrix(GL api, uint stride)
    {
        // Splits the matrix into four four-float attributes, 3 to 6, read from the bound array
        // buffer. Each starts 16 bytes further into the instance record, so the matrix must open
        // the record.
        for (uint column = 0; column < 4; column++)
        {
            api.EnableVertexAttribArray(3 + column);
            api.VertexAttribPointer(3 + column, 4, VertexAttribPointerType.Float, false, stride, (void*)(column * 16u));
            api.VertexAttribDivisor(3 + column, 1);
        }
    }

    private unsafe ObjectMesh uploadBatch(GL api, MapObjectBatch batch)
    {
        var vao = api.GenVertexArray();
        var vbo = api.GenBuffer();
        var instanceBuffer = api.GenBuffer();
        api.BindVertexArray(vao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        fixed (float* vertices = batch.Vertices)
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(batch.Vertices.Length * sizeof(float)), vertices, BufferUsageARB.StaticDraw);
        // Object vertices use eight floats: position, normal and UV.
        const uint stride = 8 * sizeof(float);
        attribute(api, 0, 3, stride, 0);
        attribute(api, 1, 3, stride, 3);
        attribute(api, 2, 2, stride, 6);
        uploadSecondUvs(api, batch);

        api.BindBuffer(BufferTargetARB.ArrayBuffer, instanceBuffer);
        // The upload size comes from batch.Instances.Length, so the array from restInstances must
        // hold at least that many matrices.
        var rest = restInstances(batch);
        fixed (Matrix4x4* instanceData = rest)
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(batch.Instances.Length * sizeof(Matrix4x4)), instanceData, BufferUsageARB.StaticDraw);
        instanceMatrix(api, (uint)sizeof(Matrix4x4));
        return new ObjectMesh(vao, vbo, instanceBuffer, batch.Draws, (uint)batch.Instances.Length);
    }

    private void syncObjects(GL api)
    {
        // A reference change means a new object set, or none at all. All old GPU objects are freed
        // first, and the trees for the new set are uploaded in one go.
        if (!ReferenceEquals(uploadedObjects, Objects))
        {
            deleteObjects(api);
            uploadedObjects = Objects;
            if (Objects is not null)
                treeMeshes.AddRange(Objects.Trees.Select(t => uploadTrees(api, t)));
        }

        var objects = uploadedObjects;
        if (objects is null) return;

        // The lists' counts act as cursors. Each call uploads at most TexturesPerFrame textures
        // and BatchesPerFrame batches, so a large map loads over several frames. objectTextures
        // keeps the same index order as objects.Textures.
        for (var count = 0; count < TexturesPerFrame && objectTextures.Count < objects.Textures.Count; count++)
        {
            var image = objects.Textures[objectTextures.Count];
            objectTextures.Add(image is null ? 0u : uploadTexture(api, image, GLEnum.Repeat));
        }

        for (var count = 0; count < BatchesPerFrame && objectMeshes.Count < objects.Batches.Count; count++)
            objectMeshes.Add(uploadBatch(api, objects.Batches[objectMeshes.Count]));

        // Asks for another frame while anything is still pending, so loading continues without
        // user input.
        if (objectTextures.Count < objects.Textures.Count || objectMeshes.Count < objects.Batches.Count)
            RequestNextFrameRendering();
    }

    private void drawObjects(GL api, Matrix4x4 viewProjection, bool foliagePass)
    {
        // Trees are drawn only in the foliage pass, with the tree program.
        if (foliagePass && treeMeshes.Count > 0)
        {
            api.UseProgram(treeProgram);
            setMatrix(api, treeProgram, "uViewProjection", viewProjection);
            api.Uniform3(uniform(api, treeProgram, "uLight"), Light.X, Light.Y, Light.Z);
            api.Uniform3(uniform(api, treeProgram, "uEye"), viewEye.X, viewEye.Y, viewEye.Z);
            foreach (var tree in treeMeshes)
            {
                api.BindVertexArray(tree.Vao);
                api.DrawArraysInstanced(PrimitiveType.Triangles, 0, tree.Vertices, tree.Instances);
            }
        }

        // Also covers the frames before the first batch has finished uploading.
        if (objectMeshes.Count == 0) return;
        api.UseProgram(objectProgram);
        setMatrix(api, objectProgram, "uViewProjection", viewProjection);
        api.Uniform3(uniform(api, objectProgram, "uLight"), Light.X, Light.Y, Light.Z);
        api.Uniform3(uniform(api, objectProgram, "uEye"), viewEye.X, viewEye.Y, viewEye.Z);
        api.Uniform1(uniform(api, objectProgram, "uTexture"), 0);
        api.ActiveTexture(TextureUnit.Texture0);
        var hasTexture = uniform(api, objectProgram, "uTextured");
        var alphaCut = uniform(api, objectProgram, "uAlphaCut");
        var foliageFlag = uniform(api, objectProgram, "uFoliage");
        // Alpha-to-coverage needs a multisampled target. It turns fragment alpha into sample
        // coverage, and colour writes skip the alpha channel, leaving destination alpha as it was.
        var coverage = foliagePass && targetSamples > 1;
        api.Uniform1(uniform(api, objectProgram, "uCoverage"), coverage ? 1f : 0f);
        if (coverage)
        {
            api.Enable(EnableCap.SampleAlphaToCoverage);
            api.ColorMask(true, true, true, false);
        }
        prepareMix(api);
        foreach (var mesh in objectMeshes)
        {
            api.BindVertexArray(mesh.Vao);
            foreach (var draw in mesh.Draws)
            {
                if (draw.Foliage != foliagePass) continue;
                // A negative texture index, or one not yet uploaded, falls back to 0, and the
                // shader is told to draw untextured rather than skipping the draw.
                var texture = draw.Texture >= 0 && draw.Texture < objectTextures.Count ? objectTextures[draw.Texture] : 0;
                api.Uniform1(hasTexture, texture != 0 ? 1f : 0f);
                api.Uniform1(alphaCut, draw.AlphaCut);
                api.Uniform1(foliageFlag, draw.Foliage ? 1f : 0f);
                bindMix(api, draw);
                api.BindTexture(TextureTarget.Texture2D, texture);
                api.DrawArraysInstanced(PrimitiveType.Triangles, draw.First, (uint)draw.Count, mesh.Instances);
            }
        }

        // Restores the blend-related state changed above, so later passes draw normally.
        if (coverage)
        {
            api.Disable(EnableCap.SampleAlphaToCoverage);
            api.ColorMask(true, true, true, true);
        }
    }

    private static void deleteMesh(GL api, TankMesh mesh)
    {
        // Zero entries stand for missing images and were never created, so they are skipped.
        foreach (var texture in mesh.Textures.Where(t => t != 0)) api.DeleteTexture(texture);
        api.DeleteVertexArray(mesh.Vao);
        api.DeleteBuffer(mesh.Vbo);
    }

    private void deleteObjects(GL api)
    {
        // Deletes the per-vertex and per-instance buffers of every object and tree batch. Clearing
        // the lists afterwards resets the cursors that syncObjects uses.
        foreach (var mesh in objectMeshes)
        {
            api.DeleteVertexArray(mesh.Vao); api.DeleteBuffer(mesh.Vbo); api.DeleteBuffer(mesh.InstanceVbo);
        }

        foreach (var mesh in treeMeshes)
        {
            api.DeleteVertexArray(mesh.Vao); api.DeleteBuffer(mesh.Vbo); api.DeleteBuffer(mesh.InstanceVbo);
        }

        foreach (var texture in objectTextures.Where(t => t != 0)) api.DeleteTexture(texture);
        deleteObjectExtras(api);
        objectMeshes.Clear();
        treeMeshes.Clear();
        objectTextures.Clear();
    }

    private void ensureTarget(GL api, int width, int height)
    {
        // The requested MSAA count is clamped to what the driver supports. Nothing is reallocated
        // unless the size or the sample count changed.
        var samples = Math.Min(Graphics.Msaa, maxSamples);
        if (width == targetWidth && height == targetHeight && samples == targetSamples) return;
        (targetWidth, targetHeight, targetSamples) = (width, height, samples);
        // Both renderbuffers are replaced as a pair and reattached to colorFbo, which stays the
        // same object.
        if (colorBuffer != 0) { api.DeleteRenderbuffer(colorBuffer); api.DeleteRenderbuffer(colorDepth); }
        colorBuffer = api.GenRenderbuffer();
        api.BindRenderbuffer(RenderbufferTarget.Renderbuffer, colorBuffer);
        api.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, (uint)targetSamples, InternalFormat.Rgba8, (uint)width, (uint)height);
        colorDepth = api.GenRenderbuffer();
        api.BindRenderbuffer(RenderbufferTarget.Renderbuffer, colorDepth);
        api.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, (uint)targetSamples, InternalFormat.Depth24Stencil8, (uint)width, (uint)height);
        api.BindFramebuffer(FramebufferTarget.Framebuffer, colorFbo);
        api.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, RenderbufferTarget.Renderbuffer, colorBuffer);
        api.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthStencilAttachment, RenderbufferTarget.Renderbuffer, colorDepth);
        var status = api.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // An incomplete framebuffer throws, and the exception propagates to the caller.
        if (status != GLEnum.FramebufferComplete) throw new InvalidOperationException(Localization.Tr.L("Zeichenziel unvollständig: {0}", status));
    }
}
