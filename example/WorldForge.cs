// The game's trophies, bronze and iron tools with their recipes, and status effects (the staff
// shield and the elemental ailments), added to the hosted world for the forge's enchants.
using UnityEngine;

namespace Example
{
    public static class WorldForge
    {
        /// <summary>
        /// Runs after World.Build, which supplies Wood and Bronze. Iron is added before the tools
        /// because Tool looks up its metal with GetItemPrefab.
        /// </summary>
        public static void Build()
        {
            ObjectDB db = ObjectDB.instance;
            foreach (string trophy in new[] { "TrophyDeer", "TrophyGreydwarf", "TrophyEikthyr", "TrophyBonemass" })
                db.m_items.Add(World.Item(trophy, "$item_" + trophy.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Trophy, 20));
            db.m_items.Add(World.Item("Iron", "$item_iron", ItemDrop.ItemData.ItemType.Material, 30));
            Tool(db, "AxeBronze", Skills.SkillType.WoodCutting, 2, 40f, "Bronze");
            Tool(db, "PickaxeBronze", Skills.SkillType.Pickaxes, 2, 33f, "Bronze");
            Tool(db, "PickaxeIron", Skills.SkillType.Pickaxes, 3, 40f, "Iron");

            // The status effects are only named and timed: the shield lasts 60 seconds and each
            // ailment 5, all appended to m_StatusEffects.
            SE_Shield shield = ScriptableObject.CreateInstance<SE_Shield>();
            shield.name = "Staff_shield";
            shield.m_ttl = 60f;
            db.m_StatusEffects.Add(shield);
            foreach (string ailment in new[] { "Burning", "Poison", "Frost", "Lightning" })
            {
                StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
                se.name = ailment;
                se.m_ttl = 5f;
                db.m_StatusEffects.Add(se);
            }
        }

        /// <summary>
        /// Makes a one-handed tool with a stack of 1. The damage goes to m_pickaxe for the Pickaxes
        /// skill and to m_chop otherwise, so AxeBronze gets 40 chop and PickaxeIron 40 pickaxe. Its
        /// recipe asks for 4 Wood and 10 of the metal and sets no crafting station.
        /// </summary>
        static void Tool(ObjectDB db, string name, Skills.SkillType skill, int tier, float damage, string metal)
        {
            GameObject go = World.Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_skillType = skill;
            s.m_toolTier = tier;
            if (skill == Skills.SkillType.Pickaxes) s.m_damages.m_pickaxe = damage; else s.m_damages.m_chop = damage;
            db.m_items.Add(go);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = go.GetComponent<ItemDrop>();
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = db.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 4 },
                new Piece.Requirement { m_resItem = db.GetItemPrefab(metal).GetComponent<ItemDrop>(), m_amount = 10 }
            };
            db.m_recipes.Add(recipe);
        }
    }
}
