// Stand-in for the game's radial configs: IRadialConfig fills a wheel; OpenRadialConfig is the HUD's own wheel, the emotes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Valheim.UI;

public interface IRadialConfig
{
    string LocalizedName { get; }
    Sprite Sprite { get; }
    void InitRadialConfig(RadialBase radial);
}

public class OpenRadialConfig : ScriptableObject, IRadialConfig
{
    public string m_name = "$radial_emotes";
    public Sprite m_icon;

    public string LocalizedName => Localization.instance.Localize(m_name);
    public Sprite Sprite => m_icon;

    // NoInlining: Harmony patches it, and an inlined copy would skip the patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitRadialConfig(RadialBase radial)
    {
        List<RadialMenuElement> elements = new List<RadialMenuElement>();
        foreach (Emotes emote in Enum.GetValues(typeof(Emotes)))
        {
            EmoteElement element = Instantiate(RadialData.SO.EmoteElement);
            element.Name = emote.ToString();
            element.Icon.sprite = RadialData.SO.EmoteMappings.GetMapping(emote).Sprite;
            // Picking an emote takes the pick and shuts the wheel; playing it is the player's animation, not shown here.
            element.Interact = () => true;
            elements.Add(element);
        }
        radial.ConstructRadial(elements);
    }
}
