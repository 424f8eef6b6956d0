// Stand-in for TextMeshPro (TMPro): TMP_Text/TextMeshProUGUI hold text, colour and style and draw
// nothing; TMP_Dropdown and TMP_InputField hold their options/text and fire their events when set.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only the styles up to Strikethrough exist here; TextMeshPro's enum also has Superscript,
    /// Subscript and Highlight.
    /// </summary>
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public FontStyles fontStyle { get; set; }

        public float alpha
        {
            get { return color.a; }
            set
            {
                var c = color;
                c.a = value;
                color = c;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        int m_Value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public int value { get { return m_Value; } set { Set(value, true); } }
        public void SetValueWithoutNotify(int input) { Set(input, false); }
        public void ClearOptions() { options.Clear(); m_Value = 0; }

        public void AddOptions(List<string> optionList)
        {
            foreach (var s in optionList)
                options.Add(new OptionData(s));
        }

        void Set(int input, bool sendCallback)
        {
            if (input >= options.Count)
                input = options.Count - 1;
            if (input < 0)
                input = 0;
            if (m_Value == input)
                return;
            m_Value = input;
            if (sendCallback)
                onValueChanged.Invoke(m_Value);
        }
    }

    public class TMP_InputField : Selectable
    {
        /// <summary>
        /// Only these five modes exist here; TextMeshPro's input field also offers Name, Regex,
        /// EmailAddress and CustomValidator.
        /// </summary>
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric }
        public class OnChangeEvent : UnityEvent<string> { }

        string m_Text = "";
        int m_CharacterLimit;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public CharacterValidation characterValidation { get; set; }
        public int characterLimit { get { return m_CharacterLimit; } set { m_CharacterLimit = Math.Max(0, value); text = m_Text; } }

        public string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? "";
                if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
                    value = value.Substring(0, m_CharacterLimit);
                if (m_Text == value)
                    return;
                m_Text = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
