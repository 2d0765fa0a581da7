// Stand-in for the game's radial-menu entries: an entry of the wheel and what picking it does; nothing is drawn.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI;

public class RadialMenuElement : MonoBehaviour
{
    public string Name { get; internal set; } = "";
    public string SubTitle { get; internal set; } = "";
    // Every prefab carries its picture on a child object.
    public Image Icon;
    // A pick runs Interact; when that consumes it (true), CloseOnInteract says whether the wheel shuts.
    public Func<bool> Interact;
    public Func<bool> CloseOnInteract;
}

public class EmoteElement : RadialMenuElement
{
}

// Opens a nested wheel; the wheel it sits in is where that one's back element returns.
public class GroupElement : RadialMenuElement
{
    public void Init(IRadialConfig config, IRadialConfig parent, RadialBase radial)
    {
        Name = config.LocalizedName;
        Icon.sprite = config.Sprite;
        Interact = () =>
        {
            radial.Open(config, parent);
            return true;
        };
        CloseOnInteract = () => false;
    }
}

public class BackElement : RadialMenuElement
{
    // Named after the wheel it returns to. NoInlining: Harmony patches it, and an inlined copy would skip the patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(RadialBase radial)
    {
        Name = radial.BackConfig.LocalizedName;
        Interact = () =>
        {
            radial.Back();
            return true;
        };
        CloseOnInteract = () => false;
    }
}
