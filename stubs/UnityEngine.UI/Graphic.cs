// Stand-in for uGUI's Graphic, MaskableGraphic, Image, Text and VertexHelper. Nothing is drawn: they
// hold colour, sprite, text and fill; dirty calls do nothing; VertexHelper really collects vertices.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static Texture2D s_White;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        protected static Texture2D s_WhiteTexture => s_White ?? (s_White = new Texture2D(1, 1, TextureFormat.RGB24, false));
        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Texture mainTexture => s_WhiteTexture;
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        /// <summary>
        /// Only clears here; Unity's Graphic fills in a quad covering its rect in its colour.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        Sprite m_OverrideSprite;
        float m_FillAmount = 1f;

        /// <summary>
        /// mainTexture stays the shared white texture even when a sprite is set; Unity's Image
        /// returns the sprite's texture.
        /// </summary>
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get { return m_OverrideSprite != null ? m_OverrideSprite : sprite; } set { m_OverrideSprite = value; } }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
        public void SetNativeSize() { }
    }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }

        public static Vector2 GetTextAnchorPivot(TextAnchor anchor)
        {
            string n = anchor.ToString();
            return new Vector2(n.EndsWith("Left") ? 0f : n.EndsWith("Right") ? 1f : 0.5f, n.StartsWith("Upper") ? 1f : n.StartsWith("Lower") ? 0f : 0.5f);
        }
    }

    public class VertexHelper
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Verts.Clear();
            m_Indices.Clear();
        }

        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            m_Verts.AddRange(verts);
            m_Indices.AddRange(indices);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            for (int i = 0; i < verts.Count; i++)
                m_Indices.Add(m_Verts.Count + i);
            m_Verts.AddRange(verts);
        }
    }
}
