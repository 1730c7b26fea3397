// Stand-in for the Unity engine's cameras, materials, shaders, textures and command buffers,
// written from how the two plugin files call them; not the engine, and it renders nothing. A
// CommandBuffer keeps what was recorded into it as readable lines, so the host's part can show it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;
using static System.FormattableString;

namespace UnityEngine
{
    public enum TextureWrapMode { Clamp }

    public enum FilterMode { Bilinear, Trilinear }

    public enum RenderTextureFormat { ARGB32, ARGBFloat }

    public enum DepthTextureMode { None, Depth }

    // Only named by the session plugin's using directive.
    public enum LightType { }

    public sealed class Camera : Behaviour
    {
        // The scene's main camera, which the host sets up.
        public static Camera main { get; set; }

        public int pixelWidth;
        public int pixelHeight;
        public DepthTextureMode depthTextureMode;
        readonly List<(CameraEvent evt, CommandBuffer buffer)> attached = new List<(CameraEvent, CommandBuffer)>();

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => attached.Add((evt, buffer));

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => attached.Remove((evt, buffer));

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => attached.Where(a => a.evt == evt).Select(a => a.buffer).ToArray();
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly List<string> propertyNames = new List<string>();

        internal Shader()
        {
        }

        /// <summary>
        /// Any name gives a shader here, made on first use and then shared, so this never returns
        /// null; Unity's Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            int id = propertyNames.IndexOf(name);
            if (id >= 0) return id;
            propertyNames.Add(name);
            return propertyNames.Count - 1;
        }

        internal static string PropertyName(int id) => propertyNames[id];
    }

    public class Material : Object
    {
        // Floats, colours and textures by property name.
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;
        // The Geometry queue, which a shader gives unless the material sets another.
        public int renderQueue = 2000;

        // As the engine, a material needs a shader, and it stays loaded until it is destroyed.
        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            Resources.loaded.Add(this);
        }

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public void SetFloat(string name, float value) => properties[name] = value;

        public float GetFloat(string name) => properties.TryGetValue(name, out var value) && value is float f ? f : 0f;

        public void SetColor(string name, Color value) => properties[name] = value;

        public void SetTexture(string name, Texture value) => properties[name] = value;

        public Texture GetTexture(string name) => properties.TryGetValue(name, out var value) ? value as Texture : null;

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var property in source.properties) properties[property.Key] = property.Value;
        }

        // The shader, then the texture and colour properties as they are now.
        internal string Describe()
        {
            var shown = properties.Where(p => !(p.Value is float)).Select(p => p.Key + "=" + (p.Value is Texture t ? t.name : p.Value?.ToString() ?? "null"));
            return "material " + (shader?.name ?? "null") + " [" + string.Join("; ", shown) + "]";
        }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = new Texture2D("white");
        public static readonly Texture2D blackTexture = new Texture2D("black");

        internal Texture2D(string name)
        {
            this.name = name;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public static class Resources
    {
        // Every material made and not destroyed.
        internal static readonly List<Object> loaded = new List<Object>();

        /// <summary>
        /// Only materials are ever added to loaded, so this finds nothing but materials, unlike
        /// Unity, where it also finds loaded textures, shaders, meshes and other assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => loaded.OfType<T>().ToArray();
    }

    public class Mesh : Object
    {
    }

    // A stand-in bundle file is plain text, one asset name a line.
    public class AssetBundle : Object
    {
        readonly string[] assetNames;

        internal AssetBundle(string[] assetNames)
        {
            this.assetNames = assetNames;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assetNames.Contains(name)) return null;
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(name);
            return asset;
        }
    }

    public struct Color
    {
        public static readonly Color gray = new Color(0.5f, 0.5f, 0.5f);
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// Each channel is printed in full here, where Unity rounds to three decimals, so 0.5 shows
        /// as 0.5 rather than 0.500.
        /// </summary>
        public override string ToString() => Invariant($"RGBA({r}, {g}, {b}, {a})");
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public Vector4 normalized
        {
            get
            {
                var length = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
                // Only an exactly zero length is returned unchanged here; a very short nonzero
                // vector is still divided, where Unity gives the zero vector for any length at or
                // below its small epsilon.
                return length == 0f ? this : new Vector4(x / length, y / length, z / length, w / length);
            }
        }

        public override string ToString() => Invariant($"({x}, {y}, {z}, {w})");
    }

    // Only the identity is used; it keeps no values.
    public struct Matrix4x4
    {
        public static readonly Matrix4x4 identity = new Matrix4x4();
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeImageEffectsOpaque }

    public enum BuiltinRenderTextureType { None, CameraTarget }

    // A render target: a builtin one or a temporary one by its property id.
    public readonly struct RenderTargetIdentifier
    {
        readonly string shown;

        RenderTargetIdentifier(string shown)
        {
            this.shown = shown;
        }

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(Shader.PropertyName(nameID));

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type.ToString());

        public override string ToString() => shown;
    }

    public class CommandBuffer
    {
        public string name;
        // What was recorded since the last Clear, in order, one line a command.
        public readonly List<string> commands = new List<string>();

        public void Clear() => commands.Clear();

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
            => commands.Add(Invariant($"GetTemporaryRT {Shader.PropertyName(nameID)} {width}x{height} depth {depthBuffer} {filter} {format}"));

        public void ReleaseTemporaryRT(int nameID) => commands.Add("ReleaseTemporaryRT " + Shader.PropertyName(nameID));

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat = null, int pass = -1)
            => commands.Add(Invariant($"Blit {source} -> {dest}") + (mat == null ? "" : Invariant($" {mat.Describe()} pass {pass}")));

        public void SetRenderTarget(RenderTargetIdentifier rt) => commands.Add("SetRenderTarget " + rt);

        public void SetGlobalFloat(string name, float value) => commands.Add(Invariant($"SetGlobalFloat {name} {value}"));

        public void SetGlobalVector(string name, Vector4 value) => commands.Add(Invariant($"SetGlobalVector {name} {value}"));

        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => commands.Add(Invariant($"SetGlobalTexture {name} {value}"));

        public void DrawRenderer(Renderer renderer, Material material) => commands.Add("DrawRenderer " + renderer.name + " " + material.Describe());

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex)
            => commands.Add(Invariant($"DrawMesh {mesh.name} submesh {submeshIndex} {material.Describe()}"));
    }
}
