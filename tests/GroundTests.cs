/*
 * Tests the lifecycle of tracked items on the ground. It covers ids being assigned to drops and
 * the host keeping or removing them, and which client may destroy a drop and when. It also covers
 * flags returning home after ReturnMinutes, and where items land on death, tombstone, logout and
 * disconnect. Like the other suites it starts a world through WorldTest, seeds Host.Ledger
 * directly and advances time with Engine.Run, sometimes in 0.1-second steps. Lying and Carry build
 * ledger entries that the tests then move through the world.
 */
using System.Linq;
using CaptureTheFlag;
using UnityEngine;
using Xunit;

public class GroundTests : WorldTest
{
    /// <summary>
    /// Used as a drop spot, a peer position and a player position; positions are compared against
    /// it with small tolerances.
    /// </summary>
    private static readonly Vector3 Far = new Vector3(100f, 0f, 100f);

    [Fact]
    public void Ground_items_get_ids_and_the_host_decides_which_stay()
    {
        Start();
        ItemDrop hildir = ItemDrop.DropItem(Vanilla(Ids.Brass), 1, RedSpot, Quaternion.identity);
        ItemDrop idless = ItemDrop.DropItem(Vanilla(Ids.RedFlag), 1, RedSpot, Quaternion.identity);
        ItemDrop ghost = ItemDrop.DropItem(ItemIds.Make(Kind.Bronze, "ghost"), 1, RedSpot, Quaternion.identity);
        // The host knows "unseen" is on the ground but not where, because PosKnown is false.
        Host.Ledger.Items["unseen"] = new TrackedItem { Id = "unseen", Kind = Kind.BlueFlag, State = ItemState.Ground, PosKnown = false };
        Host.BroadcastFullItems(0);
        // Creating the drop at Far lets the host learn the position, so PosKnown turns true with
        // Pos equal to Far.
        WorldOps.CreateGroundItem(Kind.BlueFlag, "unseen", Far);
        Engine.Run(1f);

        Assert.Equal(ItemState.Ground, Host.Ledger.Items[ItemIds.GetId(hildir.m_itemData)].State);
        // Unity's overloaded == makes a destroyed object compare equal to null, which is how these
        // tests check that a drop was removed.
        Assert.True(idless == null);
        Assert.Contains("Removing a flag without an id.", Log.ToString());
        Assert.Equal((true, Far), (Host.Ledger.Items["unseen"].PosKnown, Host.Ledger.Items["unseen"].Pos));
        Assert.True(ghost != null);
        // The ghost drop survives the first second and is gone after six more.
        Engine.Run(6f);
        Assert.True(ghost == null);
        Assert.Contains("Removing a Bronze chest the host doesn't have on the ground (ghost).", Log.ToString());
    }

    [Fact]
    public void Only_the_owner_destroys_a_drop_and_only_within_its_first_minute()
    {
        Start(server: false);
        ItemDrop old = ItemDrop.DropItem(ItemIds.Make(Kind.Brass, "old"), 1, RedSpot, Quaternion.identity);
        // Running 61 seconds in 0.1-second steps ages "old" past the one-minute window before the
        // other drops exist.
        Engine.Run(61f, 0.1f);
        ItemDrop fresh = ItemDrop.DropItem(ItemIds.Make(Kind.Brass, "fresh"), 1, RedSpot, Quaternion.identity);
        ItemDrop theirs = ItemDrop.DropItem(ItemIds.Make(Kind.Brass, "theirs"), 1, RedSpot, Quaternion.identity);
        // "theirs" and the id-less flag are owned by the server, so this client must leave them
        // alone.
        theirs.GetComponent<ZNetView>().GetZDO().SetOwner(World.ServerUid);
        ItemDrop idless = ItemDrop.DropItem(Vanilla(Ids.RedFlag), 1, RedSpot, Quaternion.identity);
        idless.GetComponent<ZNetView>().GetZDO().SetOwner(World.ServerUid);

        // Once the empty list arrives, the client removes only "fresh", which it owns and which is
        // under a minute old.
        ReceiveEmptyItemList();
        Engine.Run(8f);

        Assert.True(fresh == null);
        Assert.True(old != null);
        Assert.True(theirs != null);
        Assert.True(idless != null);
    }

    [Fact]
    public void A_flag_left_on_the_ground_too_long_goes_home()
    {
        Player player = Start();
        // One return minute means the 91-second run below is long enough for the flag to go home.
        Host.Values.ReturnMinutes = 1f;
        Container red = BuildChest(Side.Red, RedSpot);
        Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        Engine.Run(0.5f);
        player.GetInventory().MoveItemToThis(red.GetInventory(), red.GetInventory().GetAllItems().Single());
        // The player moves to Far before dropping, so the flag lies there.
        player.transform.position = Far;
        Engine.Run(0.5f);
        player.DropItem(player.GetInventory().GetAllItems().Single());
        // The player then walks back, so no one is near the flag while it waits.
        player.transform.position = RedSpot;
        Engine.Run(0.5f);
        TrackedItem flag = Host.Ledger.Items.Values.Single();
        Assert.Equal(ItemState.Ground, flag.State);

        // 91 seconds passes the 60-second limit, and the flag goes back into the red team chest.
        Engine.Run(91f, 0.1f);
        Assert.Equal((ItemState.InTeamChest, Side.Red), (flag.State, flag.ChestSide));
        Assert.Single(red.GetInventory().GetAllItems());
        Assert.Contains("Red flag " + flag.Id + " was on the ground too long and went home.", Log.ToString());
    }

    [Fact]
    public void A_flag_in_a_base_or_near_a_player_stays_and_a_full_home_chest_leaves_one_beside_it()
    {
        Start();
        Host.Values.ReturnMinutes = 1f;
        Container red = BuildChest(Side.Red, RedSpot);
        while (red.GetInventory().GetEmptySlots() > 0) red.GetInventory().AddItem(Vanilla("CapeLinen"));
        // An object with an EffectArea at x=200 marks a base, and the "base" flag lies 5 units
        // from it.
        GameObject ward = new GameObject("guard_stone");
        ward.transform.position = new Vector3(200f, 0f, 0f);
        ward.AddComponent<EffectArea>();
        // The peer stands at z=200, 10 units from the "near" flag.
        ZNet.instance.AddPeer(300, 3, new Vector3(0f, 0f, 200f));
        TrackedItem inBase = Lying("base", new Vector3(205f, 0f, 0f));
        TrackedItem near = Lying("near", new Vector3(0f, 0f, 210f));
        TrackedItem lone = Lying("lone", Far);

        Engine.Run(91f, 0.1f);
        Assert.Equal((ItemState.Ground, ItemState.Ground), (inBase.State, near.State));
        Assert.Equal((new Vector3(205f, 0f, 0f), new Vector3(0f, 0f, 210f)), (inBase.Pos, near.Pos));
        Assert.Equal(ItemState.Ground, lone.State);
        // The lone flag is put beside the full chest, within 2 units of RedSpot, and stays Ground.
        Assert.True((lone.Pos - RedSpot).magnitude < 2f);
        Assert.Contains("The Red Team Chest is full; left Red flag beside it.", Log.ToString());
    }

    [Fact]
    public void Death_and_the_tombstone_drop_tracked_items_at_the_players_feet()
    {
        Player player = Start();
        Carry(player, "a");
        player.GetInventory().AddItem(Vanilla("CapeLinen"));
        // On death the tracked item lands at the player's feet, and the grave keeps only the
        // vanilla cape.
        player.OnDeath();
        Engine.Run(0.5f);
        Assert.Equal(ItemState.Ground, Host.Ledger.Items["a"].State);
        Assert.True((Host.Ledger.Items["a"].Pos - player.transform.position).magnitude < 1f);
        Container grave = Object.FindObjectsOfType<Container>().Single();
        Assert.Equal("CapeLinen", grave.GetInventory().GetAllItems().Single().m_dropPrefab.name);

        Carry(player, "b");
        // Creating a tombstone on its own also drops the tracked item.
        player.CreateTombStone();
        Engine.Run(0.5f);
        Assert.Equal(ItemState.Ground, Host.Ledger.Items["b"].State);
    }

    [Fact]
    public void A_client_logging_out_leaves_its_tracked_items_with_the_host()
    {
        Player player = Start(server: false);
        player.GetInventory().AddItem(ItemIds.Make(Kind.RedFlag, "a"));
        player.GetInventory().AddItem(Vanilla("CapeLinen"));
        Engine.Run(0.5f);
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // Sent is cleared so only messages sent during logout are checked.
        rpc.Sent.Clear();

        World.Stop();
        // The flag leaves the inventory at logout without any report being sent.
        Assert.Equal("CapeLinen", player.GetInventory().GetAllItems().Single().m_dropPrefab.name);
        Assert.Contains("Left 1 tracked item(s) with the host on logout.", Log.ToString());
        Assert.DoesNotContain(rpc.Sent, c => c.Method == Ids.RpcReport);
    }

    [Fact]
    public void The_host_drops_what_a_disconnecting_player_carried_where_they_stood()
    {
        Start();
        ZNetPeer peer = ZNet.instance.AddPeer(300, 3, Far);
        GuestHello(NoItems);
        // "a" is held by 3, the id the peer with uid 300 maps to.
        Host.Ledger.Items["a"] = new TrackedItem { Id = "a", Kind = Kind.BlueFlag, State = ItemState.Carried, Holder = 3 };

        ZNet.instance.Disconnect(peer);
        Engine.Run(0.5f);
        Assert.Equal(ItemState.Ground, Host.Ledger.Items["a"].State);
        // The item is dropped within 1.5 units of where the peer stood.
        Assert.True((Host.Ledger.Items["a"].Pos - Far).magnitude < 1.5f);
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => ItemIds.GetId(d.m_itemData) == "a");
        Assert.Contains("A player left carrying 1 item(s); dropped them where they stood.", Log.ToString());
    }

    /// <summary>A red flag of the match, on the ground at a spot since now.</summary>
    private static TrackedItem Lying(string id, Vector3 at)
    {
        // Only Id and Kind are set here; state and position come from PutOnGround.
        TrackedItem it = Host.Ledger.Items[id] = new TrackedItem { Id = id, Kind = Kind.RedFlag };
        Host.PutOnGround(it, at, false);
        return it;
    }

    /// <summary>The player picks up a fresh Hildir chest from the ground, which the record follows.</summary>
    private static void Carry(Player player, string id)
    {
        // The drop and a Ground record are created together, so the pickup is of a known item and
        // the record turns Carried.
        ItemDrop drop = ItemDrop.DropItem(ItemIds.Make(Kind.Silver, id), 1, player.transform.position, Quaternion.identity);
        Host.Ledger.Items[id] = new TrackedItem { Id = id, Kind = Kind.Silver, State = ItemState.Ground };
        Engine.Run(0.5f);
        player.Pickup(drop);
        Engine.Run(0.5f);
        Assert.Equal(ItemState.Carried, Host.Ledger.Items[id].State);
    }
}
