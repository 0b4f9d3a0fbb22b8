// Stand-in for TextMeshPro: text components, the dropdown, the input field and their enums.

using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Imitates TextMeshPro's text components, input field and dropdown as plain property holders;
    /// nothing here lays out or draws text.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        public void SetText(string sourceText) => text = sourceText;
    }
    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public int value { get; set; }
        public void ClearOptions() { options.Clear(); value = 0; }
        public void AddOptions(List<OptionData> options) => this.options.AddRange(options);
        /// <summary>
        /// Stores the index exactly as given, whereas TextMeshPro clamps it to the range of the
        /// option list.
        /// </summary>
        public void SetValueWithoutNotify(int input) => value = input;
    }
}
