// Stand-in for the game's Skills: a player's skill levels (0..100) that grow with use.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public const float MaxLevel = 100f;

    // Level points gained per unit of use; each level needs a little more than the one before.
    public float m_learnRate = 1f;

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> m_progress = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill)
    {
        return m_levels.TryGetValue(skill, out float level) ? level : 0f;
    }

    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / MaxLevel;

    public void SetSkillLevel(SkillType skill, float level)
    {
        m_levels[skill] = Mathf.Clamp(level, 0f, MaxLevel);
        m_progress[skill] = 0f;
    }

    public void RaiseSkill(SkillType skill, float value = 1f)
    {
        if (skill == SkillType.None) return;
        float level = GetSkillLevel(skill);
        if (level >= MaxLevel) return;
        m_progress.TryGetValue(skill, out float progress);
        progress += value * m_learnRate;
        // Linear cost, 1 + level/2 (level 10 needs 6); the game's cost grows as a power of level.
        float next = 1f + level * 0.5f;
        if (progress >= next)
        {
            progress -= next;
            level += 1f;
        }
        m_levels[skill] = level;
        m_progress[skill] = progress;
    }

    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows,
        /// <summary>
        /// Jump is 15 here; the game numbers Jump onward from 100.
        /// </summary>
        Jump,
        Sneak,
        Run,
        Swim,
        Fishing
    }
}
