// Stand-in for Forge of Enchantment's catalog: the enchants (effects) it knows, the item slots
// with their socket counts, and the enums they are described by.
using System;
using System.Collections.Generic;

namespace ForgeOfEnchantment.Core.Catalogs
{
    /// <summary>
    /// ForgeCatalog keeps effects in the order they are added and one socket definition per slot,
    /// where a later AddSlot replaces an earlier one. FindEffect matches ids ignoring case and
    /// gives null when none matches. Sockets gives zero for a slot that was never registered.
    /// </summary>
    public enum ItemSlot { Weapon, Shield, Helmet, Chest, Legs, Cape, Utility, Trinket, Tool }
    public enum HuntGroup { Wildlife, Warriors, Mystics, Brutes, Blight }
    public enum EffectCategory { Offense, Defense, Stamina, Magic, Movement, Gathering, Utility }
    public enum EffectUnit { Percent, Flat }

    public class EffectDefinition
    {
        public string Id { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public string NameKey { get; set; }
        public List<ItemSlot> Slots { get; set; }
        public Dictionary<ItemSlot, IReadOnlyList<string>> Restrictions { get; set; }
        public float? Max { get; set; }
        public int MinRarity { get; set; }
        public HuntGroup? Home { get; set; }
        public string ExclusiveGroup { get; set; }
        public bool Enabled { get; set; }
        public EffectCategory Category { get; set; }
        public bool Lowers { get; set; }
        public EffectUnit Unit { get; set; }
    }

    public class SlotDefinition
    {
        public ItemSlot Slot { get; set; }
        public int Sockets { get; set; }
    }

    public class ForgeCatalog
    {
        public static ForgeCatalog Current { get; internal set; }

        readonly List<EffectDefinition> _effects = new List<EffectDefinition>();
        readonly Dictionary<ItemSlot, SlotDefinition> _slots = new Dictionary<ItemSlot, SlotDefinition>();

        public int EffectCount { get { return _effects.Count; } }

        public void AddEffect(EffectDefinition effect)
        {
            _effects.Add(effect);
        }

        public void AddSlot(SlotDefinition slot)
        {
            _slots[slot.Slot] = slot;
        }

        public EffectDefinition FindEffect(string id)
        {
            return _effects.Find(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public int Sockets(ItemSlot slot)
        {
            SlotDefinition def;
            return _slots.TryGetValue(slot, out def) ? def.Sockets : 0;
        }
    }
}
