// Stand-in for the game's EnvMan: time of day and weather, both set by the host and advanced by time.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_dayLengthSec = 1800f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    private float m_dayFraction = 0.4f;
    private EnvSetup m_current;

    // The host adds this to a world object; the weather kinds it knows by default.
    private void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            m_environments.Add(new EnvSetup { m_name = "Clear" });
            m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true });
            m_environments.Add(new EnvSetup { m_name = "Cold", m_isCold = true, m_isFreezing = true });
            m_environments.Add(new EnvSetup { m_name = "Snow", m_isCold = true, m_isFreezing = true });
        }
        m_current = m_environments[0];
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        // The stub advances the day locally from frame time, while the game's EnvMan derives the
        // day fraction from the network's shared world time.
        m_dayFraction = (m_dayFraction + Time.deltaTime / m_dayLengthSec) % 1f;
    }

    // 0 is midnight, 0.5 noon.
    public float GetDayFraction() => m_dayFraction;
    public void SetDayFraction(float fraction) => m_dayFraction = (fraction % 1f + 1f) % 1f;
    public EnvSetup GetCurrentEnvironment() => m_current;

    public bool SetEnvironment(string name)
    {
        EnvSetup env = m_environments.Find(e => string.Equals(e.m_name, name, StringComparison.OrdinalIgnoreCase));
        if (env == null) return false;
        m_current = env;
        return true;
    }

    public static bool IsNight() => instance && (instance.m_dayFraction < 0.25f || instance.m_dayFraction > 0.75f);
    public static bool IsDay() => !IsNight();
    public static bool IsWet() => instance && instance.m_current.m_isWet;
    public static bool IsCold() => instance && (instance.m_current.m_isCold || (instance.m_current.m_isColdAtNight && IsNight()));
    public static bool IsFreezing() => instance && (instance.m_current.m_isFreezing || (instance.m_current.m_isFreezingAtNight && IsNight()));
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
}
