// Stand-in for the game's Door: opened and shut through its "UseDoor" RPC, state in the ZDO.
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_door";
    // Held by whoever may open it; null for a door anyone opens.
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    // The leaf whose collider blocks the way while the door is shut.
    public GameObject m_doorObject;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview.IsValid()) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        UpdateState();
    }

    // 0 shut, 1 or -1 open towards one side or the other.
    public int GetState() => m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state) : 0;

    private void UpdateState()
    {
        int state = GetState();
        if (!m_doorObject) return;
        m_doorObject.transform.localRotation = Quaternion.Euler(0f, state * 90f, 0f);
        foreach (Collider c in m_doorObject.GetComponentsInChildren<Collider>(true)) c.enabled = state == 0;
    }

    // Forward opens it to the one side, otherwise to the other; an open door shuts.
    private void RPC_UseDoor(long sender, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = GetState();
        if (state != 0 && m_canNotBeClosed) return;
        int next = state == 0 ? (forward ? 1 : -1) : 0;
        m_nview.GetZDO().Set(ZDOVars.s_state, next);
        (next == 0 ? m_closeEffects : m_openEffects).Create(transform.position, transform.rotation, null);
        UpdateState();
    }

    private bool HaveKey(Humanoid user)
    {
        return !m_keyItem || (user && user.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name));
    }

    public string GetHoverText()
    {
        string action = GetState() == 0 ? "$piece_door_open" : "$piece_door_close";
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (!HaveKey(user))
        {
            if (user is Player player) player.Message(MessageHud.MessageType.Center, "$msg_door_needkey");
            return true;
        }
        Vector3 away = user.transform.position - transform.position;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, away) < 0f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
