// Stand-in for the game's EffectList: visual and sound effects, recorded and never drawn.
using System;
using UnityEngine;

[Serializable]
public class EffectList
{
    // Effects only make pictures and sound, so a call is counted and its place kept for the host.
    public int m_created;
    public Vector3 m_lastPosition;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID parentID = default)
    {
        m_created++;
        m_lastPosition = basePos;
        return Array.Empty<GameObject>();
    }
}
