// Stand-in for UnityEngine.UI's Graphic and Image: they keep their colour and sprite and draw nothing.
namespace UnityEngine.UI;

public class Graphic : Behaviour
{
    public Color color { get; set; } = Color.white;
}

public class Image : Graphic
{
    public Sprite sprite { get; set; }
    public float fillAmount { get; set; } = 1f;
}
