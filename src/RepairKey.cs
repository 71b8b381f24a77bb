/*
 * Polls a configured hotkey and repairs building pieces through WearNTear.Repair(): either the one
 * under the crosshair or every damaged one within a radius of the player. Tick checks the key, its
 * modifiers, the player and open screens, then requires a hammer in the inventory before choosing
 * RepairLookedAt or RepairArea. Both paths pass each piece through CantRepair, which applies the
 * ward check and the player's crafting-station check. A successful repair plays the piece's place
 * effect. Messages on screen report the outcome, including why pieces were skipped.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // Feature 17. A hotkey that repairs the building piece you're looking at (or, with a modifier held,
    // every damaged piece nearby) through the game's own WearNTear.Repair(), without opening the hammer
    // menu. Ward access and the hammer's crafting-station rule still apply.
    internal static class RepairKey
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;        // repair the piece you're looking at
        internal static ConfigEntry<KeyCode> AreaModifier;        // hold + key: repair everything nearby
        internal static ConfigEntry<float> AreaRadius;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("17 - Repair Hotkey", "Enabled", true,
                "Press a key to repair the building piece you're looking at, without opening the hammer menu. Needs a Hammer in your inventory.");
            Key = cfg.Bind("17 - Repair Hotkey", "Repair key", new KeyboardShortcut(KeyCode.G),
                "Repairs the piece under your crosshair.");
            AreaModifier = cfg.Bind("17 - Repair Hotkey", "Repair all nearby: hold", KeyCode.LeftShift,
                "Hold this with the repair key to repair every damaged piece around you.");
            AreaRadius = cfg.Bind("17 - Repair Hotkey", "Repair all nearby: radius (m)", 15f,
                new ConfigDescription("How far 'repair all nearby' reaches.", new AcceptableValueRange<float>(2f, 50f)));
        }

        internal static string Status()
        {
            return "on (" + Key.Value + " = repair what you look at, " + AreaModifier.Value + " + " + Key.Value.MainKey + " = repair all within " + AreaRadius.Value + " m)";
        }

        internal static void Tick()
        {
            if (!Enabled.Value) return;
            // Only the frame the main key goes down counts, so holding it does not repeat repairs.
            if (!Input.GetKeyDown(Key.Value.MainKey)) return;
            // The area modifier is read apart from the shortcut's own modifiers; with the
            // defaults, LeftShift+G repairs the area and G alone the piece in view.
            bool area = Input.GetKey(AreaModifier.Value);
            foreach (KeyCode mod in Key.Value.Modifiers)
                if (!Input.GetKey(mod)) return; // the shortcut's modifiers must be held too
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || BlockedByUi()) return;
            try
            {
                ItemDrop.ItemData hammer = FindHammer(p);
                if (hammer == null) { p.Message(MessageHud.MessageType.Center, "You need a Hammer to repair."); return; }
                if (area)
                {
                    RepairArea(p, hammer);
                    return;
                }
                RepairLookedAt(p, hammer);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Repair Hotkey: " + e.Message);
            }
        }

        private static bool BlockedByUi()
        {
            try
            {
                // Any of these screens being open suppresses the hotkey, so typing in chat or
                // using menus does not trigger repairs.
                if (global::Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible()
                    || TextInput.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible())
                    return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            }
            catch { }
            // If a check throws, the empty catch falls through to here and the hotkey counts as
            // unblocked.
            return false;
        }

        private static ItemDrop.ItemData FindHammer(Player p)
        {
            // The vanilla hammer first, then any item with build pieces whose name contains "hammer".
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it != null && it.m_shared != null && it.m_shared.m_buildPieces != null
                    && it.m_shared.m_name == "$item_hammer") return it;
            // This second pass runs only when no vanilla hammer was found, so the vanilla one wins
            // even if another hammer sits earlier in the inventory; the name match ignores case.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it != null && it.m_shared != null && it.m_shared.m_buildPieces != null
                    && it.m_shared.m_name.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) >= 0) return it;
            return null;
        }

        private static void RepairLookedAt(Player p, ItemDrop.ItemData hammer)
        {
            WearNTear target = LookedAt(p);
            if (target == null) { p.Message(MessageHud.MessageType.Center, "Look at a building piece to repair it."); return; }
            Piece piece = target.GetComponent<Piece>();
            string name = piece != null ? piece.m_name : target.name;
            string blocked = CantRepair(p, target, piece);
            if (blocked != null) { p.Message(MessageHud.MessageType.Center, blocked); return; }
            // A false result is taken to mean the piece needs no repair, hence the message in the
            // else branch.
            if (target.Repair())
            {
                Effect(p, hammer, target, piece);
                p.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_repaired", new string[] { name }));
            }
            else
                p.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(name) + " " + Localization.instance.Localize("$msg_doesnotneedrepair"));
        }

        // Repair every damaged piece within the configured radius.
        private static void RepairArea(Player p, ItemDrop.ItemData hammer)
        {
            int done = 0, blocked = 0;
            string why = null;
            // A piece with several colliders is returned once per collider by the sphere query;
            // the set makes each piece count once.
            System.Collections.Generic.HashSet<WearNTear> seen = new System.Collections.Generic.HashSet<WearNTear>();
            foreach (Collider c in Physics.OverlapSphere(p.transform.position, AreaRadius.Value))
            {
                WearNTear w = c != null ? c.GetComponentInParent<WearNTear>() : null;
                // Pieces at 99.9% health or more are skipped before any checks, so they count as
                // neither repaired nor blocked.
                if (w == null || !seen.Add(w) || w.GetHealthPercentage() >= 0.999f) continue;
                Piece pc = w.GetComponent<Piece>();
                string b = CantRepair(p, w, pc);
                // Only the last blocking reason is kept, and it is the one shown in the summary.
                if (b != null) { blocked++; why = b; continue; }
                if (w.Repair())
                {
                    done++;
                    // Effects are played for the first 20 repairs only; the rest are repaired
                    // without one.
                    if (done <= 20) Effect(p, hammer, w, pc);
                }
            }
            if (done > 0)
                p.Message(MessageHud.MessageType.Center, "Repaired " + done + " piece" + (done == 1 ? "" : "s") + (blocked > 0 ? " (" + blocked + " skipped: " + why + ")" : "") + ".");
            else if (blocked > 0)
                p.Message(MessageHud.MessageType.Center, "Nothing repaired: " + why);
            else
                p.Message(MessageHud.MessageType.Center, "Nothing nearby needs repair.");
        }

        // Ward check and the hammer's crafting-station rule, without opening the UI.
        private static string CantRepair(Player p, WearNTear w, Piece pc)
        {
            // Returns null when repair is allowed, otherwise the message to show; the ward test
            // uses the piece's own position with zero radius.
            if (!PrivateArea.CheckAccess(w.transform.position, 0f, false, false))
                return "A ward blocks you here.";
            if (pc != null)
            {
                bool ok = true;
                // Player's private CheckCanRemovePiece supplies the station rule through
                // reflection; if that call fails the piece is allowed, so a failed lookup does not
                // block every repair.
                try { ok = Traverse.Create(p).Method("CheckCanRemovePiece", new object[] { pc }).GetValue<bool>(); }
                catch { ok = true; }
                if (!ok) return "Needs its crafting station nearby.";
            }
            return null;
        }

        private static void Effect(Player p, ItemDrop.ItemData hammer, WearNTear w, Piece pc)
        {
            try
            {
                // Only the piece's own place effect is played, and any error here is ignored
                // because the effect changes nothing but visuals and sound.
                if (pc != null && pc.m_placeEffect != null)
                    pc.m_placeEffect.Create(w.transform.position, w.transform.rotation, null, 1f, -1, default(ZDOID));
            }
            catch { }
        }

        private static WearNTear LookedAt(Player p)
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return null;
            // The ray runs from the camera to 8 m past the eye, so a third-person camera 4 m
            // behind gets a 12 m ray and the same reach in front of the character.
            float dist = Vector3.Distance(cam.transform.position, p.GetEyePoint()) + 8f;
            RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, dist);
            // RaycastAll returns hits in no set order, so they are sorted nearest first before one
            // is picked.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // The player's own colliders and trigger volumes are passed over so they never
                // stop the ray.
                if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == p || hit.collider.isTrigger) continue;
                WearNTear w = hit.collider.GetComponentInParent<WearNTear>();
                if (w != null) return w;
                return null; // a non-wear solid between the camera and the crosshair (e.g. terrain)
            }
            return null;
        }
    }
}
