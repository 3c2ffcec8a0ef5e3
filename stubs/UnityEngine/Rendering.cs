// Stand-in for Unity's rendering, asset and UI types: materials, renderers, lights, particles, camera,
// textures and sprites, PNG loading, asset bundles (in a plain text form) and the graphics device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity rendering and asset types with plain fields: materials keep only colors and
    /// keywords, and textures keep only their size.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors;
        private readonly HashSet<string> m_keywords;

        public Material(string name)
        {
            this.name = name;
            m_colors = new Dictionary<string, Color>();
            m_keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        /// <summary>
        /// True only for a color set earlier through SetColor, while Unity's HasProperty reports
        /// the properties of the material's shader.
        /// </summary>
        public bool HasProperty(string property) => m_colors.ContainsKey(property);
        public void SetColor(string property, Color color) => m_colors[property] = color;
        public Color GetColor(string property) => m_colors.TryGetValue(property, out Color c) ? c : default;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public void SetColor(string property, Color color) => m_colors[property] = color;
        public Color GetColor(string property) => m_colors.TryGetValue(property, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private Dictionary<string, Color> m_block = new Dictionary<string, Color>();

        public Material[] sharedMaterials { get => m_materials; set => m_materials = value; }
        /// <summary>
        /// Returns the shared array itself, whereas Unity's materials getter hands back
        /// per-renderer copies of the shared materials.
        /// </summary>
        public Material[] materials { get => m_materials; set => m_materials = value; }
        public void GetPropertyBlock(MaterialPropertyBlock block) => block.m_colors = new Dictionary<string, Color>(m_block);
        public void SetPropertyBlock(MaterialPropertyBlock block) => m_block = new Dictionary<string, Color>(block.m_colors);
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Collider : Component
    {
    }

    public class ParticleSystem : Component
    {
        private MinMaxGradient m_startColor = new Color(1f, 1f, 1f, 1f);

        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
        }
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> s_cameras = new List<Camera>();
        public Camera() { s_cameras.Add(this); }
        /// <summary>
        /// Gives the first enabled camera created, with no tag check, while Unity's Camera.main
        /// needs the MainCamera tag.
        /// </summary>
        public static Camera main => s_cameras.FirstOrDefault(c => c && c.enabled);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the image size from a PNG header; false for bytes that are no PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only width and height are read here and JPEG data fails, whereas Unity's LoadImage
            // decodes PNG or JPEG pixels into the texture.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    /// <summary>
    /// Bundles are plain text here: one GameObject path a line; a line without '/' is an asset,
    /// deeper paths are its children.
    /// </summary>
    public class AssetBundle : Object
    {
        private static GameObject s_assetRoot;
        private readonly List<GameObject> m_assets = new List<GameObject>();

        public static AssetBundle LoadFromMemory(byte[] data) => LoadFromStream(new MemoryStream(data));

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (s_assetRoot == null)
            {
                s_assetRoot = new GameObject("AssetBundles");
                s_assetRoot.SetActive(false);
            }
            var bundle = new AssetBundle();
            foreach (string line in new StreamReader(stream, Encoding.UTF8).ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                string[] parts = line.Split('/');
                Transform parent = s_assetRoot.transform;
                GameObject go = bundle.m_assets.FirstOrDefault(a => a.name == parts[0]);
                if (go == null)
                {
                    go = new GameObject(parts[0]);
                    go.transform.SetParent(parent, false);
                    bundle.m_assets.Add(go);
                }
                foreach (string part in parts.Skip(1))
                {
                    Transform child = go.transform.Find(part);
                    if (child == null)
                    {
                        child = new GameObject(part).transform;
                        child.SetParent(go.transform, false);
                    }
                    go = child.gameObject;
                }
            }
            return bundle.m_assets.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object => m_assets.FirstOrDefault(a => a.name == name) as T;
        public T[] LoadAllAssets<T>() where T : Object => m_assets.OfType<T>().ToArray();

        /// <summary>
        /// The flag is ignored and the GameObjects built for the assets stay alive, unlike Unity,
        /// where Unload(true) destroys the loaded objects.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => m_destroyed = true;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Vulkan = 21 }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool preserveAspect { get; set; }
    }
}
