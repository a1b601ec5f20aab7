/*
 * Covers boss altars that drop brass Hildir chests, and chest edits relayed to whichever peer owns
 * the chest. BossStone builds a stone whose child item stand shares the stone's ZNetView; Trophy
 * registers a trophy prefab in ObjectDB; Mount clones it into the local player's inventory,
 * empties the stand and uses it. Done and Edit build the answer and the request packages field by
 * field, with the operation number first in both. ChestOfGuest gives the red chest's ZDO to peer
 * 300, so host-side edits must be asked of that peer.
 */
using System.Linq;
using CaptureTheFlag;
using UnityEngine;
using Xunit;

public class BossTests : WorldTest
{
    [Fact]
    public void A_trophy_mounted_on_a_boss_stone_near_the_start_drops_one_brass_Hildir_chest()
    {
        Start();
        ItemStand stand = BossStone(new Vector3(20f, 0f, 0f));
        GameObject trophy = Trophy("TrophyTroll");
        Engine.Run(0.2f);

        Mount(stand, trophy);
        TrackedItem brass = Host.Ledger.Items.Values.Single();
        Assert.Equal((Kind.Brass, ItemState.Ground), (brass.Kind, brass.State));
        // The brass item lands at the altar's x with y 0.25 and z 3.5, not on the altar itself.
        Assert.Equal(new Vector3(20f, 0.25f, 3.5f), brass.Pos);
        Assert.Contains("Dropped a brass Hildir chest for TrophyTroll at the starting circle.", Log.ToString());

        // Mounting the same trophy again, and an RPC with a different key but the same altar and
        // trophy name, both leave a single tracked item. The RPC fields are a key string, the
        // altar position, a direction and the trophy name.
        Mount(stand, trophy);
        ZPackage again = new ZPackage();
        again.Write("another key");
        again.Write(new Vector3(20f, 0f, 0f));
        again.Write(Vector3.forward);
        again.Write("TrophyTroll");
        ZRoutedRpc.instance.Receive(World.ServerUid, Ids.RpcBossMount, again);
        Assert.Single(Host.Ledger.Items);
    }

    [Fact]
    public void A_mount_too_far_from_the_start_or_with_no_start_found_is_ignored_and_a_loaded_one_is_not_reported()
    {
        Start();
        GameObject trophy = Trophy("TrophyTroll");
        ItemStand loaded = BossStone(new Vector3(0f, 0f, 30f));
        // This stand already holds a TrophyTroll when the world starts, and it must not be
        // recorded as a mount.
        loaded.m_netViewOverride.GetZDO().Set("item", "TrophyTroll");
        ItemStand far = BossStone(new Vector3(100f, 0f, 0f));
        Engine.Run(0.2f);
        Assert.Empty(Host.Ledger.BossMounts);

        Mount(far, trophy);
        // The far stone is 100 m from the start at the origin, over the 80 m limit.
        Assert.Contains("Boss mount ignored: altar is 100.0 m from the starting circle (limit 80).", Log.ToString());
        // Moving the starting circle to (90, 0, 0) puts the same stone 10 m away, so the mount now
        // drops one item.
        Game.instance.m_StartLocation = "Meadows";
        ZoneSystem.instance.m_locationInstances.Add(new ZoneSystem.LocationInstance { m_name = "Meadows", m_position = new Vector3(90f, 0f, 0f) });
        Mount(far, trophy);
        Assert.Single(Host.Ledger.Items);
        // With a start location name that matches no location instance, the mount is ignored and
        // logged.
        Game.instance.m_StartLocation = "Nowhere";
        Mount(BossStone(new Vector3(-20f, 0f, 0f)), trophy);
        Assert.Contains("Boss mount ignored: the starting circle could not be found.", Log.ToString());
        Assert.Single(Host.Ledger.Items);
    }

    [Fact]
    public void A_stand_takes_what_its_unsupported_list_refuses_its_supported_list_names_or_its_types_allow()
    {
        Start();
        GameObject troll = Trophy("TrophyTroll");
        GameObject deer = Trophy("TrophyDeer");
        GameObject cape = ObjectDB.instance.GetItemPrefab("CapeLinen");
        ItemStand unsupported = BossStone(new Vector3(0f, 0f, 10f));
        unsupported.m_unsupportedItems.Add(troll.GetComponent<ItemDrop>());
        ItemStand supported = BossStone(new Vector3(0f, 0f, 20f));
        supported.m_supportedItems.Add(deer.GetComponent<ItemDrop>());
        ItemStand typed = BossStone(new Vector3(0f, 0f, 30f));
        Engine.Run(0.2f);

        // Troll on the unsupported stand is refused by its list; troll on the supported stand is
        // refused because that list names only the deer; the cape fails the trophy type on the
        // typed stand. Only the two deer mounts remain, recorded in order as "x,y,z:name".
        foreach ((ItemStand stand, GameObject item) in new[] { (unsupported, troll), (supported, troll), (typed, cape), (supported, deer), (unsupported, deer) })
            Mount(stand, item);
        Assert.Equal(new[] { "0,0,20:TrophyDeer", "0,0,10:TrophyDeer" }, Host.Ledger.BossMounts);
    }

    [Fact]
    public void An_edit_of_a_chest_another_peer_owns_is_asked_of_it_and_redone_here_after_five_silent_seconds()
    {
        Container red = ChestOfGuest();

        Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        // The request sent to peer 300 carries the operation number, the chest's ZDOID, the side,
        // the ints 0 and 1, the new flag's id and its kind.
        ZPackage ask = ZRoutedRpc.instance.Sent.Last(c => c.Target == 300 && c.Method == Ids.RpcChestEdit).Package;
        int op = ask.ReadInt();
        Assert.Equal(red.GetComponent<ZNetView>().GetZDO().m_uid, ask.ReadZDOID());
        Assert.Equal((Side.Red, 0, 1), ((Side)ask.ReadByte(), ask.ReadInt(), ask.ReadInt()));
        Assert.Equal((Host.Ledger.Items.Keys.Single(), Kind.RedFlag), (ask.ReadString(), (Kind)ask.ReadByte()));
        // Once the owner confirms, the host does not add the flag itself: the local chest stays
        // empty even after six seconds.
        Done(op, true);
        Engine.Run(6f);
        Assert.Empty(red.GetInventory().GetAllItems());

        Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        // With no answer the chest is still empty at 4.5 seconds and holds the flag one second
        // later.
        Engine.Run(4.5f);
        Assert.Empty(red.GetInventory().GetAllItems());
        Engine.Run(1f);
        Assert.Single(red.GetInventory().GetAllItems());
    }

    [Fact]
    public void A_refused_edit_is_redone_here_and_ids_the_owner_could_not_add_go_beside_the_chest()
    {
        Container red = ChestOfGuest();

        Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        // A refusal makes the host apply the edit itself at once.
        Done(LastOp(), false);
        Engine.Run(0.2f);
        Assert.Single(red.GetInventory().GetAllItems());

        // Peer 300 is made owner again so the reset's edit is asked of it.
        red.GetComponent<ZNetView>().GetZDO().SetOwner(300);
        // A red flag tracked as lying on the ground 50 m away, which a reset sends home.
        TrackedItem lying = Host.Ledger.Items["lying"] = new TrackedItem { Id = "lying", Kind = Kind.RedFlag };
        Host.PutOnGround(lying, new Vector3(50f, 0f, 0f), false);
        Admin.Request(AdminOp.Reset, Side.Red, 0);
        // The owner answers ok but lists "lying" as failed, so the host lays that flag beside the
        // red chest instead.
        Done(LastOp(), true, "lying");
        Assert.Equal(ItemState.Ground, lying.State);
        Assert.True((lying.Pos - RedSpot).magnitude < 2f);
        Assert.Contains("The Red Team Chest is full; left Red flag beside it.", Log.ToString());
    }

    [Fact]
    public void The_chests_owner_applies_and_answers_an_edit_and_a_machine_that_does_not_own_it_says_so()
    {
        // On a client, one chest is instantiated here and the other is a ZDO owned by the server.
        Start(server: false);
        Container mine = Object.Instantiate(ZNetScene.instance.GetPrefab(Ids.RedChest), RedSpot, Quaternion.identity).GetComponent<Container>();
        ZDO theirs = ZDOMan.instance.CreateNewZDO(RedSpot, WorldOps.Hash(Ids.BlueChest));
        theirs.SetOwner(World.ServerUid);
        Engine.Run(0.2f);

        // The local chest gets the edit applied, adding the red flag with id "n"; the server-owned
        // one is refused with no failed ids.
        Assert.Equal((true, 0), Edit(7, mine.GetComponent<ZNetView>().GetZDO().m_uid, Side.Red));
        Assert.Equal("n", ItemIds.GetId(mine.GetInventory().GetAllItems().Single()));
        Assert.Equal((false, 0), Edit(8, theirs.m_uid, Side.Blue));
    }

    /// <summary>A boss stone whose item stand shares the stone's ZNetView, as the game builds it.</summary>
    private static ItemStand BossStone(Vector3 at)
    {
        // The stand lives on a child object but uses the stone's ZNetView through
        // m_netViewOverride, so its "item" value is stored on the stone's ZDO.
        GameObject stone = new GameObject("BossStone");
        stone.transform.position = at;
        ZNetView view = stone.AddComponent<ZNetView>();
        BossStone boss = stone.AddComponent<BossStone>();
        GameObject child = new GameObject("itemstand");
        child.transform.SetParent(stone.transform);
        child.transform.position = at;
        ItemStand stand = child.AddComponent<ItemStand>();
        stand.m_netViewOverride = view;
        stand.m_supportedTypes.Add(ItemDrop.ItemData.ItemType.Trophy);
        boss.m_itemStand = stand;
        return stand;
    }

    private static GameObject Trophy(string name)
    {
        GameObject go = new GameObject(name);
        // Marked as a trophy so stands that allow the Trophy type accept it.
        go.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Trophy };
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    private static void Mount(ItemStand stand, GameObject trophy)
    {
        // A clone is mounted so the prefab's own item data is never changed; m_dropPrefab links
        // the clone back to its prefab.
        ItemDrop.ItemData item = trophy.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = trophy;
        Player.m_localPlayer.GetInventory().AddItem(item);
        // Emptying the stand's "item" value lets the same stand be mounted again.
        stand.m_netViewOverride.GetZDO().Set("item", "");
        Engine.Run(0.1f);
        Assert.True(stand.UseItem(Player.m_localPlayer, item));
        Engine.Run(0.2f);
    }

    /// <summary>A world whose Red Team Chest Guest (peer 300) owns.</summary>
    private Container ChestOfGuest()
    {
        Start();
        Container red = BuildChest(Side.Red, RedSpot);
        ZNet.instance.AddPeer(300, 3, RedSpot);
        red.GetComponent<ZNetView>().GetZDO().SetOwner(300);
        return red;
    }

    /// <summary>
    /// Reads the operation number from the last chest edit request sent to anyone.
    /// </summary>
    private static int LastOp() => ZRoutedRpc.instance.Sent.Last(c => c.Method == Ids.RpcChestEdit).Package.ReadInt();

    /// <summary>Guest's answer to an edit the host asked of it.</summary>
    private static void Done(int op, bool ok, params string[] failed)
    {
        // The answer holds the operation number, the ok flag, then a count followed by that many
        // failed item ids.
        ZPackage p = new ZPackage();
        p.Write(op);
        p.Write(ok);
        p.Write(failed.Length);
        foreach (string id in failed) p.Write(id);
        ZRoutedRpc.instance.Receive(300, Ids.RpcChestEditDone, p);
    }

    /// <summary>The server asks this machine to add a red flag "n" to a chest; returns the answer.</summary>
    private static (bool ok, int failed) Edit(int op, ZDOID chest, Side side)
    {
        // The fields mirror the host's request: operation number, chest ZDOID, side byte, the ints
        // 0 and 1, item id "n" and the red flag kind.
        ZPackage p = new ZPackage();
        p.Write(op);
        p.Write(chest);
        p.Write((byte)side);
        p.Write(0);
        p.Write(1);
        p.Write("n");
        p.Write((byte)Kind.RedFlag);
        ZRoutedRpc.instance.Receive(World.ServerUid, Ids.RpcChestEdit, p);
        // The answer must echo the operation number before its ok flag and failed count are
        // returned.
        ZPackage done = ZRoutedRpc.instance.Sent.Last(c => c.Method == Ids.RpcChestEditDone).Package;
        Assert.Equal(op, done.ReadInt());
        return (done.ReadBool(), done.ReadInt());
    }
}
