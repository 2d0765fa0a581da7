// Stand-in for the game's Chat: the chat box's focus and the NPC speech bubbles, recorded instead of drawn.
using System.Collections.Generic;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public class NpcText
    {
        public GameObject m_talker;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public string m_topic;
        public string m_text;
        public bool m_large;
        public float m_time;

        // A bubble shows until its time is up or its speaker is gone; a newer line of the same speaker replaces it.
        public bool m_replaced;
        public bool IsVisible() => !m_replaced && m_talker && Time.time < m_time + m_ttl;
    }

    public static Chat instance;

    // Every NPC line said this world, oldest first; the host prints the new ones.
    public readonly List<NpcText> m_npcTexts = new List<NpcText>();
    // Host: the player is typing in the chat box.
    public bool m_hasFocus;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_hasFocus;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        foreach (NpcText old in m_npcTexts)
            if (old.m_talker == talker) old.m_replaced = true;
        m_npcTexts.Add(new NpcText
        {
            m_talker = talker,
            m_offset = offset,
            m_cullDistance = cullDistance,
            m_ttl = ttl,
            m_topic = Localization.instance.Localize(topic),
            m_text = Localization.instance.Localize(text),
            m_large = large,
            m_time = Time.time
        });
    }
}
