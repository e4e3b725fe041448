// Stand-in for the Unity engine (meshes, materials, renderers, lights, textures, sprites): plain data holders so
// the plug-in's code runs here; nothing is drawn. Not the real engine.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Shader : Object
    {
        /// <summary>
        /// Returns a new shader for any name, unlike Unity, which gives null when no shader of that
        /// name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
    }

    public class Mesh : Object
    {
        public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
    }

    public class Font : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Returns the shared material itself, unlike Unity, whose getter first gives this renderer
        /// its own copy.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        /// <summary>
        /// Centres the box on the transform and ignores the mesh's own centre and the rotation,
        /// unlike Unity's world-space bounds of the rendered mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, GetComponent<MeshFilter>()?.sharedMesh == null ? Vector3.zero
            : Vector3.Scale(GetComponent<MeshFilter>().sharedMesh.bounds.size, transform.lossyScale));
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class LineRenderer : Renderer
    {
        public Vector3[] Points = new Vector3[0];
        public Color startColor = Color.white, endColor = Color.white;
        public bool loop, useWorldSpace = true;
        public float widthMultiplier = 1f;
        public int positionCount { get => Points.Length; set => Array.Resize(ref Points, value); }
        public void SetPosition(int i, Vector3 p) => Points[i] = p;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    [Serializable]
    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        public LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => lods;
    }

    public class Animator : Behaviour { }
    public class ParticleSystem : Component { }
    public class Camera : Behaviour { }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int w, int h, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false) { width = w; height = h; _pixels = new Color[w * h]; }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void SetPixels(Color[] c) => Array.Copy(c, _pixels, Math.Min(c.Length, _pixels.Length));
        public void ReadPixels(Rect r, int x, int y) {
            Texture2D src = RenderTexture.active?.Content;
            if (src == null) return;
            for (int j = 0; j < (int)r.height; j++)
                for (int i = 0; i < (int)r.width; i++)
                    if (x + i < width && y + j < height && (int)r.x + i < src.width && (int)r.y + j < src.height)
                        _pixels[(y + j) * width + x + i] = src._pixels[((int)r.y + j) * src.width + (int)r.x + i];
        }
        public void Apply() { }
    }

    public class RenderTexture : Object
    {
        internal Texture2D Content;
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) =>
            new RenderTexture { Content = new Texture2D(w, h) };
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies only when the sizes match and does nothing otherwise, unlike Unity, which scales
        /// the source to the target.
        /// </summary>
        public static void Blit(Texture2D src, RenderTexture dst) {
            Color[] p = src.GetPixels();
            if (src.width == dst.Content.width && src.height == dst.Content.height) dst.Content.SetPixels(p);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu) => new Sprite { texture = t, rect = r, pixelsPerUnit = ppu };
    }
}
