/*
 * Uploads a map's ground, sky and water to OpenGL and releases the GPU objects again.
 * initEnvironment checks for S3TC, links the ground, water and sky programs and creates the sky
 * and water vertex objects; deinitEnvironment deletes them and zeroes every handle.
 * syncEnvironment runs against the current Scenery value and re-uploads only when that reference
 * changes, first freeing the old textures through deleteScenery. Ground colour and sky textures go
 * through uploadPacked, which uses the compressed DXT data or a decoded RGBA fallback; layered
 * terrain goes through uploadLayers. The file also holds drawPlain, a flat-colour triangle draw,
 * and static colour, outline-direction and zoom tables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;
using Silk.NET.OpenGL;
using WoTFileReader.Armor;
using WoTFileReader.App.ViewModels;
using WoTFileReader.GameData;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
{
    /// <summary>
    /// Draws `vertices` vertices from the given VAO as a triangle list in one flat colour, after
    /// setting both matrices on the plain program; the program and VAO stay bound when it returns.
    /// </summary>
    private void drawPlain(GL api, uint vao, int vertices, Matrix4x4 model,
        Matrix4x4 viewProjection, Vector3 color)
    {
        api.UseProgram(plainProgram);
        setMatrix(api, plainProgram, "uViewProjection", viewProjection);
        setMatrix(api, plainProgram, "uModel", model);
        api.Uniform3(uniform(api, plainProgram, "uColor"), color.X, color.Y, color.Z);
        api.BindVertexArray(vao);
        api.DrawArrays(PrimitiveType.Triangles, 0, (uint)vertices);
    }

    /// <summary>The map's scenery: ground, sky and water; null for none.</summary>
    public MapScenery? Scenery { get => GetValue(SceneryProperty); set => SetValue(SceneryProperty, value); }

    // Map-driven lighting, falling back to the default environment.
    private MapEnvironment environment => Scenery?.Environment ?? MapEnvironment.Default;
    /// <summary>
    /// Read again on every access, so a new Scenery changes the light direction without any upload
    /// step.
    /// </summary>
    private Vector3 Light => environment.LightDirection;

    private void initEnvironment(GL api, HashSet<string> extensions)
    {
        // S3TC counts as present either through the single EXT extension or through the DXT1 and
        // ANGLE DXT5 pair together, since uploadPacked may need either the DXT1 or the DXT5
        // format.
        hasS3tc = extensions.Contains("GL_EXT_texture_compression_s3tc")
            || (extensions.Contains("GL_EXT_texture_compression_dxt1") &&
                extensions.Contains("GL_ANGLE_texture_compression_dxt5"));
        groundProgram = link(api, GroundVertex, GroundFragment);
        waterProgram = link(api, WaterVertex, WaterFragment);
        skyProgram = link(api, SkyVertex, SkyFragment);
        // Only handles are created here; the water buffers get their data later, during a scenery
        // upload.
        skyVao = api.GenVertexArray();
        waterVao = api.GenVertexArray();
        waterVbo = api.GenBuffer();
        waterEbo = api.GenBuffer();
    }

    /// <summary>
    /// With a null api no GL objects are deleted, but handles and flags are still reset, so a later
    /// initEnvironment starts from zero.
    /// </summary>
    private void deinitEnvironment(GL api)
    {
        if (api != null)
        {
            deleteScenery(api);
            api.DeleteVertexArray(skyVao);
            api.DeleteVertexArray(waterVao);
            api.DeleteBuffer(waterVbo);
            api.DeleteBuffer(waterEbo);
            foreach (var program in new[] { groundProgram, waterProgram, skyProgram })
                api.DeleteProgram(program);
        }
        groundColor = groundBlendA = groundBlendB = groundLayers = groundTiles = skyTexture = 0;
        groundProgram = waterProgram = skyProgram = skyVao = waterVao = waterVbo = waterEbo = 0;
        waterDraws.Clear();
        // Clearing this makes the next syncEnvironment upload again, even if Scenery has not
        // changed.
        uploadedScenery = null;
        groundHasLayers = false;
    }

    private void deleteScenery(GL api)
    {
        // Zero handles are skipped, so calling this twice, or with nothing uploaded, deletes
        // nothing; programs and VAOs are kept, only per-map textures and water draws go.
        foreach (var texture in new[] { groundColor, groundBlendA, groundBlendB, groundLayers, groundTiles, skyTexture })
            if (texture != 0) api.DeleteTexture(texture);
        groundColor = groundBlendA = groundBlendB = groundLayers = groundTiles = skyTexture = 0;
        groundHasLayers = false;
        waterDraws.Clear();
    }

    private void syncEnvironment(GL api)
    {
        // The comparison is by reference: a new MapScenery with equal content still causes a full
        // re-upload, while changing the same instance in place causes none.
        if (ReferenceEquals(uploadedScenery, Scenery)) return;
        deleteScenery(api);
        // Recorded before the null check, so a switch to null frees the old textures once and is
        // then skipped on later frames.
        uploadedScenery = Scenery;
        var scenery = uploadedScenery;
        if (scenery == null) return;
        var ground = scenery.Ground;
        if (ground != null)
        {
            if (ground.Color is { } color)
                groundColor = uploadPacked(api, color, GLEnum.ClampToEdge, GLEnum.ClampToEdge, true);
            if (ground.HasLayers) uploadLayers(api, ground);
        }
        if (scenery.Sky is { } sky)
            skyTexture = uploadPacked(api, sky.Texture, GLEnum.Repeat, GLEnum.ClampToEdge, false);
        uploadWater(api, scenery.Water);
        // Unbinding stops later texture calls from changing the last texture uploaded here.
        api.BindTexture(TextureTarget.Texture2D, 0);
    }

    /// <summary>DXT data is uploaded compressed where the GPU has S3TC; otherwise it is decoded,
    /// capped at 2048 pixels a side, and mipmapped on the GPU.</summary>
    private unsafe uint uploadPacked(GL api, PackedTexture packed, GLEnum wrapS, GLEnum wrapT, bool anisotropic)
    {
        uint texture = api.GenTexture();
        api.BindTexture(TextureTarget.Texture2D, texture);
        int mipCount;
        if (hasS3tc)
        {
            // DXT5 is chosen when the packed texture has alpha, DXT1 otherwise.
            var format = packed.HasAlpha ? (InternalFormat)CompressedDxt5 : (InternalFormat)CompressedDxt1;
            fixed (byte* data = packed.Data)
            {
                mipCount = 0;
                // Each level is read at its own offset in the shared Data buffer, with the mip
                // index counting up from 0.
                foreach (var level in packed.Levels)
                    api.CompressedTexImage2D(TextureTarget.Texture2D, mipCount++, format,
                        (uint)level.Width, (uint)level.Height, 0, (uint)level.Length, data + level.Offset);
            }
            // Capping the maximum level at the last uploaded one keeps a short mip chain usable;
            // nine levels give a maximum level of 8.
            api.TexParameter(TextureTarget.Texture2D, (TextureParameterName)TextureMaxLevel, mipCount - 1);
        }
        else
        {
            // Decoding is capped at 2048 pixels a side.
            var decoded = packed.Decode(Math.Min(2048, Math.Max(packed.Width, packed.Height)));
            // A failed decode deletes the texture and returns 0, which the caller stores and
            // deleteScenery later skips.
            if (decoded == null)
            {
                api.DeleteTexture(texture);
                return 0;
            }
            fixed (byte* pixels = toRgba(decoded))
                api.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)decoded.Width,
                    (uint)decoded.Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
            api.GenerateMipmap(TextureTarget.Texture2D);
            // Set to 2 only to select the mipmapped minification filter below; the real level
            // count is whatever GenerateMipmap produced.
            mipCount = 2;
        }
        // A compressed texture with a single level gets mipCount 1 and plain linear filtering.
        api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureMinFilter, mipCount > 1 ? (int)GLEnum.LinearMipmapLinear : (int)GLEnum.Linear);
        api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureMagFilter, (int)GLEnum.Linear);
        api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureWrapS, (int)wrapS);
        api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureWrapT, (int)wrapT);
        if (anisotropic && hasAnisotropy)
            api.TexParameter(TextureTarget.Texture2D, (TextureParameterName)MaxAnisotropyExt, 8.0f);
        return texture;
    }

    /// <summary>
    /// Each pixel is a 32-bit word with alpha in bits 24–31, red in 16–23, green in 8–15 and blue
    /// in 0–7, written out as R, G, B, A bytes; 0xFF102030 becomes 0x10, 0x20, 0x30, 0xFF.
    /// </summary>
    private static byte[] toRgba(TextureImage image)
    {
        var bytes = new byte[image.Pixels.Length * 4];
        for (int i = 0; i < image.Pixels.Length; i++)
        {
            uint pixel = image.Pixels[i];
            bytes[4 * i] = (byte)(pixel >> 16);
            bytes[4 * i + 1] = (byte)(pixel >> 8);
            bytes[4 * i + 2] = (byte)pixel;
            bytes[4 * i + 3] = (byte)(pixel >> 24);
        }
        return bytes;
    }

    /// <summary>Layered terrain: two blend textures, a float layer table per chunk and one texture
    /// array of tiles, which the shader composites.</summary>
    private unsafe void uploadLayers(GL api, GroundTextures ground)
    {
        // Each blend map spans the whole terrain, ChunksX·BlendSize by ChunksZ·BlendSize texels;
        // 16 chunks of 64 give 1024 a side, so data must hold 1024·1024·4 bytes. Filtering is
        // linear with no mipmaps.
        uint blend(byte[] data)
        {
            uint texture = api.GenTexture();
            api.BindTexture(TextureTarget.Texture2D, texture);
            fixed (byte* pixels = data)
                api.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8,
                    (uint)(ground.ChunksX * ground.BlendSize), (uint)(ground.ChunksZ * ground.BlendSize), 0,
                    PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
            api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureMinFilter, (int)GLEnum.Linear);
            api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureMagFilter, (int)GLEnum.Linear);
            api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureWrapS, (int)GLEnum.ClampToEdge);
            api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureWrapT, (int)GLEnum.ClampToEdge);
            return texture;
        }
        groundBlendA = blend(ground.BlendA);
        groundBlendB = blend(ground.BlendB);

        groundLayers = api.GenTexture();
        api.BindTexture(TextureTarget.Texture2D, groundLayers);
        // The table is 24 RGBA float texels wide with one row per chunk, so LayerTable must hold
        // ChunksX·ChunksZ·96 floats; nearest filtering returns the stored values unchanged.
        fixed (float* table = ground.LayerTable)
            api.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba32f, 24u,
                (uint)(ground.ChunksX * ground.ChunksZ), 0, PixelFormat.Rgba, PixelType.Float, table);
        api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureMinFilter, (int)GLEnum.Nearest);
        api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureMagFilter, (int)GLEnum.Nearest);
        api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureWrapS, (int)GLEnum.ClampToEdge);
        api.TexParameter(TextureTarget.Texture2D, GLEnum.TextureWrapT, (int)GLEnum.ClampToEdge);

        // The tile size comes from the first tile, so Tiles must not be empty and every tile must
        // be square at that same size.
        var level0 = ground.Tiles[0];
        uint tileSize = (uint)level0.Width;
        groundTiles = api.GenTexture();
        api.BindTexture(TextureTarget.Texture2DArray, groundTiles);
        // Storage for every layer is allocated with no data, then each tile fills its own layer;
        // the uint pixels are passed as raw RGBA bytes with no swizzle, unlike toRgba.
        api.TexImage3D(TextureTarget.Texture2DArray, 0, InternalFormat.Rgba8,
            tileSize, tileSize, (uint)ground.Tiles.Count, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
        for (int i = 0; i < ground.Tiles.Count; i++)
            fixed (uint* pixels = ground.Tiles[i].Pixels)
                api.TexSubImage3D(TextureTarget.Texture2DArray, 0, 0, 0, i, tileSize, tileSize, 1,
                    PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        api.GenerateMipmap(TextureTarget.Texture2DArray);
        api.TexParameter(TextureTarget.Texture2DArray, GLEnum.TextureMinFilter, (int)GLEnum.LinearMipmapLinear);
        api.TexParameter(TextureTarget.Texture2DArray, GLEnum.TextureMagFilter, (int)GLEnum.Linear);
        api.TexParameter(TextureTarget.Texture2DArray, GLEnum.TextureWrapS, (int)GLEnum.Repeat);
        api.TexParameter(TextureTarget.Texture2DArray, GLEnum.TextureWrapT, (int)GLEnum.Repeat);
        if (hasAnisotropy)
            api.TexParameter(TextureTarget.Texture2DArray, (TextureParameterName)MaxAnisotropyExt, 8.0f);
        // Unbound so later texture calls cannot touch the array.
        api.BindTexture(TextureTarget.Texture2DArray, 0);
        // Set only after all three ground textures exist.
        groundHasLayers = true;
    }

    // Ping colors for allies and for the own vehicle.
    private static readonly Color PingAlly = Color.Parse("#80D63A");
    private static readonly Color PingOwn = Color.Parse("#FFC364");
    // Marker colors for own, ally and enemy vehicles.
    private static readonly Vector3 Own = new(0.9490196f, 0.7882353f, 0.29803923f);
    private static readonly Vector3 Ally = new(0.49803922f, 0.8117647f, 0.30980393f);
    private static readonly Vector3 Enemy = new(0.8784314f, 0.3254902f, 0.24705882f);
    private static readonly Vector3 Sky = new(0.62f, 0.7f, 0.78f);
    private static readonly Vector3 Empty = new(0.12156863f, 0.11764706f, 0.105882354f);
    private static readonly Vector3 OutlineEnemy = new(1.00f, 0.16f, 0.12f);
    private static readonly Vector3 OutlineAlly = new(0.35f, 1.00f, 0.30f);
    // Sampling directions around each tank for the outline.
    private static readonly (float X, float Z)[] OutlineDirections = new[]
    {
        (1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f), (0.7f, 0.7f), (-0.7f, 0.7f), (0.7f, -0.7f), (-0.7f, -0.7f),
    };
    // Shot impact colors, one per effect class.
    private static readonly Vector3 ImpactPierced = new(1.00f, 0.42f, 0.12f);
    private static readonly Vector3 ImpactBlocked = new(1.00f, 0.86f, 0.25f);
    private static readonly Vector3 ImpactRicochet = new(0.72f, 0.86f, 1.00f);
    private static readonly Vector3 ImpactNoDamage = new(0.8f, 0.8f, 0.8f);
    // Effect colors: tracers, muzzle flash, smoke and dust.
    private static readonly Vector3 TracerColor = new(1.00f, 0.82f, 0.48f);
    private static readonly Vector3 FlashColor = new(1.00f, 0.72f, 0.32f);
    private static readonly Vector3 SmokeColor = new(0.62f, 0.60f, 0.56f);
    private static readonly Vector3 DustColor = new(0.45f, 0.4f, 0.33f);
    private static readonly Color NeutralDamage = Color.FromRgb(0xD9, 0xD4, 0xC7);
    // Scope zoom steps.
    private static readonly float[] ScopeZooms = { 2f, 4f, 8f, 16f, 25f };
    /// <summary>
    /// Built once when the type is first used and shared by every instance.
    /// </summary>
    private static readonly float[] BoxMesh = box();
    private static readonly Vector3 NeutralBase = new(0.92f, 0.92f, 0.92f);
    private static readonly Vector3 BorderColor = new(0.95f, 0.18f, 0.12f);

}
