/*
 * Builds single-material storage piles by cloning CoreWood Extras' dynamic wood stack once per
 * configured item, then registers the clones with ZNetScene and adds them to the Hammer's piece
 * table. Harmony postfixes on ZNetScene.Awake and ObjectDB.Awake start a build, and Tick retries
 * until the source stack is present and loaded; once the local player exists it adds the piles to
 * the Hammer. The clones live in the shared clones dictionary under a hidden, inactive holder that
 * survives scene loads, so later scenes reuse them and only re-register them. Reflection reaches
 * CoreWood Extras' container restriction and visual stack types, and the game's localization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    /// <summary>
    /// Storage pieces that only take one material and look like it's heaped up. Each is a clone
    /// of CoreWood Extras' dynamic wood stack, restricted to its material through CoreWood
    /// Extras' container restrictions. Where the material has a model, the stack's growing parts
    /// show small pieces of it instead of logs. The piles are built once CoreWood Extras has
    /// loaded, registered with ZNetScene and added to the Hammer. Restart to change the
    /// materials or the build cost.
    /// </summary>
    internal static class MaterialPiles
    {
        /// <summary>
        /// Prefab name of the stack every pile is cloned from; the piles also wait on it to finish
        /// loading.
        /// </summary>
        internal const string SourcePrefab = "mm_corewood_dynamic_stack";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Materials;
        internal static ConfigEntry<string> Cost;

        /// <summary>
        /// Finished piles keyed by the trimmed material name as written in the config, so a rebuild
        /// reuses an existing clone instead of making another.
        /// </summary>
        private static readonly Dictionary<string, GameObject> clones =
            new Dictionary<string, GameObject>();
        /// <summary>
        /// Inactive, persistent parent for all clones; being inactive keeps them from running as
        /// live objects while they serve as prefabs.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Human-readable progress or failure text, returned by Status.
        /// </summary>
        private static string state = "waiting for CoreWood Extras";
        /// <summary>
        /// Set once a build has run to the end or given up for good, which stops Tick and the
        /// ObjectDB postfix from building again; a new ZNetScene clears it.
        /// </summary>
        private static bool finished;
        /// <summary>
        /// Set as soon as Hammer registration is tried, even if it then fails, so it is tried at
        /// most once per scene.
        /// </summary>
        private static bool inHammer;
        /// <summary>
        /// Cached reflection handles for the game's Localization, filled on the first Loc call that
        /// finds the type.
        /// </summary>
        private static MethodInfo localize;
        private static PropertyInfo locInstance;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("14 - Material Piles", "Enabled", true,
                "Adds storage piles (Hammer, next to CoreWood Extras' Core wood stack) that only take "
                + "one material and visibly grow as they fill. Needs CoreWood Extras. Needs a restart.");
            Materials = cfg.Bind("14 - Material Piles", "Materials",
                "Wood,FineWood,YggdrasilWood,Blackwood,Stone,Coal,CopperOre,TinOre,IronScrap,SilverOre,"
                + "BlackMetalScrap,FlametalOreNew",
                "Item prefab names, comma separated. One pile per item. Unknown names are skipped "
                + "(see log). Needs a restart.");
            Cost = cfg.Bind("14 - Material Piles", "Build cost", "Wood:4",
                "Cost of each pile as Item:amount pairs, comma separated. Refunded when you take it "
                + "down. Needs a restart.");
        }

        internal static void Patch(Harmony h)
        {
            // Both postfixes run at Priority.Last, after other postfixes on the same methods, so
            // the source stack and items are more likely to be registered already.
            h.Patch(original: AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(MaterialPiles), nameof(AfterSceneAwake))) { priority = Priority.Last });
            h.Patch(original: AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(MaterialPiles), nameof(AfterObjectDBAwake))) { priority = Priority.Last });
        }

        internal static string Status()
        {
            return state;
        }

        /// <summary>
        /// Returns the source stack first (when it exists), then every clone, e.g. for listing or
        /// diagnostics.
        /// </summary>
        internal static List<GameObject> AllPieces()
        {
            List<GameObject> all = new List<GameObject>(clones.Values);
            GameObject source = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(SourcePrefab)
                : null;
            if (source != null)
            {
                all.Insert(0, source);
            }
            return all;
        }

        private static void AfterObjectDBAwake()
        {
            // ObjectDB can wake after the scene; this gives the build another chance once items
            // exist, unless it already finished.
            if (Enabled.Value && !finished)
            {
                Build();
            }
        }

        private static void AfterSceneAwake()
        {
            // A new ZNetScene has its own prefab lists and the Hammer must be updated again, so
            // both flags are cleared before re-registering existing clones and building.
            inHammer = false;
            finished = false;
            Register();
            Build();
        }

        /// <summary>
        /// Each call retries an unfinished build and, once built, adds the piles to the Hammer; the
        /// Hammer step waits for the local player.
        /// </summary>
        internal static void Tick()
        {
            if (!Enabled.Value || ZNetScene.instance == null)
            {
                return;
            }
            if (!finished)
            {
                Build();
            }
            if (finished && !inHammer && Player.m_localPlayer != null)
            {
                AddToHammer();
            }
        }

        /// <summary>
        /// Re-adds existing clones to a fresh ZNetScene's prefab list and its private name-hash
        /// dictionary, read through Traverse, so lookups by the pile's name hash find them; Build
        /// does the same for each pile it handles.
        /// </summary>
        private static void Register()
        {
            ZNetScene zs = ZNetScene.instance;
            if (zs == null)
            {
                return;
            }
            Dictionary<int, GameObject> named = Traverse.Create(zs).Field("m_namedPrefabs")
                .GetValue<Dictionary<int, GameObject>>();
            foreach (GameObject pile in clones.Values)
            {
                if (!zs.m_prefabs.Contains(pile))
                {
                    zs.m_prefabs.Add(pile);
                }
                named[pile.name.GetStableHashCode()] = pile;
            }
        }

        private static void Build()
        {
            try
            {
                ZNetScene zs = ZNetScene.instance;
                if (zs == null)
                {
                    return;
                }
                GameObject stack = zs.GetPrefab(SourcePrefab);
                // Not loaded yet; finished stays false so the next Tick tries again.
                if (stack == null)
                {
                    state = "waiting for CoreWood Extras' '" + SourcePrefab + "'";
                    return;
                }
                Piece srcPiece = stack.GetComponent<Piece>();
                // A crafting station with an empty name counts as CoreWood Extras still setting up
                // its piece, so the build waits rather than copy a half-ready stack.
                if (srcPiece != null && srcPiece.m_craftingStation != null
                    && string.IsNullOrEmpty(srcPiece.m_craftingStation.m_name))
                {
                    state = "waiting for CoreWood Extras to finish loading";
                    return;
                }

                // From here on the build does not retry: the reflection lookups below either
                // succeed or turn the feature off for this scene.
                finished = true;
                Type rc = AccessTools.TypeByName("CoreWoodExtras.Containers.RestrictContainers");
                MethodInfo setRestriction = rc != null
                    ? AccessTools.Method(rc, "SetRestriction") : null;
                if (setRestriction == null)
                {
                    state = "off (CoreWood Extras changed: no SetRestriction)";
                    Plugin.Log.LogWarning("Material Piles: " + state + ". Tell Claude.");
                    return;
                }
                Type vsType = AccessTools.TypeByName("CoreWoodExtras.Containers.VisualStack");
                if (vsType == null)
                {
                    state = "off (CoreWood Extras changed: no VisualStack)";
                    Plugin.Log.LogWarning("Material Piles: " + state + ". Tell Claude.");
                    return;
                }

                // Created only once and reused across scenes because of DontDestroyOnLoad.
                if (holder == null)
                {
                    holder = new GameObject("DemigodModTweaks_Piles");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                }
                Dictionary<int, GameObject> named = Traverse.Create(zs).Field("m_namedPrefabs")
                    .GetValue<Dictionary<int, GameObject>>();
                // Parsed once and the same array is shared by every new pile's Piece.
                Piece.Requirement[] resources = ParseCost(zs);
                int made = 0;
                foreach (string raw in (Materials.Value ?? "").Split(','))
                {
                    string mat = raw.Trim();
                    // Empty entries (such as from a trailing comma) and RoundLog never get a pile.
                    if (mat.Length == 0 || mat == "RoundLog")
                    {
                        continue;
                    }
                    GameObject item = zs.GetPrefab(mat);
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        Plugin.Log.LogWarning("Material Piles: no item called '" + mat + "' (skipped).");
                        continue;
                    }
                    // Lower-cased prefab name, e.g. "CopperOre" becomes "nordara_pile_copperore";
                    // its stable hash is the key used for registration.
                    string pileName = "nordara_pile_" + mat.ToLowerInvariant();
                    GameObject clone;
                    // A clone that Unity has destroyed compares equal to null, so it is rebuilt
                    // here too.
                    if (!clones.TryGetValue(mat, out clone) || clone == null)
                    {
                        // Instantiating under the inactive holder keeps the clone inactive.
                        clone = UnityEngine.Object.Instantiate(stack, holder.transform);
                        clone.name = pileName;
                        // The display name doubles as the container name that the restriction
                        // below is keyed on.
                        string niceName = Loc(drop.m_itemData.m_shared.m_name) + " Pile";
                        Container cont = clone.GetComponentInChildren<Container>(true);
                        if (cont != null)
                        {
                            cont.m_name = niceName;
                        }
                        Piece p = clone.GetComponent<Piece>();
                        if (p != null)
                        {
                            p.m_name = niceName;
                            p.m_description = "Holds only "
                                + Loc(drop.m_itemData.m_shared.m_name) + ". The pile grows as you fill it.";
                            if (drop.m_itemData.m_shared.m_icons != null
                                && drop.m_itemData.m_shared.m_icons.Length > 0)
                            {
                                p.m_icon = drop.m_itemData.m_shared.m_icons[0];
                            }
                            // With an empty or fully invalid cost the clone keeps the source
                            // stack's requirements.
                            if (resources.Length > 0)
                            {
                                p.m_resources = resources;
                            }
                        }
                        SwapVisuals(clone, vsType, item);

                        clones[mat] = clone;
                        // The restriction's second parameter may be an interface or a concrete
                        // collection; a List<string> fills an interface, otherwise that exact type
                        // is created, and its Add is found by reflection so any type with
                        // Add(string) works.
                        ParameterInfo prm = setRestriction.GetParameters()[1];
                        Type wantList = prm.ParameterType.IsInterface
                            ? typeof(List<string>) : prm.ParameterType;
                        object list = Activator.CreateInstance(wantList);
                        AccessTools.Method(list.GetType(), "Add")
                            .Invoke(list, new object[] { mat });
                        // Called with a null target, i.e. as a static method, restricting the
                        // container named niceName to this single material.
                        setRestriction.Invoke(null, new object[] { niceName, list });
                    }
                    // Runs for reused clones too, so a rebuild in a new scene registers them
                    // again.
                    if (!zs.m_prefabs.Contains(clone))
                    {
                        zs.m_prefabs.Add(clone);
                    }
                    named[clone.name.GetStableHashCode()] = clone;
                    made++;
                }
                state = made + " piles (Hammer, CoreWood decor tab)";
                Plugin.Log.LogInfo("Material Piles: " + made + " piles ready.");
            }
            catch (Exception e)
            {
                finished = true;
                state = "off (error, see log)";
                Plugin.Log.LogError("Material Piles failed: " + e);
            }
        }

        /// <summary>
        /// The visual half: turn the clone's growing mesh parts into small pieces of the
        /// material's own model (same growth logic, so the count still shows).
        /// Keeps the log look when the item has no model.
        /// </summary>
        private static void SwapVisuals(GameObject clone, Type vsType, GameObject itemPrefab)
        {
            Func<MeshFilter, bool> hasModel = m =>
                m.sharedMesh != null && m.GetComponent<MeshRenderer>() != null;
            // Chooses the item's largest rendered mesh by bounds diagonal, skipping meshes without
            // a MeshRenderer.
            MeshFilter src = itemPrefab.GetComponentsInChildren<MeshFilter>(true)
                .Where(hasModel)
                .OrderByDescending(m => m.sharedMesh.bounds.size.sqrMagnitude)
                .FirstOrDefault();
            if (src == null)
            {
                Plugin.Log.LogWarning("Material Piles: " + itemPrefab.name
                    + " has no model to show; its pile keeps the log look.");
                return;
            }
            Mesh mesh = src.sharedMesh;
            Material[] mats = src.GetComponent<MeshRenderer>().sharedMaterials;
            Vector3 itemScale = src.transform.lossyScale;
            // The item's own longest axis, so a lengthwise piece can be turned onto the pile's
            // growth axis.
            Vector3 dims = Vector3.Scale(mesh.bounds.size, itemScale);
            // Index of the longest scaled axis (0 = x, 1 = y, 2 = z); ties favour x, then y.
            int srcAxis = dims.x >= dims.y && dims.x >= dims.z ? 0
                : (dims.y >= dims.z ? 1 : 2);
            float[] ds = { dims.x, dims.y, dims.z };
            Array.Sort(ds);
            // The largest and middle dimensions, floored at 0.0001 so the ratio and scale below
            // never divide by zero.
            float longD = Mathf.Max(0.0001f, ds[2]);
            float shortD = Mathf.Max(0.0001f, ds[1]);
            // Long, thin items lie lengthwise along the growth axis; the rest are turned freely.
            bool lengthwise = longD / shortD > 1.6f;
            Vector3 fromAxis = srcAxis == 0 ? Vector3.right
                : (srcAxis == 1 ? Vector3.up : Vector3.forward);

            int piles = 0;
            int pieces = 0;
            // Every visual stack component, active or not; its private stackMeshes list holds the
            // parts that appear as the container fills.
            foreach (Component vs in clone.GetComponentsInChildren(vsType, true))
            {
                System.Collections.IList meshes =
                    Traverse.Create(vs).Field("stackMeshes").GetValue() as System.Collections.IList;
                if (meshes == null)
                {
                    continue;
                }
                foreach (object o in meshes)
                {
                    Component mc = o as Component;
                    if (mc == null)
                    {
                        continue;
                    }
                    GameObject go = mc.gameObject;
                    // Bounds of the stack part's own mesh, in the part's local space.
                    MeshFilter srcPart = go.GetComponentInChildren<MeshFilter>(true);
                    // Fallback box of 0.3 units per side when the part has no mesh to measure.
                    Vector3 min = Vector3.one * -0.15f;
                    Vector3 max = Vector3.one * 0.15f;
                    if (srcPart != null && srcPart.sharedMesh != null)
                    {
                        Bounds lb = srcPart.sharedMesh.bounds;
                        min = Vector3.one * float.MaxValue;
                        max = Vector3.one * float.MinValue;
                        // Each bit of i chooses the minus or plus side on one axis, giving all 8
                        // corners of the mesh bounds; each is taken into the part's local space so
                        // min and max form its box there.
                        for (int i = 0; i < 8; i++)
                        {
                            Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                                new Vector3((i & 1) == 0 ? -1 : 1,
                                    (i & 2) == 0 ? -1 : 1,
                                    (i & 4) == 0 ? -1 : 1));
                            Vector3 p = go.transform.InverseTransformPoint(
                                srcPart.transform.TransformPoint(corner));
                            min = Vector3.Min(min, p);
                            max = Vector3.Max(max, p);
                        }
                    }
                    // Only renderers are turned off, so the part itself still shows and hides with
                    // the fill level and carries the new pieces along with it.
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        r.enabled = false; // hide the wood part CoreWood Extras grows
                    }
                    Vector3 size = max - min;
                    Vector3 center = (min + max) * 0.5f;
                    // Growth axis = longest; base = the smaller of the other two.
                    int axis = size.x >= size.y && size.x >= size.z ? 0
                        : (size.y >= size.z ? 1 : 2);
                    float height = size[axis];
                    // baseA is the smaller of the two axes other than the growth axis, floored at
                    // 0.05.
                    float baseA = Mathf.Max(0.05f,
                        Mathf.Min(axis == 0 ? size.y : size.x, axis == 2 ? size.y : size.z));
                    // Lengthwise pieces turn their long axis onto the growth axis.
                    Vector3 fromAxis2 = axis == 0 ? Vector3.right
                        : (axis == 1 ? Vector3.up : Vector3.forward);
                    float basis = lengthwise ? longD : shortD;
                    // Scales the item so its middle dimension matches the base; non-lengthwise
                    // pieces get 15% extra.
                    float scale = (lengthwise ? 1f : 1.15f) * baseA / shortD;
                    float j = basis * scale;
                    // Example: height 0.9, baseA 0.3, shortD 0.2, not lengthwise: scale = 1.15 *
                    // 0.3 / 0.2 = 1.725, j = 0.2 * 1.725 = 0.345, 0.9 / (0.345 * 0.85) ≈ 3.07
                    // rounds to 3 pieces spaced 0.3 apart; the count is always kept between 1 and
                    // 6.
                    int n = Mathf.Clamp(
                        Mathf.RoundToInt(height / Mathf.Max(0.05f, j * 0.85f)), 1, 6);
                    float pitchF = height / n;
                    for (int k = 0; k < n; k++)
                    {
                        // A deterministic seed from the layer and piece index, masked to be
                        // non-negative, so every build lays the pieces out the same way; for the
                        // first piece of the first layer it is 0, giving no rotation and no
                        // jitter.
                        int seed = piles * 7919 + k * 104729 & 0x7fffffff;
                        // Three groups of three decimal digits of the seed become fractions in [0,
                        // 1) used as rotation angles.
                        float u = (seed % 1000) / 1000f;
                        float v = ((seed / 1000) % 1000) / 1000f;
                        float w = ((seed / 1000000) % 1000) / 1000f;
                        // Lengthwise: turn the item's long axis onto the growth axis, then spin it
                        // randomly around that axis; otherwise rotate freely on all three axes.
                        Quaternion ri = lengthwise
                            ? Quaternion.AngleAxis(u * 360f, fromAxis2)
                              * Quaternion.FromToRotation(fromAxis, fromAxis2)
                            : Quaternion.Euler(u * 360f, v * 360f, w * 360f);
                        // Pieces are spaced evenly along the growth axis, each in the middle of
                        // its slot.
                        Vector3 where = center;
                        where[axis] = min[axis] + pitchF * (k + 0.5f);
                        // Four bits of the seed per other axis shift the piece sideways by up to
                        // ±7.5% of the base width.
                        for (int b = 0; b < 3; b++)
                        {
                            if (b != axis)
                            {
                                where[b] += ((seed >> (b * 4) & 15) / 15f - 0.5f) * baseA * 0.15f;
                            }
                        }
                        Vector3 designScale = itemScale * scale;
                        // Each piece shares the item's mesh and materials rather than copying
                        // them.
                        GameObject bit = new GameObject("pile_look");
                        bit.transform.SetParent(go.transform, false);
                        bit.transform.localRotation = ri;
                        bit.transform.localScale = designScale;
                        // Keeps the model centred after the freeform rotation above.
                        bit.transform.localPosition =
                            where - ri * Vector3.Scale(mesh.bounds.center, designScale);
                        bit.AddComponent<MeshFilter>().sharedMesh = mesh;
                        bit.AddComponent<MeshRenderer>().sharedMaterials = mats;
                        pieces++;
                    }
                    piles++;
                }
            }
            // Counts only parts, so a stack whose parts list is empty keeps its wood look.
            if (piles == 0)
            {
                Plugin.Log.LogWarning("Material Piles: CoreWood Extras' pile has no growing parts to swap; "
                    + itemPrefab.name + " pile keeps the log look.");
                return;
            }
            Plugin.Log.LogInfo("Material Piles: " + itemPrefab.name + " pile = " + piles + " layers, "
                + pieces + " pieces" + (lengthwise ? " (laid lengthwise)" : "") + ".");
        }

        private static string Loc(string key)
        {
            try
            {
                // Cached handles are reused; if the type was not found, the lookup runs again on
                // the next call.
                if (localize == null)
                {
                    Type t = Type.GetType("Localization, assembly_guiutils")
                             ?? AccessTools.TypeByName("Localization");
                    locInstance = t != null ? AccessTools.Property(t, "instance") : null;
                    localize = t != null
                        ? AccessTools.Method(t, "Localize", new Type[] { typeof(string) }) : null;
                }
                object loc = locInstance != null ? locInstance.GetValue(null, null) : null;
                if (loc != null && localize != null)
                {
                    string s = localize.Invoke(loc, new object[] { key }) as string;
                    // A result that is empty or starts with "[" is treated as untranslated and
                    // falls through to the guess below.
                    if (!string.IsNullOrEmpty(s) && !s.StartsWith("["))
                    {
                        return s;
                    }
                }
            }
            catch
            {
                // Fall through to the key-based guess.
            }
            // Fallback: "$item_fine_wood" becomes "fine_wood", then "Fine wood"; a key that trims
            // to nothing is returned unchanged.
            string t2 = key.TrimStart('$');
            if (t2.StartsWith("item_"))
            {
                t2 = t2.Substring(5);
            }
            return t2.Length == 0 ? key : char.ToUpperInvariant(t2[0]) + t2.Substring(1).Replace('_', ' ');
        }

        private static void AddToHammer()
        {
            // Set first so a failure below is not retried each Tick.
            inHammer = true;
            try
            {
                GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
                PieceTable table = hammer
                    ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                if (table == null)
                {
                    return;
                }
                CraftingStation workbench = RealWorkbench();
                foreach (GameObject pile in clones.Values)
                {
                    if (pile == null)
                    {
                        continue;
                    }
                    Piece p = pile.GetComponent<Piece>();
                    // Piles whose copied station is missing or still unnamed get the stack's named
                    // station, or else the workbench prefab's.
                    if (p != null && workbench != null
                        && (p.m_craftingStation == null
                            || string.IsNullOrEmpty(p.m_craftingStation.m_name)))
                    {
                        // A pile without a usable station gets the real one.
                        p.m_craftingStation = workbench;
                    }
                    // Contains check keeps repeated scenes from adding duplicate entries.
                    if (!table.m_pieces.Contains(pile))
                    {
                        table.m_pieces.Add(pile);
                    }
                }
                // Pick up the new pieces now.
                Plugin.RelearnPieces();
                // Same source-first list as AllPieces, passed on for diagnostics.
                List<GameObject> checkList = new List<GameObject>(clones.Values);
                GameObject srcP = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(SourcePrefab) : null;
                if (srcP != null)
                {
                    checkList.Insert(0, srcP);
                }
                Plugin.DiagnosePieces(checkList, "Material Piles");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Material Piles: couldn't add to the Hammer: " + e.Message);
            }
        }

        /// <summary>
        /// The crafting station of CoreWood Extras' stack once it has a name, otherwise the
        /// workbench by its prefab id.
        /// </summary>
        private static CraftingStation RealWorkbench()
        {
            GameObject src = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(SourcePrefab) : null;
            Piece p0 = src != null ? src.GetComponent<Piece>() : null;
            if (p0 != null && p0.m_craftingStation != null
                && !string.IsNullOrEmpty(p0.m_craftingStation.m_name))
            {
                return p0.m_craftingStation;
            }
            GameObject w = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            return w != null ? w.GetComponent<CraftingStation>() : null;
        }

        /// <summary>
        /// Parses entries like "Wood:4,Stone:2"; an entry without exactly one colon, with a
        /// non-numeric or non-positive amount is dropped silently, while an unknown item name is
        /// logged and dropped.
        /// </summary>
        private static Piece.Requirement[] ParseCost(ZNetScene zs)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (string part in (Cost.Value ?? "").Split(','))
            {
                string[] kv = part.Split(':');
                int amount;
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out amount) && amount > 0)
                {
                    GameObject prefab = zs.GetPrefab(kv[0].Trim());
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        Plugin.Log.LogWarning("Material Piles: no item '" + kv[0].Trim()
                            + "' in Build cost (skipped).");
                        continue;
                    }
                    // m_recover marks the cost as returned when the pile is taken down.
                    list.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
                }
            }
            return list.ToArray();
        }
    }
}
