// Stand-in for UnityEngine.Material, MaterialPropertyBlock, Shader, Texture, Texture2D, RenderTexture, Sprite and Font:
// they keep the properties set on them and hand them back; nothing is compiled, uploaded or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal static readonly List<string> s_idNames = new List<string>();

        // Every shader name is "found": the stand-in has no shader list to miss.
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            // IDs count up from 0 in order of first request and index s_idNames, which
            // MaterialPropertyBlock.SetColor(int, ...) uses to get the name back; Unity hands out
            // other numbers.
            if (!s_ids.TryGetValue(name, out int id)) { s_ids[name] = id = s_idNames.Count; s_idNames.Add(name); }
            return id;
        }
    }

    // Values live in parallel lists (numbers, colours and vectors all as Vector4) so that Instantiate's field copy keeps them.
    public class MaterialPropertyBlock
    {
        internal List<string> m_names = new List<string>();
        internal List<Vector4> m_values = new List<Vector4>();

        internal void Set(string name, Vector4 value)
        {
            int i = m_names.IndexOf(name);
            if (i < 0) { m_names.Add(name); m_values.Add(value); }
            else m_values[i] = value;
        }

        internal bool TryGet(string name, out Vector4 value)
        {
            int i = m_names.IndexOf(name);
            value = i < 0 ? default : m_values[i];
            return i >= 0;
        }

        public void SetColor(int nameID, Color value) => Set(Shader.s_idNames[nameID], value);
        public void SetColor(string name, Color value) => Set(name, value);
        public void Clear() { m_names.Clear(); m_values.Clear(); }
    }

    public class Material : Object
    {
        MaterialPropertyBlock m_props = new MaterialPropertyBlock();
        List<string> m_textureNames = new List<string>(), m_keywords = new List<string>();
        List<Texture> m_textures = new List<Texture>();
        int m_renderQueue = -1;

        Material() : this((Shader)null) { }
        public Material(Shader shader) { this.shader = shader; name = ""; SetColor("_Color", Color.white); }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_props.m_names.AddRange(source.m_props.m_names);
            m_props.m_values.AddRange(source.m_props.m_values);
            m_textureNames.AddRange(source.m_textureNames);
            m_textures.AddRange(source.m_textures);
            m_keywords.AddRange(source.m_keywords);
            m_renderQueue = source.m_renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        /// <summary>
        /// An unset queue (-1) reads as 2000 whatever the shader, where Unity reports the shader's
        /// own queue.
        /// </summary>
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : 2000; set => m_renderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset
        {
            get => m_props.TryGet("_MainTex_ST", out Vector4 st) ? new Vector2(st.z, st.w) : Vector2.zero;
            // Setting the offset also resets the stored scale to (1, 1); Unity keeps the tiling as
            // it was.
            set => m_props.Set("_MainTex_ST", new Vector4(1f, 1f, value.x, value.y));
        }

        /// <summary>
        /// True only for names set on this material (including _Color from the constructor), not,
        /// as in Unity, for the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => m_props.m_names.Contains(name) || m_textureNames.Contains(name);
        public void SetInt(string name, int value) => m_props.Set(name, new Vector4(value, 0f));
        public void SetFloat(string name, float value) => m_props.Set(name, new Vector4(value, 0f));
        public void SetColor(string name, Color value) => m_props.Set(name, value);
        public Color GetColor(string name) => m_props.TryGet(name, out Vector4 v) ? (Color)v : default;
        public void SetVector(string name, Vector4 value) => m_props.Set(name, value);

        public void SetTexture(string name, Texture value)
        {
            int i = m_textureNames.IndexOf(name);
            if (i < 0) { m_textureNames.Add(name); m_textures.Add(value); }
            else m_textures[i] = value;
        }

        public Texture GetTexture(string name)
        {
            int i = m_textureNames.IndexOf(name);
            return i < 0 ? null : m_textures[i];
        }

        // Nothing reads a buffer back, so it is not kept.
        public void SetBuffer(string name, ComputeBuffer value) { }
        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);

        // Tags only steer Unity's renderer; nothing reads them here.
        public void SetOverrideTag(string tag, string val) { }

        // There are no shader passes to bind; the caller's immediate drawing that follows draws nothing.
        public bool SetPass(int pass) => true;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        byte[] m_data = new byte[0];

        Texture2D() { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_data = new byte[width * height * (textureFormat == TextureFormat.RGB24 ? 3 : textureFormat == TextureFormat.Alpha8 ? 1 : 4)];
        }

        // There is no rendered image to read back: the pixels stay as they are (all zero when new).
        public void ReadPixels(Rect source, int destX, int destY) { }
        public byte[] GetRawTextureData() => (byte[])m_data.Clone();
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture() { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        /// <summary>
        /// readWrite is ignored and not kept, unlike Unity, which keeps it as the texture's sRGB
        /// setting.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format, RenderTextureReadWrite.Default) { }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
    }

    public sealed class Font : Object
    {
        public int fontSize { get; set; }
    }
}
