// Stand-in for UnityEngine.UI's HorizontalLayoutGroup and TextMeshPro's TextMeshProUGUI: components
// that hold their settings (nothing is laid out or drawn).
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>
    /// Both classes derive straight from Behaviour here; in Unity, layout groups derive from
    /// UIBehaviour and TMP_Text from MaskableGraphic.
    /// </summary>
    public class HorizontalLayoutGroup : Behaviour
    {
        public TextAnchor childAlignment { get; set; }
        public float spacing { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }
}

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
}
