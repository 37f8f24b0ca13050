using System;

namespace REPOModSkillTree;

/// <summary>
/// The permanent stats that upgrade nodes raise.
/// </summary>
internal enum PermanentUpgradeStat
{
    Health,
    Stamina,
    Strength,
    Range,
    CrouchStaminaRecovery,
    Speed,
    ExtraJump,
    MapPlayerCount,
    CarryRate
}

/// <summary>
/// Immutable description of one upgrade node: its cost, the floor it unlocks on, the stat it
/// raises, its level cap and its prerequisites.
/// </summary>
internal sealed class UpgradeNodeDefinition
{
    internal string Id { get; }
    internal string DisplayName { get; }
    internal string IconLabel { get; }
    internal string EffectDescription { get; }
    internal int Tier { get; }
    /// <summary>
    /// The price in K, the unit of the credit balance it is taken from.
    /// </summary>
    internal long CostK { get; }
    internal int RequiredFloor { get; }
    internal PermanentUpgradeStat Stat { get; }
    internal int MaximumLevel { get; }
    internal string[] PrerequisiteNodeIds { get; }
    internal int RequiredPreviousTierPurchases { get; }

    internal UpgradeNodeDefinition(
        string id,
        string displayName,
        string iconLabel,
        string effectDescription,
        int tier,
        long costK,
        int requiredFloor,
        PermanentUpgradeStat stat,
        int maximumLevel,
        string[] prerequisiteNodeIds = null,
        int requiredPreviousTierPurchases = 0)
    {
        Id = id;
        DisplayName = displayName;
        IconLabel = iconLabel;
        EffectDescription = effectDescription;
        Tier = tier;
        CostK = costK;
        RequiredFloor = requiredFloor;
        Stat = stat;
        MaximumLevel = maximumLevel;
        // A null prerequisite list becomes an empty array, so callers can iterate it without a
        // null check.
        PrerequisiteNodeIds = prerequisiteNodeIds ?? Array.Empty<string>();
        RequiredPreviousTierPurchases = requiredPreviousTierPurchases;
    }
}
