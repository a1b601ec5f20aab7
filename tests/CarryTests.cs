/*
 * Checks how tracked flags and Hildir chests are reconciled between the host's record, joining
 * clients, inventories and chests. Each test starts a world through WorldTest and may add a peer
 * with AddPeer. It seeds Host.Ledger directly, often through Record, then advances time with
 * Engine.Run. It then checks the record and the RPCs left in ZRoutedRpc.instance.Sent. Deleted
 * decodes a delete message as an int count followed by that many id strings, the same layout the
 * delete test builds by hand.
 */
using System.Collections.Generic;
using System.Linq;
using CaptureTheFlag;
using UnityEngine;
using Xunit;

public class CarryTests : WorldTest
{
    [Fact]
    public void A_joining_player_is_reconciled_with_the_record_and_sent_state_and_items()
    {
        Start();
        // Peer uid 300 appears in ledger records as holder 3, as the second test's assertions
        // show, so records held by 3 belong to this guest.
        ZNet.instance.AddPeer(300, 3, new Vector3(30f, 0f, 0f));
        // "taken" belongs to holder 9, so when the guest also claims it, the host is expected to
        // order it deleted on the guest.
        Record("taken", Kind.RedFlag, 9);
        // "kept" is already held by 3, so the guest's claim matches and only HolderName is filled
        // in from the guest.
        Record("kept", Kind.BlueFlag, 3);
        // "lost" is held by 3 but left out of the hello, so the host should put it on the ground
        // at its recorded position (40,0,0) and spawn a drop there.
        Record("lost", Kind.BlueFlag, 3).Pos = new Vector3(40f, 0f, 0f);

        GuestHello(new[] { ("taken", Kind.RedFlag), ("kept", Kind.BlueFlag) });
        // Half a second lets the host process the hello and send its delete, state and item
        // messages to the guest.
        Engine.Run(0.5f);

        // Only messages addressed to uid 300 count, so broadcasts to other machines don't satisfy
        // the assertions.
        List<ZRoutedRpc.Call> sent = ZRoutedRpc.instance.Sent.Where(c => c.Target == 300).ToList();
        Assert.Equal(new[] { "taken" }, Deleted(sent.Single(c => c.Method == Ids.RpcDelete)));
        Assert.Contains(sent, c => c.Method == Ids.RpcState);
        Assert.True(sent.First(c => c.Method == Ids.RpcItems).Package.ReadBool());
        Assert.Equal("Guest", Host.Ledger.Items["kept"].HolderName);
        Assert.Equal((ItemState.Ground, new Vector3(40f, 0f, 0f)), (Host.Ledger.Items["lost"].State, Host.Ledger.Items["lost"].Pos));
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => ItemIds.GetId(d.m_itemData) == "lost");
    }

    [Fact]
    public void A_Hildir_chest_held_from_before_2_0_is_registered_unless_the_match_was_reset_since()
    {
        Start();
        ZNet.instance.AddPeer(300, 3, Vector3.zero);
        // With ResetSince2 still false, an unregistered Silver chest that the guest reports is
        // adopted as carried by holder 3.
        GuestHello(NoItems, ("old", Kind.Silver));
        Assert.Equal((ItemState.Carried, 3L), (Host.Ledger.Items["old"].State, Host.Ledger.Items["old"].Holder));

        // Once the match has been reset, the same kind of report is refused: nothing is recorded
        // and the id comes back in a delete message.
        Host.Ledger.ResetSince2 = true;
        GuestHello(NoItems, ("older", Kind.Bronze));
        Assert.False(Host.Ledger.Items.ContainsKey("older"));
        Assert.Equal(new[] { "older" }, Deleted(ZRoutedRpc.instance.Sent.Last(c => c.Method == Ids.RpcDelete)));
    }

    [Fact]
    public void A_client_says_hello_again_every_ten_seconds_until_the_item_list_arrives()
    {
        // Runs as a client, so this machine sends hellos instead of answering them.
        Start(server: false);
        // 10.2 seconds covers the hello sent at start plus one repeat at ten seconds, which gives
        // the count of 2.
        Engine.Run(10.2f);
        Assert.Equal(2, Hellos());

        ReceiveEmptyItemList();
        // After the empty list arrives, 11 more seconds pass without a third hello.
        Engine.Run(11f);
        Assert.True(View.Synced);
        Assert.Equal(2, Hellos());
    }

    [Fact]
    public void Picking_up_dropping_storing_and_losing_tracked_items_is_reported_and_recorded()
    {
        Player player = Start();
        Container red = BuildChest(Side.Red, RedSpot);
        Container blue = BuildChest(Side.Blue, BlueSpot);
        // A vanilla Brass chest dropped without an id is given one, and the host records it as
        // Ground within half a second.
        ItemDrop ground = ItemDrop.DropItem(Vanilla(Ids.Brass), 1, RedSpot, Quaternion.identity);
        Engine.Run(0.5f);
        string brass = ItemIds.GetId(ground.m_itemData);
        Assert.Equal(ItemState.Ground, Host.Ledger.Items[brass].State);

        player.Pickup(ground);
        Engine.Run(0.5f);
        // The local player shows up in the record as holder 1.
        Assert.Equal((ItemState.Carried, 1L), (Host.Ledger.Items[brass].State, Host.Ledger.Items[brass].Holder));

        ItemDrop dropped = player.DropItem(player.GetInventory().GetAllItems().Single());
        Engine.Run(0.5f);
        Assert.Equal((ItemState.Ground, dropped.transform.position), (Host.Ledger.Items[brass].State, Host.Ledger.Items[brass].Pos));

        // The earlier drop is found again by the id kept in its custom data.
        player.Pickup(Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_customData.ContainsValue(brass)));
        Engine.Run(0.5f);
        // Storing the item in the red team chest records InTeamChest with ChestSide Red and raises
        // RedStored to 1.
        Assert.True(red.GetInventory().MoveItemToThis(player.GetInventory(), player.GetInventory().GetAllItems().Single()));
        Engine.Run(0.5f);
        Assert.Equal((ItemState.InTeamChest, Side.Red), (Host.Ledger.Items[brass].State, Host.Ledger.Items[brass].ChestSide));
        Assert.Equal(1, View.RedStored);

        // A blue flag taken out of its chest and put into the red one goes home.
        Admin.Request(AdminOp.AddFlag, Side.Blue, 0);
        // AddFlag places a blue flag in the blue team chest, which this test then takes out.
        Engine.Run(0.5f);
        ItemDrop.ItemData flag = blue.GetInventory().GetAllItems().Single();
        player.GetInventory().MoveItemToThis(blue.GetInventory(), flag);
        Engine.Run(0.5f);
        Assert.Equal(ItemState.Carried, Host.Ledger.Items[ItemIds.GetId(flag)].State);
        red.GetInventory().MoveItemToThis(player.GetInventory(), flag);
        Engine.Run(0.5f);
        Assert.Equal((ItemState.InTeamChest, Side.Blue), (Host.Ledger.Items[ItemIds.GetId(flag)].State, Host.Ledger.Items[ItemIds.GetId(flag)].ChestSide));
        // Each chest ends with one item: the returned blue flag in blue, and the brass chest in
        // red.
        Assert.Single(blue.GetInventory().GetAllItems());
        Assert.Single(red.GetInventory().GetAllItems());

        // A Hildir chest that reaches the inventory without an id, then vanishes with no drop.
        player.GetInventory().AddItem(Vanilla(Ids.Silver));
        Engine.Run(0.5f);
        string silver = ItemIds.GetId(player.GetInventory().GetAllItems().Single());
        Assert.Equal((ItemState.Carried, Kind.Silver), (Host.Ledger.Items[silver].State, Host.Ledger.Items[silver].Kind));
        // Removing it with no drop makes the host notice the loss within 1.5 seconds and recreate
        // it on the ground, naming the player in the log.
        player.GetInventory().RemoveItem(player.GetInventory().GetAllItems().Single());
        Engine.Run(1.5f);
        Assert.Equal(ItemState.Ground, Host.Ledger.Items[silver].State);
        Assert.Contains("Silver chest " + silver + " vanished from Admin's game; recreated it on the ground there.", Log.ToString());
    }

    [Fact]
    public void The_hosts_delete_request_removes_the_items_from_the_inventory_owned_team_chests_and_the_ground()
    {
        // Runs as a client that owns an inventory item, a team chest item, a ground drop, and an
        // item "keep" that must survive.
        Player player = Start(server: false);
        GameObject chest = Object.Instantiate(ZNetScene.instance.GetPrefab(Ids.RedChest), RedSpot, Quaternion.identity);
        player.GetInventory().AddItem(ItemIds.Make(Kind.RedFlag, "a"));
        chest.GetComponent<Container>().GetInventory().AddItem(ItemIds.Make(Kind.BlueFlag, "b"));
        player.GetInventory().AddItem(ItemIds.Make(Kind.Brass, "keep"));
        ItemDrop.DropItem(ItemIds.Make(Kind.Bronze, "c"), 1, RedSpot, Quaternion.identity);
        Engine.Run(0.5f);

        // The delete message is an int count followed by the ids; it is received as if it came
        // from World.ServerUid, the host.
        ZPackage delete = new ZPackage();
        delete.Write(3);
        foreach (string id in new[] { "a", "b", "c" }) delete.Write(id);
        ZRoutedRpc.instance.Receive(World.ServerUid, Ids.RpcDelete, delete);
        Engine.Run(0.5f);

        // Only the id missing from the delete list remains, while the chest and the ground are
        // emptied.
        Assert.Equal("keep", ItemIds.GetId(player.GetInventory().GetAllItems().Single()));
        Assert.Empty(chest.GetComponent<Container>().GetInventory().GetAllItems());
        Assert.Empty(Object.FindObjectsOfType<ItemDrop>());
        Assert.Contains("Host removed 3 duplicate or invalid item(s).", Log.ToString());
    }

    [Fact]
    public void Tracked_items_go_only_into_the_players_inventory_and_team_chests_unless_the_mod_moves_them()
    {
        Player player = Start();
        Container red = BuildChest(Side.Red, RedSpot);
        // A vanilla blackmetal chest placed with the hammer is not a team chest.
        player.PlacePiece(Hammer("piece_chest_blackmetal"), BlueSpot, Quaternion.identity);
        Engine.Run(0.5f);
        Container plain = Object.FindObjectsOfType<Container>().Single(c => c != red);
        ItemDrop.ItemData flag = ItemIds.Make(Kind.RedFlag, "f");
        player.GetInventory().AddItem(flag);

        // Moving a tracked flag into the plain chest is refused, and the flag stays in the
        // player's inventory.
        Assert.False(plain.GetInventory().MoveItemToThis(player.GetInventory(), flag));
        Assert.Contains(flag, player.GetInventory().GetAllItems());
        // Untracked items still go into the plain chest.
        Assert.True(plain.GetInventory().AddItem(Vanilla("CapeLinen")));
        Assert.True(red.GetInventory().MoveItemToThis(player.GetInventory(), flag));

        // Each raise of Bypass or LoadDepth is matched by a lowering, so the gate is back in force
        // after each check.
        Gate.Bypass++;
        Assert.True(plain.GetInventory().AddItem(ItemIds.Make(Kind.Brass, "b")));
        Gate.Bypass--;
        Gate.LoadDepth++;
        // With LoadDepth raised, a tracked item is also accepted into a fresh 1x1 inventory.
        Assert.True(new Inventory("ctf", null, 1, 1).AddItem(ItemIds.Make(Kind.Brass, "l")));
        Gate.LoadDepth--;
    }

    [Fact]
    public void The_host_refuses_reports_of_another_players_item_an_unknown_id_and_old_ground_items_after_a_reset()
    {
        Start();
        ZNet.instance.AddPeer(300, 3, Vector3.zero);
        // The guest says hello with no items, so none of the reported ids can be ones it already
        // holds.
        GuestHello(NoItems);
        Record("theirs", Kind.RedFlag, 9);
        Host.Ledger.ResetSince2 = true;

        // Each report record is written as a byte type, an id, a byte kind, a position, a bool and
        // a byte side.
        ZPackage records = new ZPackage();
        foreach ((ReportType type, string id, Kind kind) in new[] { (ReportType.Carried, "theirs", Kind.RedFlag),
                     (ReportType.Carried, "unknown", Kind.BlueFlag), (ReportType.NewGroundOld, "old", Kind.Brass) })
        {
            records.Write((byte)type);
            records.Write(id);
            records.Write((byte)kind);
            records.Write(Vector3.zero);
            records.Write(false);
            records.Write((byte)Side.Red);
        }
        // The outer message is an int followed by all the records packed as one byte array.
        ZPackage report = new ZPackage();
        report.Write(3);
        report.Write(records.GetArray());
        ZRoutedRpc.instance.Receive(300, Ids.RpcReport, report);

        // All three refused ids return in a single delete message, in report order.
        Assert.Equal(new[] { "theirs", "unknown", "old" }, Deleted(ZRoutedRpc.instance.Sent.Last(c => c.Method == Ids.RpcDelete)));
        // The refused claim leaves "theirs" with holder 9, and "unknown" and "old" are never added
        // to the record.
        Assert.Equal(9, Host.Ledger.Items["theirs"].Holder);
        Assert.Equal(new[] { "theirs" }, Host.Ledger.Items.Keys);
    }

    /// <summary>
    /// Overwrites any entry with the same id and returns the new record, so callers can set more
    /// fields, as "lost" does with Pos.
    /// </summary>
    private static TrackedItem Record(string id, Kind kind, long holder) =>
        Host.Ledger.Items[id] = new TrackedItem { Id = id, Kind = kind, State = ItemState.Carried, Holder = holder };

    private static string[] Deleted(ZRoutedRpc.Call delete)
    {
        ZPackage p = delete.Package;
        return Enumerable.Range(0, p.ReadInt()).Select(_ => p.ReadString()).ToArray();
    }

    /// <summary>
    /// Counts every hello sent since the world started, whatever its target.
    /// </summary>
    private static int Hellos() => ZRoutedRpc.instance.Sent.Count(c => c.Method == Ids.RpcHello);
}
