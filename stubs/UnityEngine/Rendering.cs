// Stand-in for the Unity engine: cameras with real projection, lights, renderers, materials,
// shaders, textures and resources. Nothing is drawn: Render and Blit do nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Trilight = 1 }
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { SolidColor = 2 }
    public enum ColorSpace { Linear = 1 }
    public enum FilterMode { Bilinear = 1 }
    public enum LightShadows { None = 0 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum ShadowQuality { All = 2 }
    public enum ShadowResolution { High = 2 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum TextAlignment { Center = 1 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }

    public sealed class Camera : Behaviour
    {
        private Matrix4x4? view, projection;
        private RenderTexture frame;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; } = true;
        public bool orthographic { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        /// <summary>
        /// The setter ignores its value, so aspect always follows the pixel size; in Unity, setting
        /// aspect overrides it until ResetAspect is called.
        /// </summary>
        public float aspect { get => pixelWidth / (float)Mathf.Max(1, pixelHeight); set { } }

        public static Camera main
            => Engine.cameras.FirstOrDefault(camera => camera.Running && camera.gameObject.tag == "MainCamera");

        // Camera space looks down −z, as in Unity.
        public Matrix4x4 worldToCameraMatrix
        {
            get => view ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
                * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => view = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get => projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize,
                    orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => projection = value;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 eye = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector3 clip = projectionMatrix.MultiplyPoint(eye);
            return new Vector3((clip.x + 1f) * 0.5f * pixelWidth, (clip.y + 1f) * 0.5f * pixelHeight, -eye.z);
        }

        // The ray starts on the near plane.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Matrix4x4 toWorld = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = pos.x / pixelWidth * 2f - 1f, y = pos.y / pixelHeight * 2f - 1f;
            Vector3 near = toWorld.MultiplyPoint(new Vector3(x, y, -1f));
            Vector3 far = toWorld.MultiplyPoint(new Vector3(x, y, 1f));
            return new Ray(near, far - near);
        }

        // Replaces the near plane by clipPlane, given in camera space.
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 matrix = projectionMatrix;
            Vector4 corner = matrix.inverse.Multiply(new Vector4(Mathf.Sign(clipPlane.x), Mathf.Sign(clipPlane.y), 1f, 1f));
            Vector4 scaled = clipPlane * (2f / Vector4.Dot(clipPlane, corner));
            matrix.SetRow(2, scaled - matrix.GetRow(3));
            return matrix;
        }

        public void Render() { }

        internal RenderTexture Frame()
        {
            if (!frame || frame.width != pixelWidth || frame.height != pixelHeight)
                frame = new RenderTexture(pixelWidth, pixelHeight, 24, RenderTextureFormat.ARGB32);
            return frame;
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float shadowStrength { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public LightType type { get; set; } = LightType.Point;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        /// <summary>
        /// The block is ignored here, while Unity applies its values to this renderer when drawing.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public float sortingFudge { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        internal readonly HashSet<string> properties = new HashSet<string>();
        internal int renderQueue = 2000;
        /// <summary>
        /// Always true here, whereas Unity reports whether the shader can run on the current
        /// device.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Looks up a .shader file by path under the Resources folder, whereas Unity's Shader.Find
        /// matches the name declared inside the shader.
        /// </summary>
        public static Shader Find(string name) => Resources.Load<Shader>(name);
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;

        // Reads the name, the property names and the render queue of a ShaderLab file.
        internal static Shader Parse(string source)
        {
            var shader = new Shader { name = Regex.Match(source, "Shader\\s+\"([^\"]+)\"").Groups[1].Value };
            Match block = Regex.Match(source, "Properties\\s*\\{([^}]*)\\}");
            foreach (Match property in Regex.Matches(block.Groups[1].Value, "(?m)^\\s*(?:\\[[^\\]]*\\]\\s*)*(_\\w+)\\s*\\("))
                shader.properties.Add(property.Groups[1].Value);
            Match queue = Regex.Match(source, "\"Queue\"\\s*=\\s*\"(\\w+)([+-]\\d+)?\"");
            if (queue.Success)
            {
                int[] bases = { 1000, 2000, 2450, 3000, 4000 };
                int at = Array.IndexOf(new[] { "Background", "Geometry", "AlphaTest", "Transparent", "Overlay" }, queue.Groups[1].Value);
                shader.renderQueue = (at < 0 ? 2000 : bases[at]) + (queue.Groups[2].Success ? int.Parse(queue.Groups[2].Value) : 0);
            }
            return shader;
        }
    }

    public sealed class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<string, object> values;
        private int? queue;
        public bool enableInstancing { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            values = new Dictionary<string, object>();
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            values = new Dictionary<string, object>(source.values);
            queue = source.queue;
            name = source.name;
        }

        public int renderQueue { get => queue ?? shader.renderQueue; set => queue = value; }
        public Color color { get => values.TryGetValue("_Color", out object c) ? (Color)c : Color.white; set => SetColor("_Color", value); }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        public static Texture2D whiteTexture => white ??= new Texture2D { name = "white", width = 4, height = 4 };
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }
        public int antiAliasing { get; set; } = 1;
        public RenderTextureFormat format { get; set; }
        public void Release() { }
        /// <summary>
        /// Creates a new texture on every call, while Unity hands out textures from a pool that
        /// ReleaseTemporary returns them to.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => temp.destroyed = true;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }

    public static class GL
    {
        public static bool invertCulling { get; set; }
    }

    public sealed class RenderSettings : Object
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color fogColor { get; set; }
        public static float fogEndDistance { get; set; }
        public static float fogStartDistance { get; set; }
        public static Light sun { get; set; }
    }

    public sealed class QualitySettings : Object
    {
        /// <summary>
        /// Fixed at Linear, while Unity reports the project's colour space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static float shadowDistance { get; set; }
        public static int antiAliasing { get; set; }
        public static ShadowQuality shadows { get; set; }
        public static ShadowResolution shadowResolution { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at OpenGLCore, whereas Unity reports the device actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.OpenGLCore;
    }

    // Loads from the Resources folder next to the game's assembly; null when the file is absent.
    public static class Resources
    {
        internal static string folder = Path.Combine(AppContext.BaseDirectory, "Resources");
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        /// <summary>
        /// Only shaders (.shader) and Texture2D (.png) load, each cached by file path, and any
        /// other type gives null; Unity loads any asset type without an extension in the path.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(folder, path + (typeof(T) == typeof(Shader) ? ".shader" : ".png"));
            if (loaded.TryGetValue(file, out Object known)) return known as T;
            if (!File.Exists(file)) return null;
            Object asset;
            if (typeof(T) == typeof(Shader)) asset = Shader.Parse(File.ReadAllText(file));
            else if (typeof(T) == typeof(Texture2D))
            {
                byte[] png = File.ReadAllBytes(file);
                int Size(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
                // Only the big-endian width and height in the PNG header, at bytes 16 and 20, are
                // read; no pixels are decoded, unlike Unity.
                asset = new Texture2D { name = path, width = Size(16), height = Size(20) };
            }
            else return null;
            loaded[file] = asset;
            return (T)asset;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
            => typeof(T) == typeof(Font) ? (T)(Object)Font.Make(path, 16) : null;
    }

    public sealed class Font : Object
    {
        internal int size;
        public Material material { get; set; }
        // Never raised: the stand-in never rebuilds a font texture.
#pragma warning disable CS0067
        public static event Action<Font> textureRebuilt;
#pragma warning restore CS0067

        internal static Font Make(string name, int size)
        {
            var texture = new Texture2D { name = "Font Texture", width = 256, height = 256 };
            var ink = new Material(new Shader { name = "GUI/Text Shader" }) { mainTexture = texture };
            return new Font { name = name, size = size, material = ink };
        }

        /// <summary>
        /// Only the first name is used and no OS font is looked up, whereas Unity tries the names
        /// in order as fallbacks.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => Make(fontnames[0], size);
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public Color color { get; set; } = Color.white;
        public float characterSize { get; set; } = 1f;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public string text { get; set; } = "";
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
    }
}
