// Stand-in for the game's MessageHud: the player's on-screen messages, recorded (localized, with the time) instead of drawn.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public class Message
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
        public float m_time;
    }

    public static MessageHud instance;

    // Every message shown this world, oldest first; the host prints the new ones.
    public readonly List<Message> m_messages = new List<Message>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(new Message
        {
            m_type = type,
            m_text = Localization.instance.Localize(text),
            m_amount = amount,
            m_icon = icon,
            m_time = Time.time
        });
    }
}
