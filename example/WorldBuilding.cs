// The game's part for building and crafting: models on the building materials, the crops and
// their seeds, and the main camera.
using UnityEngine;

namespace Example
{
    public static class WorldBuilding
    {
        /// <summary>
        /// Must run after World.Build has activated ObjectDB: the models hang under the existing
        /// Wood, FineWood and Stone prefabs, and the crops go only into ObjectDB.instance.m_items,
        /// not into ZNetScene's prefabs.
        /// </summary>
        public static void Build()
        {
            Model("Wood", new Vector3(0.2f, 0.2f, 1.2f));
            Model("FineWood", new Vector3(0.15f, 0.15f, 1.4f));
            Model("Stone", new Vector3(0.3f, 0.25f, 0.3f));
            foreach (string crop in new[] { "Carrot", "Onion", "Turnip" })
            {
                // For Carrot this gives Carrot as $item_carrot with a stack of 50, and CarrotSeeds
                // as $item_carrotseeds with a stack of 100.
                ObjectDB.instance.m_items.Add(World.Item(crop, "$item_" + crop.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Consumable, 50));
                ObjectDB.instance.m_items.Add(World.Item(crop + "Seeds", "$item_" + crop.ToLowerInvariant() + "seeds", ItemDrop.ItemData.ItemType.Material, 100));
            }
            new GameObject("Main Camera").AddComponent<Camera>();
        }

        /// <summary>
        /// Adds a child named model with a mesh that has only bounds of the given size and no
        /// vertices, and a material that carries only the item's name.
        /// </summary>
        static void Model(string item, Vector3 size)
        {
            GameObject model = new GameObject("model");
            model.transform.SetParent(ObjectDB.instance.GetItemPrefab(item).transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = item, bounds = new Bounds(Vector3.zero, size) };
            model.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material { name = item } };
        }
    }
}
