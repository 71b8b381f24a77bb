// The game's gear that the world also holds: a stone axe and a wooden shield, with their workbench
// recipes in ObjectDB.
using UnityEngine;

namespace Example
{
    public static class WorldGear
    {
        /// <summary>
        /// Must follow World.Build, which puts piece_workbench into ZNetScene, because both recipes
        /// require that bench. In each tuple, wood and stone are the recipe amounts: AxeStone takes
        /// 5 Wood and 4 Stone, and ShieldWood takes 10 Wood and 2 Stone.
        /// </summary>
        public static void AddGear()
        {
            ObjectDB db = ObjectDB.instance;
            // This is the CraftingStation on the workbench prefab itself, not on a placed
            // instance.
            CraftingStation bench = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            foreach (var (name, type, wood, stone) in new[] { ("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 5, 4), ("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 10, 2) })
            {
                GameObject item = World.Item(name, "$item_" + name.ToLowerInvariant(), type, 1);
                db.m_items.Add(item);
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + name;
                recipe.m_item = item.GetComponent<ItemDrop>();
                recipe.m_craftingStation = bench;
                recipe.m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = db.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = wood },
                    new Piece.Requirement { m_resItem = db.GetItemPrefab("Stone").GetComponent<ItemDrop>(), m_amount = stone },
                };
                db.m_recipes.Add(recipe);
            }
        }
    }
}
