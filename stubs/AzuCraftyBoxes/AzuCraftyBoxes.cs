// Stand-in for the AzuCraftyBoxes mod: its plugin with the container range and pull exclusion
// settings, and the API that finds nearby chests, counts an item in one and says what may be pulled.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.0.0")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<float> range;
        internal static ConfigEntry<string> exclusions;

        void Awake()
        {
            range = Config.Bind("2 - CraftyBoxes", "Container Range", 20f, "How far (m) chests are pulled from.");
            exclusions = Config.Bind("2 - CraftyBoxes", "Pull exclusions", "", "ChestPrefab:ItemPrefab pairs, comma separated, never pulled.");
        }
    }

    public static class API
    {
        public static List<Container> GetNearbyContainers(Component gameObject, float rangeToUse)
        {
            List<Container> near = new List<Container>();
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (c.GetInventory() != null && Vector3.Distance(c.transform.position, gameObject.transform.position) <= rangeToUse) near.Add(c);
            return near;
        }

        public static int CountItemInContainer(Container container, string itemName)
        {
            return container.GetInventory().CountItems(itemName);
        }

        public static bool CanItemBePulled(Container container, string prefab)
        {
            string chest = container.gameObject.name.Replace("(Clone)", "");
            return !("," + AzuCraftyBoxesPlugin.exclusions.Value.Replace(" ", "") + ",").Contains("," + chest + ":" + prefab + ",");
        }
    }
}
