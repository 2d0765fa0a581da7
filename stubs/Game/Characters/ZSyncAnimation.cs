// Stand-in for the game's ZSyncAnimation: animator parameters set on a networked character. There is
// no picture, so each call is recorded (and passed to the Animator) for the host and tests to read.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly List<string> m_triggers = new List<string>();

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetBool(string name, bool value)
    {
        m_bools[name] = value;
        if (m_animator) m_animator.SetBool(name, value);
    }

    public void SetFloat(string name, float value)
    {
        m_floats[name] = value;
        if (m_animator) m_animator.SetFloat(name, value);
    }

    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
        if (m_animator) m_animator.SetTrigger(name);
    }

    // Read side, for the host and tests.
    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;
    public float GetFloat(string name) => m_floats.TryGetValue(name, out float value) ? value : 0f;
    public IReadOnlyList<string> GetTriggers() => m_triggers;
}
