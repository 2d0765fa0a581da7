// Stand-in for TextMeshPro's text components: they keep their text and draw nothing.
using UnityEngine;

namespace TMPro;

public class TMP_Text : Behaviour
{
    public string text { get; set; } = "";
    public Color color { get; set; } = Color.white;
    public float fontSize { get; set; } = 36f;
}

public class TextMeshPro : TMP_Text { }
public class TextMeshProUGUI : TMP_Text { }
