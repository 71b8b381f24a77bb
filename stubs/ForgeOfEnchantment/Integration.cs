// Stand-in for Forge of Enchantment's integration layer: the catalog loader that builds the
// catalog from the mod's enchant table, and the game-facing forge rules (reels per trophy).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ForgeOfEnchantment.Core.Catalogs;
using UnityEngine;

namespace ForgeOfEnchantment.Integration
{
    /// <summary>
    /// Load gives every slot up to Legs three sockets and every other slot one. It then turns each
    /// table line with at least seven space-separated fields into an enabled effect, whose index is
    /// its row order. Slot letters map through SlotCodes to CodeSlots, and an optional eighth field
    /// limits one slot to the listed prefabs. Load then sets ForgeCatalog.Current. Reels clamps the
    /// BaseReels setting to 1 through 3, so a setting of 5 gives 3.
    /// </summary>
    public static class CatalogLoader
    {
        // id, hunt group, category, max ('-' for none), unit (% or f), min rarity, slots, restriction
        // (slot:prefab|prefab). Slots: W weapon, S shield, H helmet, C chest, L legs, K cape,
        // U utility, T trinket, O tool.
        const string Table = @"
dmg_all Warriors Offense 10 % 2 W
dmg_amp_slash Warriors Offense 15 % 1 W
dmg_amp_blunt Warriors Offense 15 % 1 W
dmg_amp_pierce Warriors Offense 15 % 1 W
dmg_amp_fire Mystics Offense 15 % 1 W
dmg_amp_frost Mystics Offense 15 % 1 W
dmg_amp_lightning Mystics Offense 15 % 1 W
dmg_amp_poison Blight Offense 15 % 1 W
dmg_amp_spirit Blight Offense 15 % 1 W
dmg_add_slash Warriors Offense 10 f 1 W
dmg_add_blunt Warriors Offense 10 f 1 W
dmg_add_pierce Warriors Offense 10 f 1 W
dmg_add_fire Mystics Offense 10 f 1 W
dmg_add_frost Mystics Offense 10 f 1 W
dmg_add_lightning Mystics Offense 10 f 1 W
dmg_add_poison Blight Offense 10 f 1 W
dmg_add_spirit Blight Offense 10 f 1 W
attack_speed Warriors Offense 10 % 2 W
projectile_speed Wildlife Offense 20 % 1 W
block_pct Warriors Defense 15 % 1 S
block_flat Warriors Defense 10 f 1 S
stagger Brutes Offense 20 % 1 W
armor_pct Brutes Defense 10 % 1 HCL
armor_flat Brutes Defense 5 f 1 HCL
health Brutes Defense 10 f 1 HCL
health_regen Brutes Defense 15 % 1 HCLT
fall_damage Wildlife Defense 30 % 1 L
stealth Wildlife Movement 20 % 1 LK
carry Brutes Utility 50 f 1 UK
skill_level_active Mystics Utility 5 f 2 W
skill_level_passive Mystics Utility 5 f 2 T
repair_time Brutes Utility 30 % 1 O
durability Brutes Utility 30 % 1 WSHCL
level_xp Mystics Utility 10 % 2 T
block_stamina Warriors Stamina 15 % 1 S
eitr_cost Mystics Magic 15 % 1 W
blood_cost Blight Magic 15 % 1 W
eitr_regen Mystics Magic 12 % 1 HCT
adrenaline Warriors Stamina 12 % 1 SCT
stamina_regen Wildlife Stamina 12 % 1 CLK
scout Wildlife Utility 25 % 1 HK
swim_speed Wildlife Movement 16 % 1 L
skill_xp Mystics Utility 15 % 1 HT
chop Brutes Gathering 20 % 1 O
mine Brutes Gathering 20 % 1 O
gourmet Wildlife Utility 12 % 1 CT
rested Wildlife Utility 20 % 1 CK
wind_speed Wildlife Movement 14 % 1 K
move_speed Wildlife Movement 10 % 1 LK
eitr Mystics Magic 30 f 1 HCT
luck Wildlife Utility 10 % 1 WSHCLKUT
climbing Wildlife Movement - f 2 W W:SpearChitin|Harpoon
";
        const string SlotCodes = "WSHCLKUTO";
        static readonly ItemSlot[] CodeSlots = { ItemSlot.Weapon, ItemSlot.Shield, ItemSlot.Helmet, ItemSlot.Chest, ItemSlot.Legs, ItemSlot.Cape, ItemSlot.Utility, ItemSlot.Trinket, ItemSlot.Tool };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ForgeCatalog Load()
        {
            ForgeCatalog catalog = new ForgeCatalog();
            foreach (ItemSlot slot in Enum.GetValues(typeof(ItemSlot)))
                catalog.AddSlot(new SlotDefinition { Slot = slot, Sockets = slot <= ItemSlot.Legs ? 3 : 1 });
            foreach (string line in Table.Split('\n'))
            {
                string[] f = line.Trim().Split(' ');
                if (f.Length < 7) continue;
                var def = new EffectDefinition
                {
                    Id = f[0], Index = catalog.EffectCount, Name = f[0], NameKey = f[0],
                    Home = (HuntGroup)Enum.Parse(typeof(HuntGroup), f[1]),
                    Category = (EffectCategory)Enum.Parse(typeof(EffectCategory), f[2]),
                    Max = f[3] == "-" ? (float?)null : float.Parse(f[3], CultureInfo.InvariantCulture),
                    Unit = f[4] == "f" ? EffectUnit.Flat : EffectUnit.Percent,
                    MinRarity = int.Parse(f[5]),
                    Slots = new List<ItemSlot>(),
                    Restrictions = new Dictionary<ItemSlot, IReadOnlyList<string>>(),
                    Enabled = true
                };
                foreach (char c in f[6]) def.Slots.Add(CodeSlots[SlotCodes.IndexOf(c)]);
                if (f.Length > 7)
                    def.Restrictions[CodeSlots[SlotCodes.IndexOf(f[7][0])]] = f[7].Substring(2).Split('|');
                catalog.AddEffect(def);
            }
            ForgeCatalog.Current = catalog;
            return catalog;
        }
    }

    public static class GameForgeRules
    {
        public static int Reels
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Mathf.Clamp(ForgeOfEnchantmentPlugin.BaseReels.Value, 1, 3); }
        }
    }
}
