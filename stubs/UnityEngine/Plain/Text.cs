// Stand-in for UnityEngine.TextGenerator, TextGenerationSettings, UIVertex and UICharInfo: there are no font
// glyphs here, so text generation yields no vertices and no characters.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    public struct UICharInfo
    {
        public Vector2 cursorPos;
        public float charWidth;
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool richText;
        public bool updateBounds;
        public bool generateOutOfBounds;
        public VerticalWrapMode verticalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    public sealed class TextGenerator
    {
        /// <summary>
        /// Returns true without generating anything, unlike Unity, which builds vertices and
        /// characters from the font.
        /// </summary>
        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context) => true;
        public UIVertex[] GetVerticesArray() => new UIVertex[0];
        public void GetCharacters(List<UICharInfo> characters) => characters.Clear();
    }
}
