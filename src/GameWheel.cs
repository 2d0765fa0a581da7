/*
 * Shows a nested radial menu of OrderNode entries inside the game's radial menu. Open stores the
 * wheel in s_pending and opens the HUD's own radial config; the Harmony prefix on
 * OpenRadialConfig.InitRadialConfig then calls OpenInstead, which opens the pending GameWheel in
 * its place. InitRadialConfig builds one element per node, and nodes with children become group
 * elements backed by a nested GameWheel. Two further patches hide the throw hint and set the back
 * element's label while any GameWheel is shown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace Mivovia;

internal sealed class GameWheel : IRadialConfig
{
    private readonly string m_title;
    private readonly Sprite m_icon;
    private readonly List<OrderNode> m_nodes;

    private static GameWheel s_pending;
    /// <summary>
    /// The Name and SubTitle setters are called through delegates that AccessTools builds once.
    /// </summary>
    private static readonly System.Action<RadialMenuElement, string> s_setName =
        AccessTools.MethodDelegate<System.Action<RadialMenuElement, string>>(
            AccessTools.PropertySetter(typeof(RadialMenuElement), nameof(RadialMenuElement.Name)));
    private static readonly System.Action<RadialMenuElement, string> s_setSubTitle =
        AccessTools.MethodDelegate<System.Action<RadialMenuElement, string>>(
            AccessTools.PropertySetter(typeof(RadialMenuElement), nameof(RadialMenuElement.SubTitle)));

    private GameWheel(string title, Sprite icon, List<OrderNode> nodes)
    {
        m_title = title;
        m_icon = icon;
        m_nodes = nodes;
    }

    public string LocalizedName => m_title;

    public Sprite Sprite => m_icon;

    private static RadialBase Radial => Hud.instance ? Hud.instance.m_radialMenu : null;

    /// <summary>
    /// Also true inside sub-wheels, since each level is a GameWheel.
    /// </summary>
    public static bool IsOpen => Radial is var r && r && Hud.InRadial() && r.CurrentConfig is GameWheel;

    /// <summary>
    /// When RadialData is not set yet, it is initialised from the first RadialDataSO asset found by
    /// Resources.FindObjectsOfTypeAll. The element prefabs used by InitRadialConfig come from it.
    /// </summary>
    public static bool Available()
    {
        if (!Radial || !Hud.instance.m_config)
        {
            return false;
        }
        if (RadialData.SO)
        {
            return true;
        }
        RadialDataSO[] assets = Resources.FindObjectsOfTypeAll<RadialDataSO>();
        if (assets.Length > 0)
        {
            RadialData.Init(assets[0]);
        }
        return RadialData.SO != null;
    }

    public static bool Open(string title, List<OrderNode> nodes)
    {
        RadialBase radial = Radial;
        // s_pending is cleared in finally so a wheel that was never picked up cannot be swapped
        // into a later open.
        s_pending = new GameWheel(title, null, nodes);
        try
        {
            radial.CanOpen = true;
            radial.Open(Hud.instance.m_config, null);
        }
        finally
        {
            s_pending = null;
        }
        return IsOpen;
    }

    public static void Close()
    {
        if (IsOpen)
        {
            Radial.QueuedClose();
        }
    }

    // Radial always keeps its own config and forbids opening a wheel while a content is open,
    // so the one pending Open() swaps in is ours.
    private static bool OpenInstead(RadialBase radial)
    {
        // Cleared before the nested Open so the swap happens only once.
        if (s_pending is not { } current)
        {
            return false;
        }
        s_pending = null;
        // The menu's input-delay requests are passed on to PlayerController.
        radial.OnInteractionDelay = delay => PlayerController.SetTakeInputDelay(delay);
        radial.ShouldAnimateIn = true;
        radial.Open(current, null);
        return true;
    }

    public void InitRadialConfig(RadialBase radial)
    {
        List<RadialMenuElement> elements = new();

        foreach (OrderNode node in m_nodes)
        {
            if (node.Children != null)
            {
                GroupElement group = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
                group.Init(new GameWheel(node.Label, node.Icon, node.Children), this, radial);
                s_setSubTitle(group, node.Hint ?? "");
                elements.Add(group);
                continue;
            }

            EmoteElement item = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
            s_setName(item, node.Label);
            s_setSubTitle(item, node.Hint ?? "");
            item.Icon.sprite = node.Icon;
            item.Icon.gameObject.SetActive(node.Icon != null);
            // Disabled entries get a dimmed icon, keep the wheel open and run nothing, yet
            // Interact still returns true.
            bool enabled = node.Enabled;
            if (!enabled)
            {
                item.Icon.color = new Color(1f, 1f, 1f, 0.3f);
            }
            item.CloseOnInteract = () => enabled;
            item.Interact = () =>
            {
                if (enabled)
                {
                    node.Run?.Invoke();
                }
                return true;
            };
            elements.Add(item);
        }

        // Only sub-wheels, not the top level, reorder with a reserved first position.
        radial.ConstructRadial(ClockwiseFromTop(elements, radial != null && !radial.IsTopLevel));
    }

    /// <summary>
    /// When the count reaches the capacity tier from MaxElementsRange, the items come back
    /// unchanged. Otherwise element 0 stays first, the second half of the list follows it, and the
    /// first half comes last. Example with 5 entries: p0, p3, p4, p1, p2.
    /// </summary>
    private static List<RadialMenuElement> ClockwiseFromTop(List<RadialMenuElement> items, bool sub)
    {
        List<RadialMenuElement> padded = new(items);
        // The null placeholder holds position 0 during reordering and is removed afterwards.
        if (sub)
        {
            padded.Insert(0, null);
        }
        int count = padded.Count;
        int[] max = RadialData.SO.MaxElementsRange;
        // fit becomes the tier that follows the largest range value the count exceeds.
        int fit = max[0];
        for (int i = 0; i < max.Length - 1; i++)
        {
            if (count > max[i])
            {
                fit = max[i + 1];
            }
        }
        if (count >= fit)
        {
            return items;
        }

        int half = count / 2;
        RadialMenuElement[] slots = new RadialMenuElement[count];
        slots[0] = padded[0];
        for (int i = half + 1; i < count; i++)
        {
            slots[i] = padded[i - half];
        }
        for (int s = 1; s <= half; s++)
        {
            slots[s] = padded[s + count - 1 - half];
        }
        List<RadialMenuElement> ordered = new(slots);
        if (sub)
        {
            ordered.RemoveAt(0);
        }
        return ordered;
    }

    [HarmonyPatch(typeof(RadialBase), nameof(RadialBase.ShowThrowHint), MethodType.Getter)]
    private static class RadialBase_ShowThrowHint
    {
        /// <summary>
        /// The throw hint is hidden while any GameWheel is the current config.
        /// </summary>
        private static void Postfix(RadialBase __instance, ref bool __result)
        {
            if (__instance.CurrentConfig is GameWheel)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(BackElement), nameof(BackElement.Init))]
    private static class BackElement_Init
    {
        private static void Postfix(BackElement __instance, RadialBase radial)
        {
            if (radial.CurrentConfig is GameWheel)
            {
                s_setName(__instance, Localization.instance.Localize("$radial_back"));
            }
        }
    }

    [HarmonyPatch(typeof(OpenRadialConfig), nameof(OpenRadialConfig.InitRadialConfig))]
    private static class OpenRadialConfig_InitRadialConfig
    {
        private static bool Prefix(RadialBase radial)
        {
            // Returning false skips the game's own config setup when a pending GameWheel was
            // opened instead.
            return !OpenInstead(radial);
        }
    }

}
