// Stand-in for the game's RadialBase: the HUD's radial menu, its wheel of entries, the way back out of nested wheels,
// and picking an entry by its index; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace Valheim.UI;

public class RadialBase : MonoBehaviour
{
    // How long the player's own input waits after a pick, so the click does not also swing a weapon.
    public float m_interactionDelay = 0.2f;

    // The wheels the back element returns to, nearest last; empty on a top-level wheel.
    private readonly Stack<IRadialConfig> m_back = new Stack<IRadialConfig>();
    private readonly List<RadialMenuElement> m_elements = new List<RadialMenuElement>();
    private bool m_closeQueued;

    public bool CanOpen { get; set; } = true;
    public IRadialConfig CurrentConfig { get; private set; }
    public bool IsTopLevel => m_back.Count == 0;
    public IRadialConfig BackConfig => m_back.Count > 0 ? m_back.Peek() : null;
    public Action<float> OnInteractionDelay { get; set; }
    // Only how the wheel appears, so it is kept and nothing more.
    public bool ShouldAnimateIn { get; set; }

    // Host: whether the wheel shows, and its entries in slot order.
    public bool IsOpen { get; private set; }
    public IReadOnlyList<RadialMenuElement> Elements => m_elements;

    // The throw key's hint shows while the wheel offers entries. NoInlining: Harmony patches the getter, and an
    // inlined copy would skip the patch.
    public bool ShowThrowHint
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return IsOpen && m_elements.Count > 0; }
    }

    // A null back opens a top-level wheel; otherwise back is the wheel this one's back element returns to. A hidden
    // menu (its object switched off, as with the HUD hidden) does not open.
    public void Open(IRadialConfig config, IRadialConfig back)
    {
        if (!CanOpen || !gameObject.activeInHierarchy) return;
        if (back == null) m_back.Clear();
        else m_back.Push(back);
        Show(config);
    }

    public void Back()
    {
        if (m_back.Count == 0) Close();
        else Show(m_back.Pop());
    }

    // The config fills the wheel through ConstructRadial.
    private void Show(IRadialConfig config)
    {
        ClearElements();
        CurrentConfig = config;
        IsOpen = true;
        m_closeQueued = false;
        config.InitRadialConfig(this);
    }

    public void ConstructRadial(List<RadialMenuElement> elements)
    {
        ClearElements();
        m_elements.AddRange(elements);
        // A nested wheel's first slot leads back out.
        if (!IsTopLevel)
        {
            BackElement back = Instantiate(RadialData.SO.BackElement);
            back.Init(this);
            m_elements.Insert(0, back);
        }
        foreach (RadialMenuElement element in m_elements) element.transform.SetParent(transform, false);
    }

    public void QueuedClose() => m_closeQueued = true;

    public void Close()
    {
        ClearElements();
        m_back.Clear();
        IsOpen = false;
        m_closeQueued = false;
    }

    // Host: the player picks the entry in slot index; false when nothing took the pick.
    public bool Interact(int index)
    {
        if (!IsOpen || index < 0 || index >= m_elements.Count) return false;
        RadialMenuElement element = m_elements[index];
        if (element.Interact == null || !element.Interact()) return false;
        OnInteractionDelay?.Invoke(m_interactionDelay);
        if (element.CloseOnInteract == null || element.CloseOnInteract()) Close();
        return true;
    }

    // Host: the wheel as the player sees it: its title, one numbered line per entry, and the hint.
    public string Describe()
    {
        if (!IsOpen) return "";
        StringBuilder text = new StringBuilder(CurrentConfig.LocalizedName);
        for (int i = 0; i < m_elements.Count; i++)
        {
            RadialMenuElement element = m_elements[i];
            text.Append('\n').Append(i).Append(": ").Append(element.Name);
            if (!string.IsNullOrEmpty(element.SubTitle)) text.Append(" - ").Append(element.SubTitle);
            if (element.Icon && element.Icon.color.a < 1f) text.Append(" (dimmed)");
        }
        if (ShowThrowHint) text.Append("\n[throw hint]");
        return text.ToString();
    }

    private void ClearElements()
    {
        foreach (RadialMenuElement element in m_elements)
            if (element) Destroy(element.gameObject);
        m_elements.Clear();
    }

    private void Update()
    {
        if (!IsOpen) return;
        if (ZInput.GetKeyDown(KeyCode.Escape)) Close();
        else if (ZInput.GetMouseButtonDown(1)) Back();
    }

    private void LateUpdate()
    {
        if (m_closeQueued) Close();
    }
}
