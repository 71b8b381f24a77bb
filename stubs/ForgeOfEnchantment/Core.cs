// Stand-in for Forge of Enchantment's core rules: an item's slot, the trophies and enchants
// socketed in it, what may be socketed, the equipped gear, hunt-group trophy counting and the
// evaluation of the gear's enchant totals.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ForgeOfEnchantment.Core.Catalogs;

namespace ForgeOfEnchantment.Core
{
    /// <summary>
    /// Each item's sockets are created the first time they are asked for, one per ItemData in a
    /// weak table, and sized from ForgeCatalog.Current at that moment; an item first seen before
    /// the catalog is loaded keeps zero sockets. Insert runs CanInsert, then checks the effect's
    /// enabled flag, its slots and its prefab restriction for that slot, and records the trophy's
    /// prefab name along with the effect id and roll. GearSnapshot copies each piece's trophies but
    /// shares its live enchant list. Refresh has EffectEvaluator cap each enchant at Max and divide
    /// percent values by 100, so a roll of 12 with a cap of 10% adds 0.1 at the effect's index.
    /// </summary>
    public static class ItemTraits
    {
        public static ItemSlot? Slot(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow: return ItemSlot.Weapon;
                case ItemDrop.ItemData.ItemType.Shield: return ItemSlot.Shield;
                case ItemDrop.ItemData.ItemType.Helmet: return ItemSlot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return ItemSlot.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return ItemSlot.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return ItemSlot.Cape;
                case ItemDrop.ItemData.ItemType.Utility: return ItemSlot.Utility;
                case ItemDrop.ItemData.ItemType.Trinket: return ItemSlot.Trinket;
                case ItemDrop.ItemData.ItemType.Tool: return ItemSlot.Tool;
            }
            return null;
        }
    }

    // The sockets of one item: opened with the catalog's count for its slot, then filled.
    public class ItemSockets
    {
        static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemSockets> all = new ConditionalWeakTable<ItemDrop.ItemData, ItemSockets>();

        public int Sockets;
        public readonly List<string> Trophies = new List<string>();
        public readonly List<KeyValuePair<string, float>> Enchants = new List<KeyValuePair<string, float>>();

        public int Open { get { return Sockets - Trophies.Count; } }

        public static ItemSockets For(ItemDrop.ItemData item)
        {
            return all.GetValue(item, i => new ItemSockets
            {
                Sockets = ItemTraits.Slot(i) is ItemSlot s && ForgeCatalog.Current != null ? ForgeCatalog.Current.Sockets(s) : 0
            });
        }
    }

    public static class SocketRules
    {
        static readonly HashSet<string> BossTrophies = new HashSet<string>
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader"
        };

        public static bool IsBossTrophy(string prefab)
        {
            return BossTrophies.Contains(prefab);
        }

        public static string TrophyPrefabName(ItemDrop.ItemData trophy)
        {
            return trophy.m_dropPrefab ? trophy.m_dropPrefab.name : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanInsert(ItemDrop.ItemData item, ItemDrop.ItemData trophy, out string reasonKey)
        {
            reasonKey = null;
            if (trophy == null || trophy.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) reasonKey = "$foe_reason_not_trophy";
            else if (item == null || ItemTraits.Slot(item) == null) reasonKey = "$foe_reason_no_slot";
            else if (ItemSockets.For(item).Open <= 0) reasonKey = "$foe_reason_full";
            return reasonKey == null;
        }

        // Sets a trophy into the item and, when one is picked from the reels, its enchant with the rolled value.
        public static bool Insert(ItemDrop.ItemData item, ItemDrop.ItemData trophy, string effectId, float roll)
        {
            string reason;
            if (!CanInsert(item, trophy, out reason)) return false;
            EffectDefinition def = effectId == null ? null : ForgeCatalog.Current.FindEffect(effectId);
            ItemSlot slot = ItemTraits.Slot(item).Value;
            IReadOnlyList<string> only;
            if (effectId != null && (def == null || !def.Enabled || !def.Slots.Contains(slot)
                || (def.Restrictions.TryGetValue(slot, out only) && !((ICollection<string>)only).Contains(item.m_dropPrefab ? item.m_dropPrefab.name : "")))) return false;
            ItemSockets sockets = ItemSockets.For(item);
            sockets.Trophies.Add(TrophyPrefabName(trophy));
            if (def != null) sockets.Enchants.Add(new KeyValuePair<string, float>(def.Id, roll));
            return true;
        }
    }

    public enum GearPlace { Helmet, Chest, Legs, Cape, Utility, Trinket, MainHand, OffHand }

    public class GearPiece
    {
        public GearPlace Place;
        public List<string> Trophies;
        public int OpenSockets;
        public List<KeyValuePair<string, float>> Enchants;
    }

    // The socketed items a player has equipped, one piece each.
    public class GearSnapshot
    {
        public readonly List<GearPiece> Pieces = new List<GearPiece>();

        public static GearSnapshot Of(Player player)
        {
            GearSnapshot gear = new GearSnapshot();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                ItemSlot? slot = ItemTraits.Slot(item);
                if (slot == null) continue;
                ItemSockets s = ItemSockets.For(item);
                GearPlace place = slot == ItemSlot.Weapon || slot == ItemSlot.Tool ? GearPlace.MainHand
                    : slot == ItemSlot.Shield ? GearPlace.OffHand
                    : (GearPlace)System.Enum.Parse(typeof(GearPlace), slot.ToString());
                gear.Pieces.Add(new GearPiece { Place = place, Trophies = new List<string>(s.Trophies), OpenSockets = s.Open, Enchants = s.Enchants });
            }
            return gear;
        }
    }

    public static class SynergyRules
    {
        // The trophies that count toward hunt group stages: every worn piece's, and of the two hand
        // items only the one with more open sockets (the main hand on a tie).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> CountedTrophies(GearSnapshot gear)
        {
            GearPiece main = gear.Pieces.Find(p => p.Place == GearPlace.MainHand);
            GearPiece off = gear.Pieces.Find(p => p.Place == GearPlace.OffHand);
            GearPiece hand = main == null || (off != null && off.OpenSockets > main.OpenSockets) ? off : main;
            List<string> counted = new List<string>();
            foreach (GearPiece piece in gear.Pieces)
                if (piece.Place < GearPlace.MainHand || piece == hand) counted.AddRange(piece.Trophies);
            return counted;
        }
    }

    public class EffectState
    {
        public GearSnapshot Gear;
        public float[] Totals { get; }

        public EffectState(GearSnapshot gear, int effects)
        {
            Gear = gear;
            Totals = new float[effects];
        }
    }

    public static class EffectEvaluator
    {
        // Sums each enabled enchant of the gear at its index, held to the enchant's cap; percent
        // enchants as fractions.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Evaluate(ForgeCatalog catalog, EffectState state)
        {
            foreach (GearPiece piece in state.Gear.Pieces)
                foreach (KeyValuePair<string, float> e in piece.Enchants)
                {
                    EffectDefinition def = catalog.FindEffect(e.Key);
                    if (def == null || !def.Enabled || def.Index >= state.Totals.Length) continue;
                    float v = def.Max.HasValue ? System.Math.Min(e.Value, def.Max.Value) : e.Value;
                    state.Totals[def.Index] += def.Unit == EffectUnit.Percent ? v / 100f : v;
                }
        }
    }
}

namespace ForgeOfEnchantment.Effects
{
    using ForgeOfEnchantment.Core;

    public static class SocketEffectService
    {
        public static EffectState State;

        // Re-evaluates the player's equipped gear against the current catalog.
        public static void Refresh(Player player)
        {
            ForgeCatalog catalog = ForgeCatalog.Current;
            if (player == null || catalog == null) { State = null; return; }
            EffectState state = new EffectState(GearSnapshot.Of(player), catalog.EffectCount);
            EffectEvaluator.Evaluate(catalog, state);
            State = state;
        }
    }
}
