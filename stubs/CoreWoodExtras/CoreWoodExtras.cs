// Stand-in for the CoreWood Extras mod's plugin: it makes the Core wood stack piece (a container
// whose log layers show as it fills) and wires it to the workbench once the scene has one.
using BepInEx;
using CoreWoodExtras.Containers;
using HarmonyLib;
using UnityEngine;

namespace CoreWoodExtras
{
    [BepInPlugin("CoreWoodExtras", "CoreWood Extras", "1.0.0")]
    public class CoreWoodExtrasPlugin : BaseUnityPlugin
    {
        internal static GameObject stack;

        void Awake()
        {
            GameObject holder = new GameObject("CoreWoodExtras_Prefabs");
            holder.SetActive(false);
            stack = new GameObject("mm_corewood_dynamic_stack");
            stack.transform.SetParent(holder.transform, false);
            stack.AddComponent<ZNetView>();
            Piece piece = stack.AddComponent<Piece>();
            piece.m_name = "Core wood stack";
            piece.m_category = Piece.PieceCategory.Furniture;
            // An unnamed station stands in until the workbench is known.
            GameObject station = new GameObject("station");
            station.transform.SetParent(holder.transform, false);
            piece.m_craftingStation = station.AddComponent<CraftingStation>();
            stack.AddComponent<Container>().m_name = "Core wood stack";
            GameObject visual = new GameObject("visual");
            visual.transform.SetParent(stack.transform, false);
            VisualStack vs = visual.AddComponent<VisualStack>();
            Mesh layerMesh = new Mesh { name = "corewood_layer", bounds = new Bounds(Vector3.zero, new Vector3(1.6f, 0.3f, 0.35f)) };
            for (int i = 0; i < 4; i++)
            {
                GameObject layer = new GameObject("layer_" + i);
                layer.transform.SetParent(visual.transform, false);
                layer.transform.localPosition = new Vector3(0f, 0.15f + 0.3f * i, 0f);
                layer.AddComponent<MeshFilter>().sharedMesh = layerMesh;
                vs.stackMeshes.Add(layer.AddComponent<MeshRenderer>());
            }
            new Harmony("CoreWoodExtras").PatchAll();
        }

        void Update()
        {
            Piece piece = stack.GetComponent<Piece>();
            if (!string.IsNullOrEmpty(piece.m_craftingStation.m_name) || ZNetScene.instance == null) return;
            GameObject bench = ZNetScene.instance.GetPrefab("piece_workbench");
            if (bench != null) piece.m_craftingStation = bench.GetComponent<CraftingStation>();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class AddStack
    {
        static void Prefix(ZNetScene __instance)
        {
            if (!__instance.m_prefabs.Contains(CoreWoodExtrasPlugin.stack)) __instance.m_prefabs.Add(CoreWoodExtrasPlugin.stack);
        }
    }
}
