/*
 * Defines the skill tree's purchasable nodes and the rules deciding whether one can be bought.
 * UpgradeNodeCatalog holds each node as a static field with its tier, cost, floor requirement,
 * stat and level cap, gated either on named prerequisite nodes or on a count of purchases in the
 * tier below, and collects them in Nodes, whose order GetStatOrdinal relies on. UpgradeNodeService
 * reads progress from CreditDataStore to classify a node, explain why it is locked and hand
 * purchases on.
 */
using System.Collections.Generic;

namespace REPOModSkillTree {
    /// <summary>
    /// Result of GetAvailability; the first check that fails in its fixed order picks the single
    /// value returned.
    /// </summary>
    internal enum NodeAvailability {
        Available,
        Owned,
        Locked,
        InsufficientCredits,
        MaximumReached,
        SinglePlayerOnly
    }

    /// <summary>
    /// Result handed back by Purchase from CreditDataStore.TryPurchaseNode; it repeats the
    /// availability reasons and adds AlreadyOwned and SaveFailed.
    /// </summary>
    internal enum NodePurchaseResult {
        Purchased,
        AlreadyOwned,
        Locked,
        InsufficientCredits,
        MaximumReached,
        SinglePlayerOnly,
        SaveFailed
    }

    /// <summary>
    /// Static readonly fields initialize in text order, so a node naming another field, as HpUpII
    /// does with HpUp.Id, must be declared after it or it reads null and throws while the class
    /// initializes; constants such as HpUpNodeId and CarryRateUpIId are compile-time values and may
    /// sit anywhere.
    /// </summary>
    internal static class UpgradeNodeCatalog {
        /// <summary>
        /// The two tier 1 nodes have no prerequisite and are gated only by floor, using the shared
        /// constants further down.
        /// </summary>
        internal static readonly UpgradeNodeDefinition HpUp = new(
            HpUpNodeId, "HP UP", "HP", "MAX HP  +20", 1, HpUpCostK,
            requiredFloor: HpUpRequiredFloor, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel
        );
        internal static readonly UpgradeNodeDefinition StaminaUp = new(
            StaminaUpNodeId, "STAMINA UP", "STA", "MAX STAMINA  +10", 1, StaminaUpCostK,
            requiredFloor: StaminaUpRequiredFloor, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel
        );
        /// <summary>
        /// Health and stamina form single chains in which each node requires the previous one by
        /// id, so HP UP III cannot be bought before HP UP II.
        /// </summary>
        internal static readonly UpgradeNodeDefinition HpUpII = new(
            "tier2_hp_up_ii", "HP UP II", "H2", "MAX HP  +20", 2, 500L,
            requiredFloor: 5, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel, prerequisiteNodeIds: [HpUp.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpII = new(
            "tier2_stamina_up_ii", "STAMINA UP II", "S2", "MAX STAMINA  +10", 2, 400L,
            requiredFloor: 5, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUp.Id]
        );
        internal static readonly UpgradeNodeDefinition HpUpIII = new(
            "tier2_hp_up_iii", "HP UP III", "H3", "MAX HP  +20", 2, 600L,
            requiredFloor: 5, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel, prerequisiteNodeIds: [HpUpII.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpIII = new(
            "tier2_stamina_up_iii", "STAMINA UP III", "S3", "MAX STAMINA  +10", 2, 500L,
            requiredFloor: 5, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUpII.Id]
        );
        /// <summary>
        /// Side branches open on a purchase count rather than a named node: owning any one tier 1
        /// node unlocks this one.
        /// </summary>
        internal static readonly UpgradeNodeDefinition StrengthUpI = new(
            "tier2_strength_up_i", "STRENGTH UP I", "STR", "PERMANENT STRENGTH UPGRADE", 2, 1000L,
            requiredFloor: 5, stat: PermanentUpgradeStat.Strength, maximumLevel: MaximumStrengthLevel, requiredPreviousTierPurchases: 1
        );
        internal static readonly UpgradeNodeDefinition RangeUpI = new(
            "tier2_range_up_i", "RANGE UP I", "RNG", "PERMANENT RANGE UPGRADE", 2, 800L,
            requiredFloor: 5, stat: PermanentUpgradeStat.Range, maximumLevel: MaximumRangeLevel, requiredPreviousTierPurchases: 1
        );
        /// <summary>
        /// Requires two tier 1 purchases; since HP UP and STAMINA UP are the only tier 1 nodes,
        /// both must be owned.
        /// </summary>
        internal static readonly UpgradeNodeDefinition CrouchStaminaRecovery = new(
            "tier2_crouch_stamina_recovery", "CROUCH STAMINA RECOVERY", "REC", "CROUCH STAMINA RECOVERY  +15%", 2, 1500L,
            requiredFloor: 5, stat: PermanentUpgradeStat.CrouchStaminaRecovery, maximumLevel: MaximumCrouchStaminaRecoveryLevel, requiredPreviousTierPurchases: 2
        );
        internal static readonly UpgradeNodeDefinition HpUpIV = new(
            "tier3_hp_up_iv", "HP UP IV", "H4", "MAX HP  +20", 3, 1000L,
            requiredFloor: 10, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel, prerequisiteNodeIds: [HpUpIII.Id]
        );
        internal static readonly UpgradeNodeDefinition HpUpV = new(
            "tier3_hp_up_v", "HP UP V", "H5", "MAX HP  +20", 3, 1200L,
            requiredFloor: 10, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel, prerequisiteNodeIds: [HpUpIV.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpIV = new(
            "tier3_stamina_up_iv", "STAMINA UP IV", "S4", "MAX STAMINA  +10", 3, 800L,
            requiredFloor: 10, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUpIII.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpV = new(
            "tier3_stamina_up_v", "STAMINA UP V", "S5", "MAX STAMINA  +10", 3, 1000L,
            requiredFloor: 10, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUpIV.Id]
        );
        internal static readonly UpgradeNodeDefinition StrengthUpII = new(
            "tier3_strength_up_ii", "STRENGTH UP II", "STR", "PERMANENT STRENGTH UPGRADE", 3, 2000L,
            requiredFloor: 10, stat: PermanentUpgradeStat.Strength, maximumLevel: MaximumStrengthLevel, prerequisiteNodeIds: [StrengthUpI.Id]
        );
        internal static readonly UpgradeNodeDefinition SpeedUpI = new(
            "tier3_speed_up_i", "SPEED UP I", "SPD", "PERMANENT SPEED UPGRADE", 3, 1500L,
            requiredFloor: 10, stat: PermanentUpgradeStat.Speed, maximumLevel: MaximumSpeedLevel, requiredPreviousTierPurchases: 1
        );
        /// <summary>
        /// Opens after any two of the seven tier 2 nodes are owned; its id is also a named constant
        /// that CarryRateUpII refers to.
        /// </summary>
        internal static readonly UpgradeNodeDefinition CarryRateUpI = new(
            CarryRateUpIId, "CARRY RATE UP I", "CR1", "CARRY RATE  +20%", 3, 2000L,
            requiredFloor: 10, stat: PermanentUpgradeStat.CarryRate, maximumLevel: MaximumCarryRateLevel, requiredPreviousTierPurchases: 2
        );
        internal const string CarryRateUpIId = "tier3_carry_rate_up_i";
        internal static readonly UpgradeNodeDefinition CarryRateUpII = new(
            "tier3_carry_rate_up_ii", "CARRY RATE UP II", "CR2", "CARRY RATE  +20%", 3, 2200L,
            requiredFloor: 10, stat: PermanentUpgradeStat.CarryRate, maximumLevel: MaximumCarryRateLevel, prerequisiteNodeIds: [CarryRateUpIId]
        );
        internal static readonly UpgradeNodeDefinition HpUpVI = new(
            "tier4_hp_up_vi", "HP UP VI", "H6", "MAX HP  +20", 4, 2500L,
            requiredFloor: 20, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel, prerequisiteNodeIds: [HpUpV.Id]
        );
        internal static readonly UpgradeNodeDefinition HpUpVII = new(
            "tier4_hp_up_vii", "HP UP VII", "H7", "MAX HP  +20", 4, 3000L,
            requiredFloor: 20, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel, prerequisiteNodeIds: [HpUpVI.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpVI = new(
            "tier4_stamina_up_vi", "STAMINA UP VI", "S6", "MAX STAMINA  +10", 4, 2000L,
            requiredFloor: 20, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUpV.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpVII = new(
            "tier4_stamina_up_vii", "STAMINA UP VII", "S7", "MAX STAMINA  +10", 4, 2500L,
            requiredFloor: 20, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUpVI.Id]
        );
        internal static readonly UpgradeNodeDefinition StrengthUpIII = new(
            "tier4_strength_up_iii", "STRENGTH UP III", "STR", "PERMANENT STRENGTH UPGRADE", 4, 5000L,
            requiredFloor: 20, stat: PermanentUpgradeStat.Strength, maximumLevel: MaximumStrengthLevel, prerequisiteNodeIds: [StrengthUpII.Id]
        );
        internal static readonly UpgradeNodeDefinition RangeUpII = new(
            "tier4_range_up_ii", "RANGE UP II", "RNG", "PERMANENT RANGE UPGRADE", 4, 4000L,
            requiredFloor: 20, stat: PermanentUpgradeStat.Range, maximumLevel: MaximumRangeLevel, prerequisiteNodeIds: [RangeUpI.Id]
        );
        /// <summary>
        /// Needs two purchases among tier 3 nodes, counted across every branch of that tier.
        /// </summary>
        internal static readonly UpgradeNodeDefinition MapPlayerCountUp = new(
            "tier4_map_player_count_up", "MAP PLAYER COUNT UP", "MAP", "PERMANENT MAP PLAYER COUNT UPGRADE", 4, 2500L,
            requiredFloor: 20, stat: PermanentUpgradeStat.MapPlayerCount, maximumLevel: MaximumMapPlayerCountLevel, requiredPreviousTierPurchases: 2
        );
        internal static readonly UpgradeNodeDefinition CarryRateUpIII = new(
            "tier4_carry_rate_up_iii", "CARRY RATE UP III", "CR3", "CARRY RATE  +20%", 4, 5000L,
            requiredFloor: 20, stat: PermanentUpgradeStat.CarryRate, maximumLevel: MaximumCarryRateLevel, prerequisiteNodeIds: [CarryRateUpII.Id]
        );
        internal static readonly UpgradeNodeDefinition HpUpVIII = new(
            "tier5_hp_up_viii", "HP UP VIII", "H8", "MAX HP  +20", 5, 7500L,
            requiredFloor: 50, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel, prerequisiteNodeIds: [HpUpVII.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpVIII = new(
            "tier5_stamina_up_viii", "STAMINA UP VIII", "S8", "MAX STAMINA  +10", 5, 6000L,
            requiredFloor: 50, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUpVII.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpIX = new(
            "tier5_stamina_up_ix", "STAMINA UP IX", "S9", "MAX STAMINA  +10", 5, 7500L,
            requiredFloor: 50, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUpVIII.Id]
        );
        internal static readonly UpgradeNodeDefinition StrengthUpIV = new(
            "tier5_strength_up_iv", "STRENGTH UP IV", "STR", "PERMANENT STRENGTH UPGRADE", 5, 15000L,
            requiredFloor: 50, stat: PermanentUpgradeStat.Strength, maximumLevel: MaximumStrengthLevel, prerequisiteNodeIds: [StrengthUpIII.Id]
        );
        internal static readonly UpgradeNodeDefinition SpeedUpII = new(
            "tier5_speed_up_ii", "SPEED UP II", "SPD", "PERMANENT SPEED UPGRADE", 5, 11250L,
            requiredFloor: 50, stat: PermanentUpgradeStat.Speed, maximumLevel: MaximumSpeedLevel, prerequisiteNodeIds: [SpeedUpI.Id]
        );
        /// <summary>
        /// Opens from any two tier 4 purchases, the same way MapPlayerCountUp opens from tier 3.
        /// </summary>
        internal static readonly UpgradeNodeDefinition ExtraJumpUp = new(
            "tier5_extra_jump_up", "EXTRA JUMP UP", "JUMP", "PERMANENT EXTRA JUMP UPGRADE", 5, 22500L,
            requiredFloor: 50, stat: PermanentUpgradeStat.ExtraJump, maximumLevel: MaximumExtraJumpLevel, requiredPreviousTierPurchases: 2
        );
        internal static readonly UpgradeNodeDefinition CarryRateUpIV = new(
            "tier5_carry_rate_up_iv", "CARRY RATE UP IV", "CR4", "CARRY RATE  +20%", 5, 15000L,
            requiredFloor: 50, stat: PermanentUpgradeStat.CarryRate, maximumLevel: MaximumCarryRateLevel, prerequisiteNodeIds: [CarryRateUpIII.Id]
        );
        /// <summary>
        /// Tier 6 needs floor 100 and only continues the health, stamina and carry rate chains.
        /// </summary>
        internal static readonly UpgradeNodeDefinition HpUpIX = new(
            "tier6_hp_up_ix", "HP UP IX", "H9", "MAX HP  +20", 6, 50000L,
            requiredFloor: 100, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel, prerequisiteNodeIds: [HpUpVIII.Id]
        );
        internal static readonly UpgradeNodeDefinition HpUpX = new(
            "tier6_hp_up_x", "HP UP X", "H10", "MAX HP  +20", 6, 60000L,
            requiredFloor: 100, stat: PermanentUpgradeStat.Health, maximumLevel: MaximumHealthLevel, prerequisiteNodeIds: [HpUpIX.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpX = new(
            "tier6_stamina_up_x", "STAMINA UP X", "S10", "MAX STAMINA  +10", 6, 40000L,
            requiredFloor: 100, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUpIX.Id]
        );
        internal static readonly UpgradeNodeDefinition StaminaUpXI = new(
            "tier6_stamina_up_xi", "STAMINA UP XI", "S11", "MAX STAMINA  +10", 6, 50000L,
            requiredFloor: 100, stat: PermanentUpgradeStat.Stamina, maximumLevel: MaximumStaminaLevel, prerequisiteNodeIds: [StaminaUpX.Id]
        );
        internal static readonly UpgradeNodeDefinition CarryRateUpV = new(
            "tier6_carry_rate_up_v", "CARRY RATE UP V", "CR5", "CARRY RATE  +20%", 6, 100000L,
            requiredFloor: 100, stat: PermanentUpgradeStat.CarryRate, maximumLevel: MaximumCarryRateLevel, prerequisiteNodeIds: [CarryRateUpIV.Id]
        );

        /// <summary>
        /// Order matters: GetStatOrdinal counts same-stat entries up to the node, so each stat's
        /// nodes must appear in chain order, and GetNodesForTier returns them in this order. It is
        /// declared after every node field so no entry is null.
        /// </summary>
        private static readonly UpgradeNodeDefinition[] Nodes = [
            HpUp, StaminaUp,
            HpUpII, StaminaUpII,
            HpUpIII, StaminaUpIII,
            StrengthUpI, RangeUpI, CrouchStaminaRecovery,
            HpUpIV, HpUpV,
            StaminaUpIV, StaminaUpV,
            StrengthUpII, SpeedUpI, CarryRateUpI, CarryRateUpII,
            HpUpVI, HpUpVII,
            StaminaUpVI, StaminaUpVII,
            StrengthUpIII, RangeUpII, MapPlayerCountUp,
            CarryRateUpIII,
            HpUpVIII,
            StaminaUpVIII, StaminaUpIX,
            StrengthUpIV, SpeedUpII, ExtraJumpUp,
            CarryRateUpIV,
            HpUpIX, HpUpX,
            StaminaUpX, StaminaUpXI,
            CarryRateUpV
        ];
        internal const string HpUpNodeId = "tier1_hp_up";
        internal const string StaminaUpNodeId = "tier1_stamina_up";
        internal const long HpUpCostK = 200L;
        internal const long StaminaUpCostK = 160L;
        internal const int HpUpRequiredFloor = 2;
        internal const int StaminaUpRequiredFloor = 2;
        /// <summary>
        /// Match the +20 HP and +10 stamina shown in the node descriptions.
        /// </summary>
        internal const int HpUpHealthIncrease = 20;
        /// <summary>
        /// Each cap equals the number of catalog nodes for its stat (10 health, 11 stamina, 4
        /// strength, 2 range, 1 crouch recovery, 2 speed, 1 extra jump, 1 map player count, 5 carry
        /// rate), so MaximumReached applies once the stat's level reaches that count.
        /// </summary>
        internal const int MaximumHealthLevel = 10;
        internal const int StaminaUpStaminaIncrease = 10;
        internal const int MaximumStaminaLevel = 11;
        internal const int MaximumStrengthLevel = 4;
        internal const int MaximumRangeLevel = 2;
        internal const int MaximumCrouchStaminaRecoveryLevel = 1;
        internal const int MaximumSpeedLevel = 2;
        internal const int MaximumExtraJumpLevel = 1;
        internal const int MaximumMapPlayerCountLevel = 1;
        internal const int MaximumCarryRateLevel = 5;
        /// <summary>
        /// Read-only view of Nodes in the same order.
        /// </summary>
        internal static IReadOnlyList<UpgradeNodeDefinition> All => Nodes;

        /// <summary>
        /// Linear filter in catalog order; a tier with no nodes gives an empty array, not null.
        /// </summary>
        internal static UpgradeNodeDefinition[] GetNodesForTier(int tier) =>
            System.Array.FindAll(Nodes, node => node.Tier == tier);

        /// <summary>
        /// Returns the 1-based position of the node among nodes of the same stat, e.g. for HpUpIII
        /// it counts HpUp 1, HpUpII 2, HpUpIII 3 and returns 3; a node whose id is not in Nodes
        /// gets 0.
        /// </summary>
        internal static int GetStatOrdinal(UpgradeNodeDefinition node) {
            var ordinal = 0;
            foreach (var candidate in Nodes) {
                if (candidate.Stat == node.Stat)
                    ordinal++;

                if (candidate.Id == node.Id)
                    return ordinal;
            }

            return 0;
        }
    }

    internal static class UpgradeNodeService {
        /// <summary>
        /// The first matching check wins, in this order: multiplayer, ownership, the stat's level
        /// cap, floor, named prerequisites, previous-tier purchase count, and credits last. An
        /// owned node therefore reads Owned even at the cap, and a locked node never reports
        /// InsufficientCredits.
        /// </summary>
        internal static NodeAvailability GetAvailability(UpgradeNodeDefinition node) {
            if (SemiFunc.IsMultiplayer())
                return NodeAvailability.SinglePlayerOnly;

            if (CreditDataStore.IsNodePurchased(node.Id))
                return NodeAvailability.Owned;

            // The cap uses the stat's level from CreditDataStore, so an unowned node whose stat is
            // already at MaximumLevel shows MaximumReached ahead of any lock.
            if (CreditDataStore.GetLevel(node.Stat) >= node.MaximumLevel)
                return NodeAvailability.MaximumReached;

            if (CreditDataStore.HighestFloorReached < node.RequiredFloor)
                return NodeAvailability.Locked;

            foreach (var prerequisiteNodeId in node.PrerequisiteNodeIds) {
                if (!CreditDataStore.IsNodePurchased(prerequisiteNodeId))
                    return NodeAvailability.Locked;
            }

            // Counts owned nodes exactly one tier lower across the whole catalog. Example:
            // CrouchStaminaRecovery (tier 2, needs 2) with only HP UP owned counts 1 and stays
            // Locked.
            if (node.RequiredPreviousTierPurchases > 0) {
                var purchasedPreviousTier = 0;
                foreach (var candidate in UpgradeNodeCatalog.All) {
                    if (candidate.Tier == node.Tier - 1 && CreditDataStore.IsNodePurchased(candidate.Id))
                        purchasedPreviousTier++;
                }

                if (purchasedPreviousTier < node.RequiredPreviousTierPurchases)
                    return NodeAvailability.Locked;
            }

            // Credits are compared directly with CostK, so credits equal to the cost are enough.
            return CreditDataStore.TotalCredits < node.CostK
                ? NodeAvailability.InsufficientCredits
                : NodeAvailability.Available;
        }

        /// <summary>
        /// Returns the first lock reason, checked in the same order as GetAvailability, as display
        /// text. It does not recount previous-tier purchases, so that message appears for any node
        /// with the requirement once floor and prerequisites pass; it is meant for nodes already
        /// reported Locked.
        /// </summary>
        internal static string GetLockDescription(UpgradeNodeDefinition node) {
            if (CreditDataStore.HighestFloorReached < node.RequiredFloor)
                return "UNLOCK AT FLOOR " + node.RequiredFloor + "\nHIGHEST FLOOR: " + CreditDataStore.HighestFloorReached;

            foreach (var prerequisiteNodeId in node.PrerequisiteNodeIds) {
                if (!CreditDataStore.IsNodePurchased(prerequisiteNodeId)) {
                    var prerequisite = FindNode(prerequisiteNodeId);
                    // Falls back to the raw id when the prerequisite is not in the catalog.
                    return "REQUIRES " + (prerequisite != null ? prerequisite.DisplayName : prerequisiteNodeId);
                }
            }

            if (node.RequiredPreviousTierPurchases > 0) {
                return "PURCHASE " + node.RequiredPreviousTierPurchases + " TIER " + (node.Tier - 1) + " NODE(S)";
            }

            return "LOCKED";
        }

        /// <summary>
        /// Linear search by id; returns null when no node matches.
        /// </summary>
        private static UpgradeNodeDefinition FindNode(string nodeId) {
            foreach (var node in UpgradeNodeCatalog.All) {
                if (node.Id == nodeId)
                    return node;
            }

            return null;
        }

        /// <summary>
        /// Passes the node straight to CreditDataStore.TryPurchaseNode and adds no availability
        /// check of its own.
        /// </summary>
        internal static NodePurchaseResult Purchase(UpgradeNodeDefinition node) =>
            CreditDataStore.TryPurchaseNode(node);
    }
}
