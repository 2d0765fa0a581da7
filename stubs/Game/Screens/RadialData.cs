// Stand-in for the game's radial-menu data: the element prefabs, the wheel size tiers and the emote icons.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI;

public static class RadialData
{
    public static RadialDataSO SO { get; private set; }

    public static void Init(RadialDataSO so) => SO = so;
}

public class RadialDataSO : ScriptableObject
{
    public EmoteElement EmoteElement;
    public GroupElement GroupElement;
    public BackElement BackElement;
    public EmoteMappings EmoteMappings;
    // Slot counts a wheel can have; entries take the smallest tier they fit.
    public int[] MaxElementsRange = { 6, 8, 10, 12 };

    // The asset as the game ships it: element prefabs under an inactive root kept across worlds, and a blank icon per emote.
    public static RadialDataSO Create()
    {
        GameObject root = new GameObject("RadialPrefabs");
        root.SetActive(false);
        DontDestroyOnLoad(root);
        RadialDataSO so = CreateInstance<RadialDataSO>();
        so.EmoteElement = Prefab<EmoteElement>(root);
        so.GroupElement = Prefab<GroupElement>(root);
        so.BackElement = Prefab<BackElement>(root);
        so.EmoteMappings = CreateInstance<EmoteMappings>();
        foreach (Emotes emote in Enum.GetValues(typeof(Emotes)))
        {
            Sprite blank = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            blank.name = "emote_" + emote;
            so.EmoteMappings.m_mappings.Add(new EmoteMapping { Emote = emote, Sprite = blank });
        }
        return so;
    }

    private static T Prefab<T>(GameObject root) where T : RadialMenuElement
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.transform.SetParent(root.transform, false);
        T element = go.AddComponent<T>();
        GameObject icon = new GameObject("Icon");
        icon.transform.SetParent(go.transform, false);
        element.Icon = icon.AddComponent<Image>();
        return element;
    }
}

[Serializable]
public class EmoteMapping
{
    public Emotes Emote;
    public Sprite Sprite;
}

public class EmoteMappings : ScriptableObject
{
    public List<EmoteMapping> m_mappings = new List<EmoteMapping>();

    public EmoteMapping GetMapping(Emotes emote) => m_mappings.Find(m => m.Emote == emote);
}
