/*
 * Holds one tracked item as the ledger stores it; Ledger.Write and Read handle every field in a
 * fixed order, so a new field must be added to both.
 */
using UnityEngine;

namespace CaptureTheFlag;

/// <summary>A host-side record of one flag or Hildir chest: its ID, state, and where it was last seen.</summary>
internal sealed class TrackedItem
{
    public string Id;
    public Kind Kind;
    public ItemState State;
    public long Holder; // Peer UID while Carried; 0 otherwise.
    public string HolderName = "";
    public Side ChestSide; // Owner while InTeamChest.
    public Vector3 Pos; // Position while Ground or InTeamChest.
    public bool PosKnown = true;
    public double DroppedAt; // Host clock.
    public bool InBase;
}
