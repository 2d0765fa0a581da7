// Stand-in for the game's TextInput: the box asking the player for a line of text, which goes to a TextReceiver.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_receiver;
    private string m_topic = "";
    private string m_text = "";
    private int m_charLimit;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        m_topic = Localization.instance.Localize(topic);
        m_text = receiver.GetText();
        m_charLimit = charLimit;
        m_visible = true;
    }

    // Host: the topic and the text the box starts with.
    public string GetTopic() => m_topic;
    public string GetText() => m_text;

    // Host: the player typed this and confirmed. Shut first, so the receiver may ask again.
    public void Submit(string text)
    {
        if (!m_visible) return;
        if (text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        TextReceiver receiver = m_receiver;
        Hide();
        receiver.SetText(text);
    }

    public void Hide()
    {
        m_visible = false;
        m_receiver = null;
    }

    private void Update()
    {
        if (m_visible && ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }

    // The box in the middle of the screen: the question over the text it starts with.
    private void OnGUI()
    {
        if (!m_visible) return;
        GUI.Label(new Rect(Screen.width * 0.5f - 250f, Screen.height * 0.5f - 60f, 500f, 32f), m_topic);
        GUI.Box(new Rect(Screen.width * 0.5f - 250f, Screen.height * 0.5f - 20f, 500f, 40f), m_text);
    }
}
