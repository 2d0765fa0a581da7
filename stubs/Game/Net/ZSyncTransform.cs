// Stand-in for the game's ZSyncTransform: keeps a networked object's transform and its ZDO's position and rotation alike.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    // Whether a character standing on a moving parent (a ship) is kept relative to it; everything here moves in world space.
    public bool m_characterParentSync;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The owner writes where the object is, so ZDO readers (recalls, the world save) see it; anyone else follows the ZDO.
    private void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            zdo.SetPosition(transform.position);
            zdo.SetRotation(transform.rotation);
        }
        else
        {
            transform.position = zdo.GetPosition();
            transform.rotation = zdo.GetRotation();
        }
    }
}
