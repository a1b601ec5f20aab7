/*
 * Sends the local player's capture claims to the host and handles the answer. Request picks one
 * carried flag of the team opposite the chest, marks its id as in flight, and sends the id, the
 * chest side and the player's position. OnAck clears the mark, removes the flag from the inventory
 * on success, and shows the host's message. An id stays blocked until OnAck for it arrives or
 * Clear runs.
 */
using System.Collections.Generic;

namespace CaptureTheFlag
{
    internal static class Capture
    {
        // What we are currently asking the host to score, per flag id, so a flag is
        // not claimed twice while the answer is on its way.
        private static readonly HashSet<string> InFlight = new HashSet<string>();

        internal static void Clear() { InFlight.Clear(); }

        // The local player asked to capture with a chest of the given team.
        internal static void Request(Side chestSide)
        {
            var p = Player.m_localPlayer;
            var inv = p != null ? p.GetInventory() : null;
            if (inv == null) return;

            // The chest belongs to `chestSide`, so the flag is carried by them.
            var carried = Ids.Other(chestSide);

            string id = null;
            // Takes the first matching flag whose id is not already in flight. Skipped flags reset
            // id to null, so if every match is skipped the player is told no flag is carried.
            foreach (var it in inv.GetAllItems())
            {
                var k = ItemIds.KindOf(it);
                if (!Kinds.IsFlag(k) || Kinds.FlagSide(k) != carried) continue;
                id = ItemIds.GetId(it);
                if (id != null && !InFlight.Contains(id)) break;
                id = null;
            }
            if (id == null)
            {
                Ui.Toast(carried == Side.Blue
                    ? "You are not carrying a blue flag."
                    : "You are not carrying a red flag.");
                return;
            }

            InFlight.Add(id);
            var pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write((byte)chestSide);
            pkg.Write(p.transform.position);
            Net.ToHost(Ids.RpcCapture, pkg);
        }

        internal static void OnAck(long sender, ZPackage p)
        {
            string id = p.ReadString();
            bool success = p.ReadBool();
            string message = p.ReadString();

            InFlight.Remove(id);
            if (success)
            {
                // Drop our copy of the captured flag.
                Gate.Bypass++;
                // The bypass counter is raised only around the removal, and finally lowers it even
                // if RemoveIds throws.
                try
                {
                    var inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                    Watcher.RemoveIds(inv, new HashSet<string> { id });
                }
                finally { Gate.Bypass--; }
            }
            Ui.Toast(message);
        }
    }

    /// <summary>
    /// Shift+Use on a team chest asks the host to score a carried flag of the other team, instead
    /// of opening the chest.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Container), "Interact")]
    internal static class ShiftUsePatch
    {
        private static bool Prefix(Container __instance, bool alt, ref bool __result)
        {
            var piece = alt ? __instance.GetComponent<TeamChestPiece>() : null;
            if (piece == null) return true;
            Capture.Request(piece.Side);
            __result = true;
            return false;
        }
    }
}
