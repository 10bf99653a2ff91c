// Stand-in for the Unity engine's graphics types (UnityEngine). There is no renderer: textures hold pixels,
// Graphics.Blit copies pixels, materials hold named properties, meshes hold triangle lists.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        internal Color32[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// The format, mipChain and linear arguments are ignored here, unlike Unity, which uses
        /// them for the texture's storage.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false) : base(width, height) { }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        /// <summary>Copies a region of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            // This stub throws when no render texture is active, unlike Unity, which then reads
            // from the screen.
            if (rt == null) throw new InvalidOperationException("ReadPixels needs an active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
        }

        /// <summary>
        /// The body is empty here because pixel writes take effect at once, while Unity uploads
        /// them to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        private RenderTexture(int width, int height) : base(width, height) { }

        /// <summary>
        /// This always returns a new texture and ignores depth, format and readWrite, unlike Unity,
        /// which reuses released temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => temp.destroyed = true;
    }

    public static class Graphics
    {
        /// <summary>Fills dest by sampling source at uv = offset + (pixel centre / size) * scale.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = offset.x + (x + 0.5f) / dest.width * scale.x;
                    float v = offset.y + (y + 0.5f) / dest.height * scale.y;
                    // This takes the nearest pixel and clamps it, whatever the filter or wrap
                    // mode, while Unity samples by the source's filter and wrap settings.
                    int sx = Math.Clamp((int)(u * source.width), 0, source.width - 1);
                    int sy = Math.Clamp((int)(v * source.height), 0, source.height - 1);
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot is dropped here, while Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    /// <summary>Holds the properties it was given; HasProperty tells whether one is set.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties;
        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            _properties = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }

        /// <summary>
        /// This is true only for properties set on this material, unlike Unity, which asks whether
        /// its shader declares them.
        /// </summary>
        public bool HasProperty(string property) => _properties.ContainsKey(property);
        public Texture GetTexture(string property) => _properties.TryGetValue(property, out var v) ? v as Texture : null;
        public void SetTexture(string property, Texture value) => _properties[property] = value;
        public Color GetColor(string property) => _properties.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void SetColor(string property, Color value) => _properties[property] = value;

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }
    }

    public class Mesh : Object
    {
        private readonly List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>());
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
            }
        }

        public void SetTriangles(int[] triangles, int submesh) => _subMeshes[submesh] = (int[])triangles.Clone();
        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }
}
