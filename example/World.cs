// The small hosted world the host builds after the plugins have started: the game's managers
// (this machine hosting), ObjectDB and ZNetScene filled with the game's prefabs before they wake,
// the console, and a local player carrying a Hammer.
using System.Collections.Generic;
using UnityEngine;

namespace Example
{
    public static class World
    {
        /// <summary>
        /// Inactive parent of every prefab made by Prefab and Item; it is null until Build runs, so
        /// calling Prefab or Item earlier throws a NullReferenceException.
        /// </summary>
        static GameObject prefabRoot;

        /// <summary>
        /// Order matters: managers first, then the prefabs, then ObjectDB and ZNetScene (each
        /// filled while inactive), then the local player, and last the three World* builders, which
        /// read ObjectDB.instance and ZNetScene.instance.
        /// </summary>
        public static void Build()
        {
            prefabRoot = new GameObject("_Prefabs");
            // Unity holds back Awake on components of an inactive object, so everything parented
            // here stays dormant.
            prefabRoot.SetActive(false);

            GameObject main = new GameObject("_GameMain");
            main.AddComponent<ZNet>().m_isServer = true;
            main.AddComponent<Game>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Minimap>();
            main.AddComponent<MessageHud>();
            main.AddComponent<global::Console>();
            main.AddComponent<Chat>();

            // Wood must stay first, because the workbench requirement below takes items[0].
            List<GameObject> items = new List<GameObject>
            {
                Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50),
                Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50),
                Item("FineWood", "$item_finewood", ItemDrop.ItemData.ItemType.Material, 50),
                Item("Bronze", "$item_bronze", ItemDrop.ItemData.ItemType.Material, 50),
                Item("SurtlingCore", "$item_surtlingcore", ItemDrop.ItemData.ItemType.Material, 50),
                Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999),
            };
            GameObject workbench = Prefab("piece_workbench");
            workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            Piece bench = workbench.AddComponent<Piece>();
            bench.m_name = "$piece_workbench";
            bench.m_resources = new[] { new Piece.Requirement { m_resItem = items[0].GetComponent<ItemDrop>(), m_amount = 10 } };

            PieceTable hammerPieces = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
            hammerPieces.m_pieces.Add(workbench);
            // The Hammer's build table holds only the workbench; the Hammer joins items here, so
            // it still reaches ObjectDB and ZNetScene below.
            GameObject hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerPieces;
            items.Add(hammer);

            GameObject db = new GameObject("ObjectDB");
            // Filled while inactive so that ObjectDB's Awake, which Unity runs at SetActive(true),
            // sees the whole item list.
            db.SetActive(false);
            db.AddComponent<ObjectDB>().m_items.AddRange(items);
            db.SetActive(true);

            GameObject scene = new GameObject("_ZNetScene");
            // The workbench is registered here but not in ObjectDB; WorldGear later finds it
            // through ZNetScene.GetPrefab.
            scene.SetActive(false);
            ZNetScene zns = scene.AddComponent<ZNetScene>();
            zns.m_prefabs.AddRange(items);
            zns.m_prefabs.Add(workbench);
            scene.SetActive(true);

            GameObject playerObject = new GameObject("Player");
            // playerObject is active, so Player's Awake runs inside AddComponent, and the ZNetView
            // is added first so it is already there then.
            playerObject.AddComponent<ZNetView>();
            Player player = playerObject.AddComponent<Player>();
            player.m_playerID = 1;
            Player.m_localPlayer = player;
            // The inventory gets the Clone result, not the prefab's own ItemData, with
            // m_dropPrefab pointing back at the Hammer prefab.
            ItemDrop.ItemData hammerItem = hammer.GetComponent<ItemDrop>().m_itemData.Clone();
            hammerItem.m_dropPrefab = hammer;
            player.GetInventory().AddItem(hammerItem);
            WorldForge.Build();
            WorldBuilding.Build();
            WorldGear.AddGear();
        }

        // A prefab: kept under an inactive root, so it never wakes or updates itself.
        public static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            return go;
        }

        /// <summary>
        /// m_dropPrefab points at the item's own prefab, so its data leads back to the prefab and
        /// its name; maxStack is 50 for Wood, 999 for Coins and 1 for tools.
        /// </summary>
        public static GameObject Item(string name, string sharedName, ItemDrop.ItemData.ItemType type, int maxStack)
        {
            GameObject go = Prefab(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = sharedName;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }
    }
}
