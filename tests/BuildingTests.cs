/*
 * Integration tests run against one shared running game and check building features: material
 * piles in the Hammer, parsing of the cost and seed-recipe config lists, Prep Table seed recipes,
 * crafting counts from nearby chests, the repair key, and doors that close behind villagers. Each
 * test builds its own GameObjects, moves the local player or camera, and drives the game with
 * Host.Step, Host.StepSeconds and Host.Type. Results are read from game state or from the text
 * returned by Game.Output. Whatever a test changes on shared objects (inventory, player position,
 * camera, plugin config, static flags) it puts back in a finally block. Two tests instead start
 * separate example runs in fresh game directories through Game.RunExample.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every test in the "game" collection shares the Game fixture, and xUnit runs them one at a
    /// time, so they all act on the same world and player.
    /// </summary>
    [Collection("game")]
    public class BuildingTests
    {
        readonly Game game;
        public BuildingTests(Game game) { this.game = game; }

        /// <summary>
        /// m_stack is set on what Clone() returns, not on the prefab's own m_itemData field.
        /// </summary>
        static ItemDrop.ItemData Stack(string prefab, int n)
        {
            ItemDrop.ItemData d = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_stack = n;
            return d;
        }

        static GameObject Make(string name, Vector3 pos)
        {
            GameObject go = new GameObject(name);
            go.transform.position = pos;
            return go;
        }

        // Runs the test with the local player standing at pos, then puts it back.
        static void At(Vector3 pos, Action a)
        {
            Transform t = Player.m_localPlayer.transform;
            Vector3 was = t.position;
            t.position = pos;
            try { a(); } finally { t.position = was; }
        }

        [Fact]
        public void MaterialPilesAreRestrictedGrowingHeapsOfTheirMaterialInTheHammer()
        {
            GameObject pile = ZNetScene.instance.GetPrefab("nordara_pile_wood");
            Assert.True(pile != null);
            Piece piece = pile.GetComponent<Piece>();
            Assert.Equal("Wood Pile", piece.m_name);
            Piece.Requirement cost = Assert.Single(piece.m_resources);
            Assert.Equal(("Wood", 4), (cost.m_resItem.name, cost.m_amount));
            Assert.Contains(pile, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.True(ZNetScene.instance.GetPrefab("nordara_pile_stone") != null);
            // A configured pile whose material item does not exist is logged and skipped, while
            // the other piles are still registered.
            Assert.Contains("Material Piles: no item called 'YggdrasilWood' (skipped).", game.Log);
            Mesh woodMesh = ObjectDB.instance.GetItemPrefab("Wood").GetComponentInChildren<MeshFilter>(true).sharedMesh;

            Inventory bag = Player.m_localPlayer.GetInventory();
            // Holding Wood makes it a known material. In the Player stub, UpdateKnownRecipesList
            // adds a piece's name to the known recipes once every cost material is known, which is
            // what lets "Wood Pile" count as learned.
            bag.AddItem(Stack("Wood", 4));
            GameObject placed = UnityEngine.Object.Instantiate(pile, new Vector3(300f, 0f, 300f), Quaternion.identity);
            try
            {
                // The .* skips the fields that the dmt_pieces output prints between inHammer and
                // learned.
                Assert.Matches("nordara_pile_wood 'Wood Pile': inHammer=True .* learned=True", Game.Output(() => Host.Type("dmt_pieces")));
                Assert.True(Player.m_localPlayer.IsRecipeKnown("Wood Pile"));

                Inventory inv = placed.GetComponent<Container>().GetInventory();
                // The pile's container accepts only its own material, so the Stone is refused.
                Assert.False(inv.AddItem(Stack("Stone", 10)));
                Transform[] layers = placed.transform.Find("visual").Cast<Transform>().ToArray();
                Func<int> shown = () => layers.Count(l => l.gameObject.activeSelf);
                // Each count is read after a Host.Step, so any per-frame update of the layers has
                // already run.
                Host.Step();
                Assert.Equal(0, shown());
                // 50 Wood shows exactly one layer.
                Assert.True(inv.AddItem(Stack("Wood", 50)));
                Host.Step();
                Assert.Equal(1, shown());
                // Six more stacks bring the total to 350 Wood, which must show every layer.
                for (int i = 0; i < 6; i++) inv.AddItem(Stack("Wood", 50));
                Host.Step();
                Assert.Equal(layers.Length, shown());
                foreach (Transform layer in layers)
                {
                    // The layer's own renderer stays off. What shows are its 1 to 6 "pile_look"
                    // children, each using the same mesh as the Wood item.
                    Assert.False(layer.GetComponent<MeshRenderer>().enabled);
                    MeshFilter[] looks = layer.Cast<Transform>().Where(c => c.name == "pile_look").Select(c => c.GetComponent<MeshFilter>()).ToArray();
                    Assert.InRange(looks.Length, 1, 6);
                    Assert.All(looks, f => Assert.Same(woodMesh, f.sharedMesh));
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(placed);
                // Takes back the 4 Wood given at the start, by the item's "$item_wood" name rather
                // than its prefab name.
                bag.RemoveItem("$item_wood", 4);
            }
        }

        [Fact]
        public void CostAndRecipeListsKeepTheirValidEntries()
        {
            string dir = Host.NewGameDir();
            // Points BepInEx's Paths back at the shared game's directory.
            Paths.SetGameRoot(game.Dir);
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "nordara.demigodmod.tweaks.cfg"),
                "[14 - Material Piles]\nBuild cost = Wood:4, Stone:x,Nope:2 ,FineWood:2,Stone,Stone:0\n"
                + "[20 - Prep Table Seeds]\nRecipes = Carrot>Nope:2,Onion>OnionSeeds,Turnip>TurnipSeeds:x,Carrot\n");
            string output = Game.RunExample(dir, "dmt_pieces");
            Assert.Contains("Material Piles: no item 'Nope' in Build cost (skipped).", output);
            Assert.Contains("'Wood Pile': inHammer=True", output);
            Assert.Contains("cost=$item_woodx4,$item_finewoodx2", output);
            Assert.Contains("Prep Table Seeds: unknown item in 'Carrot>Nope:2' (skipped).", output);
            Assert.Contains("Prep Table Seeds: added Onion -> 3 OnionSeeds, Turnip -> 1 TurnipSeeds.", output);
        }

        [Fact]
        public void PrepTableTurnsOneCropIntoThreeSeeds()
        {
            // Each crop's prep recipe must make 3 seeds from 1 crop and must use this exact
            // CraftingStation instance from the Prep Table prefab.
            CraftingStation table = ZNetScene.instance.GetPrefab("Piece_Prep_Table_RtD").GetComponent<CraftingStation>();
            foreach (string crop in new[] { "Carrot", "Onion", "Turnip" })
            {
                Recipe r = ObjectDB.instance.m_recipes.Single(x => x.name == "Recipe_nordara_prep_" + crop + "Seeds");
                Assert.Equal((crop + "Seeds", 3), (r.m_item.name, r.m_amount));
                Piece.Requirement req = Assert.Single(r.m_resources);
                Assert.Equal((crop, 1), (req.m_resItem.name, req.m_amount));
                Assert.Same(table, r.m_craftingStation);
            }

            // In a separate run in a new game directory given RtDLegends.dll, the feature reports
            // that it is still waiting for the Prep Table and adds no seed recipe.
            string output = Game.RunExample(Host.NewGameDir("RtDLegends.dll"), "key F1");
            Paths.SetGameRoot(game.Dir);
            Assert.Contains("Prep Table Seeds: waiting for the Prep Table ('Piece_Prep_Table_RtD')", output);
            Assert.DoesNotContain("Prep Table Seeds: added", output);
        }

        [Fact]
        public void CraftMaxCountsChestsInRangeThatMayBePulled()
        {
            // Calls MultiCraft.Helper.GetAvailableItems through reflection. As the numbers below
            // show, the count is the Wood in the bag plus the Wood in chests that may be pulled
            // from.
            Func<int> available = () => (int)AccessTools.Method("MultiCraft.Helper:GetAvailableItems").Invoke(null, new object[] { "$item_wood" });
            var azu = Chainloader.PluginInfos["Azumatt.AzuCraftyBoxes"].Instance.Config;
            var exclusions = azu["2 - CraftyBoxes", "Pull exclusions"];
            var range = azu["2 - CraftyBoxes", "Container Range"];
            object range0 = range.BoxedValue, exclusions0 = exclusions.BoxedValue;
            // A static flag. While it is true, no chest is counted (checked below).
            var running = AccessTools.Field(AccessTools.TypeByName("MultiCraft.Helper"), "CraftFromContainersRunning");
            Inventory bag = Player.m_localPlayer.GetInventory();
            // Both chests are named piece_chest_wood so that the exclusion entry below matches
            // them. Near is 10 m from where the player will stand and far is 30 m away.
            GameObject near = Make("piece_chest_wood", new Vector3(-390f, 0f, -400f));
            GameObject far = Make("piece_chest_wood", new Vector3(-430f, 0f, -400f));
            near.AddComponent<Container>().GetInventory().AddItem(Stack("Wood", 20));
            far.AddComponent<Container>().GetInventory().AddItem(Stack("Wood", 20));
            bag.AddItem(Stack("Wood", 5));
            try
            {
                At(new Vector3(-400f, 0f, -400f), () =>
                {
                    Host.Step();
                    // Default range: 5 in the bag plus 20 in the near chest. The far chest at 30 m
                    // is out of range.
                    Assert.Equal(25, available());
                    range.BoxedValue = 40f;
                    Host.Step();
                    // With range 40 both chests count: 5 + 20 + 20 = 45.
                    Assert.Equal(45, available());
                    range.BoxedValue = range0;
                    // Excluding Wood from piece_chest_wood leaves only the 5 in the bag.
                    exclusions.BoxedValue = "piece_chest_wood:Wood";
                    Host.Step();
                    Assert.Equal(5, available());
                    exclusions.BoxedValue = exclusions0;
                    // While the pull is marked as running, chests are left out again, giving 5.
                    running.SetValue(null, true);
                    Host.Step();
                    Assert.Equal(5, available());
                });
            }
            finally
            {
                // Config values and the static flag belong to the shared game, so they are
                // restored even when an assertion fails.
                exclusions.BoxedValue = exclusions0;
                range.BoxedValue = range0;
                running.SetValue(null, false);
                bag.RemoveItem("$item_wood", 5);
                UnityEngine.Object.Destroy(near);
                UnityEngine.Object.Destroy(far);
            }
        }

        /// <summary>
        /// ZNetView goes on first because AddComponent runs each component's Awake at once. The 2 x
        /// 2 x 0.2 box collider gives the look-at ray something to hit.
        /// </summary>
        static GameObject Wall(Vector3 pos)
        {
            GameObject go = Make("woodwall", pos);
            go.AddComponent<ZNetView>();
            go.AddComponent<WearNTear>();
            go.AddComponent<Piece>().m_name = "Wood wall";
            go.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
            Damage(go);
            return go;
        }

        /// <summary>
        /// Damage writes health 40 to the wall's ZDO. Damaged is true while WearNTear reports less
        /// than full health.
        /// </summary>
        static void Damage(GameObject wall) { wall.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 40f); }
        static bool Damaged(GameObject wall) { return wall.GetComponent<WearNTear>().GetHealthPercentage() < 1f; }

        [Fact]
        public void RepairKeyRepairsTheLookedAtPieceOrAllNearby()
        {
            Vector3 o = new Vector3(600f, 0f, 600f);
            Camera cam = Utils.GetMainCamera();
            Vector3 camPos = cam.transform.position;
            Quaternion camRot = cam.transform.rotation;
            // Relative to o, wall a stands 3 m straight ahead at eye level, and the others are 5
            // m, 10 m and 20 m to the side.
            GameObject[] walls = { Wall(o + new Vector3(0f, 1.5f, 3f)), Wall(o + new Vector3(5f, 1f, 0f)), Wall(o + new Vector3(-10f, 1f, 0f)), Wall(o + new Vector3(20f, 1f, 0f)) };
            GameObject a = walls[0];
            Inventory bag = Player.m_localPlayer.GetInventory();
            ItemDrop.ItemData hammer = bag.GetItem("$item_hammer");
            GameObject ward = null;
            try
            {
                At(o, () =>
                {
                    // At eye height with identity rotation, the camera looks along +z, straight at
                    // wall a.
                    cam.transform.position = o + Vector3.up * 1.6f;
                    cam.transform.rotation = Quaternion.identity;
                    // The [TopLeft] prefix comes from the Player stub's Message, which logs the
                    // message type in brackets.
                    Assert.Contains("[TopLeft] Wood wall repaired", Game.Output(() => Host.Type("key G")));
                    Assert.False(Damaged(a));
                    Assert.Contains("Wood wall does not need repair", Game.Output(() => Host.Type("key G")));

                    Damage(a);
                    // Shift+G repairs every damaged piece in range: a (damaged again just above)
                    // and the walls at 5 m and 10 m, but not the one at 20 m.
                    Assert.Contains("[Center] Repaired 3 pieces.", Game.Output(() => Host.Type("key LeftShift+G")));
                    Assert.Equal(new[] { false, false, false, true }, walls.Select(Damaged));

                    // A ward owned by id 999, placed on wall a, blocks the repair.
                    ward = Make("ward", a.transform.position);
                    ward.AddComponent<PrivateArea>().m_owner = 999;
                    Damage(a);
                    Assert.Contains("A ward blocks you here.", Game.Output(() => Host.Type("key G")));
                    // DestroyImmediate is used because Destroy would leave the ward in place until
                    // the end of the frame, where it would still block the next key presses.
                    UnityEngine.Object.DestroyImmediate(ward);

                    // F5 opens the console. While it is open, G must neither repair nor print a
                    // repair, ward or hammer message. The second F5 closes it.
                    Host.Type("key F5");
                    Assert.DoesNotMatch("(?i)repair|ward|hammer", Game.Output(() => Host.Type("key G")));
                    Assert.True(Damaged(a));
                    Host.Type("key F5");

                    // The hammer is taken out of the item list directly and put back right after
                    // the check.
                    bag.GetAllItems().Remove(hammer);
                    Assert.Contains("You need a Hammer to repair.", Game.Output(() => Host.Type("key G")));
                    bag.GetAllItems().Add(hammer);

                    // Turned 180 degrees, the camera looks along -z, where no wall stands.
                    cam.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                    Assert.Contains("Look at a building piece to repair it.", Game.Output(() => Host.Type("key G")));
                });
            }
            finally
            {
                // Puts the hammer back if an assertion failed before it was re-added.
                if (!bag.GetAllItems().Contains(hammer)) bag.GetAllItems().Add(hammer);
                cam.transform.position = camPos;
                cam.transform.rotation = camRot;
                UnityEngine.Object.Destroy(ward);
                foreach (GameObject w in walls) UnityEngine.Object.Destroy(w);
            }
        }

        /// <summary>
        /// ZNetView is added before Door so that it already exists when Door's Awake runs inside
        /// AddComponent.
        /// </summary>
        static Door MakeDoor(Vector3 pos)
        {
            GameObject go = Make("door", pos);
            go.AddComponent<ZNetView>();
            return go.AddComponent<Door>();
        }

        /// <summary>
        /// Reads the door's state int from its ZDO, which is 0 when unset. These tests treat 0 as
        /// closed and 1 as open.
        /// </summary>
        static int State(Door d) { return d.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0); }
        static void Use(Door d) { d.GetComponent<ZNetView>().InvokeRPC("UseDoor", true); }

        [Fact]
        public void VillagerDoorsCloseAndPlayerDoorsStayOpen()
        {
            Door villagers = MakeDoor(new Vector3(800f, 0f, 800f));
            // The villagers' door stands far from the player, and mine stands 2 m from the local
            // player.
            Door mine = MakeDoor(Player.m_localPlayer.transform.position + new Vector3(2f, 0f, 0f));
            try
            {
                Use(villagers);
                Use(mine);
                Host.StepSeconds(2f);
                Assert.Equal((1, 1), (State(villagers), State(mine)));
                Host.StepSeconds(2.5f);
                // By 4.5 s the far door has closed, while the door beside the player is still
                // open.
                Assert.Equal((0, 1), (State(villagers), State(mine)));
                // F1 prints the feature's status with a count of doors closed this session, which
                // must be at least 1 here.
                Assert.Matches(@"Villagers Close Doors: on \(closed [1-9]\d* doors this session\)", Game.Output(() => Host.Type("key F1")));
            }
            finally
            {
                UnityEngine.Object.Destroy(villagers.gameObject);
                UnityEngine.Object.Destroy(mine.gameObject);
            }
        }

        [Fact]
        public void BusyDoorwayWaitsAndIsGivenUpAfter300Seconds()
        {
            Door busy = MakeDoor(new Vector3(820f, 0f, 800f));
            Door held = MakeDoor(new Vector3(840f, 0f, 800f));
            // Each door has a Character standing 1 m away, which keeps its doorway occupied.
            GameObject v1 = Make("villager", new Vector3(820f, 0f, 801f));
            GameObject v2 = Make("villager", new Vector3(840f, 0f, 801f));
            v1.AddComponent<Character>();
            v2.AddComponent<Character>();
            try
            {
                Use(busy);
                Use(held);
                Host.StepSeconds(5f);
                Assert.Equal(1, State(busy));
                // After 5 s busy is still open. Once its character moves 20 m away, the door
                // closes within 2 s.
                v1.transform.position = new Vector3(820f, 0f, 820f);
                Host.StepSeconds(2f);
                Assert.Equal(0, State(busy));

                // held has been blocked since it was opened, so about 307 s have passed by the
                // check.
                Host.StepSeconds(300f);
                Assert.Equal(1, State(held));
                // Even after its character leaves, held stays open, because a doorway waited on
                // for more than 300 s is given up rather than closed.
                v2.transform.position = new Vector3(840f, 0f, 820f);
                Host.StepSeconds(3f);
                Assert.Equal(1, State(held));
            }
            finally
            {
                foreach (GameObject go in new[] { busy.gameObject, held.gameObject, v1, v2 }) UnityEngine.Object.Destroy(go);
            }
        }
    }
}
