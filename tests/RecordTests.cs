/*
 * Tests how the match record (Ledger) is kept on a world-state ZDO. It covers the Write/Read round
 * trip, refusal of an unknown version, conversion of 1.0 records and adoption of old chests,
 * keeping unreadable bytes aside, repair of a 2.0.0 object and removal of duplicates. StateZdo
 * creates a raw ZDO with a chosen prefab hash, and StateZdos lists the ones with the state prefab
 * near the origin. V1 and OldChest build legacy data by hand in the layouts the loader is expected
 * to accept.
 */
using System.Collections.Generic;
using System.Linq;
using CaptureTheFlag;
using UnityEngine;
using Xunit;

public class RecordTests : WorldTest
{
    [Fact]
    public void A_change_is_saved_with_the_world_and_loaded_at_the_next_start()
    {
        Start();
        BuildChest(Side.Red, new Vector3(10f, 0f, 10f));
        Admin.Request(AdminOp.Adjust, Side.Red, 5);
        Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        Engine.Run(0.5f);
        // Stopping and starting again must reload the adjustment, the flag and the chest.
        World.Stop();

        Start();
        Assert.Contains("Match state loaded: 1 tracked item(s), Red 5, Blue 0.", Log.ToString());
        // Chest record 0 is Red's, as the conversion test also expects.
        Assert.True(View.Chests[0].Exists);
        Container chest = TeamChests.FindLoaded(Side.Red);
        Assert.Equal(Ids.RedFlag, chest.GetInventory().GetAllItems().Single().m_dropPrefab.name);
    }

    [Fact]
    public void A_change_reaches_the_world_state_object_within_ten_seconds()
    {
        Start();
        Admin.Request(AdminOp.Adjust, Side.Blue, 4);
        // 10.5 seconds is enough for the periodic save to write the change to the state object.
        Engine.Run(10.5f);

        Ledger saved = new Ledger();
        Assert.True(saved.Read(StateZdos().Single().GetByteArray(Ids.ZdoState), 0));
        Assert.Equal(4, saved.BlueAdmin);
    }

    [Fact]
    public void The_ledger_reads_back_what_it_wrote_and_refuses_an_unknown_version_untouched()
    {
        // Every field is set away from its default, so the round trip exercises all of them.
        Ledger l = new Ledger { RedCaptures = 3, BlueCaptures = 1, RedAdmin = -2, BlueAdmin = 4, Winner = 1, ResetSince2 = true };
        l.Chests[1] = new ChestRecord { Exists = true, Pos = new Vector3(1f, 2f, 3f), Rot = Quaternion.Euler(0f, 90f, 0f) };
        l.Items["x"] = new TrackedItem
        {
            Id = "x", Kind = Kind.Silver, State = ItemState.Carried, Holder = 42, HolderName = "Ana",
            ChestSide = Side.Blue, Pos = new Vector3(4f, 5f, 6f), PosKnown = false, DroppedAt = 12.5, InBase = true
        };
        l.BossMounts.Add("1,2,3:Trophy");

        Ledger r = new Ledger();
        Assert.True(r.Read(l.Write(), 0));
        // Comparing the two Write outputs shows that every field survived.
        Assert.Equal(l.Write(), r.Write());
        Assert.Equal(-2, r.RedAdmin);
        Assert.Equal(42, r.Items["x"].Holder);

        ZPackage unknown = new ZPackage();
        // A message holding only version 3 is refused, and r's contents stay as they were.
        unknown.Write(3);
        Assert.False(r.Read(unknown.GetArray(), 0));
        Assert.Equal(l.Write(), r.Write());
    }

    [Fact]
    public void A_1_0_record_maps_each_state_and_skips_empty_ids()
    {
        Ledger l = new Ledger { ResetSince2 = true };
        // State codes map as 0 Carried, 1 Ground, 2 InTeamChest and 3 Ground in base; the empty id
        // is skipped, so 5 entries become 4, and 99.0 becomes DroppedAt.
        Assert.True(l.Read(V1(("carried", Side.Blue, 0, 7L), ("", Side.Red, 2, 0L), ("chest", Side.Red, 2, 0L),
            ("base", Side.Blue, 3, 0L), ("lying", Side.Red, 1, 0L)), 99.0));

        Assert.Equal(4, l.Items.Count);
        Assert.Equal((Kind.BlueFlag, ItemState.Carried, 7L), (l.Items["carried"].Kind, l.Items["carried"].State, l.Items["carried"].Holder));
        Assert.Equal((Kind.RedFlag, ItemState.InTeamChest, Side.Red), (l.Items["chest"].Kind, l.Items["chest"].State, l.Items["chest"].ChestSide));
        Assert.Equal((ItemState.Ground, false, 99.0, true), (l.Items["base"].State, l.Items["base"].PosKnown, l.Items["base"].DroppedAt, l.Items["base"].InBase));
        Assert.False(l.Items["lying"].InBase);
        // These are the values V1 writes, 6, 2, -1, 1, -1, read back in order.
        Assert.Equal((6, 2, -1, 1, -1), (l.RedCaptures, l.BlueCaptures, l.RedAdmin, l.BlueAdmin, l.Winner));
        Assert.True(l.Migrated1x);
        // Reading a 1.0 record clears the ResetSince2 flag set above.
        Assert.False(l.ResetSince2);
    }

    [Fact]
    public void Saved_data_that_cannot_be_read_is_kept_aside_and_an_empty_match_starts()
    {
        World.Start(WorldFile);
        // The first 10 bytes of a valid record, so the record cannot be read.
        byte[] broken = new Ledger { RedCaptures = 9 }.Write().Take(10).ToArray();
        StateZdo(WorldOps.Hash(Ids.StatePrefab)).Set(Ids.ZdoState, broken);
        Engine.Run(0.5f);

        ZDO state = StateZdos().Single();
        // The unreadable bytes are kept under their own key while the match starts empty.
        Assert.Equal(broken, state.GetByteArray("ctf_state_unreadable"));
        Assert.Equal(0, Host.Ledger.RedCaptures);
        Assert.Contains("The saved match state could not be read", Log.ToString());
    }

    [Fact]
    public void A_2_0_0_object_is_repaired_and_duplicates_are_removed_keeping_the_fullest()
    {
        World.Start(WorldFile);
        Ledger full = new Ledger { RedAdmin = 3 };
        full.BossMounts.Add("a long enough mount key");
        // A ZDO with prefab 0 holds the fuller record, with a nonzero adjustment and a mount; a
        // proper state object holds an empty one.
        StateZdo(0).Set(Ids.ZdoState, full.Write());
        StateZdo(WorldOps.Hash(Ids.StatePrefab)).Set(Ids.ZdoState, new Ledger().Write());
        Engine.Run(0.5f);

        Assert.Single(StateZdos());
        // The fuller record wins, and only one state object remains.
        Assert.Equal(3, Host.Ledger.RedAdmin);
        Assert.Contains("Repaired the world-state object saved by 2.0.0.", Log.ToString());
        Assert.Contains("Removed 1 duplicate world-state object(s).", Log.ToString());
    }

    [Fact]
    public void A_1_0_record_is_converted_and_its_authorized_team_chest_adopted()
    {
        World.Start(WorldFile);
        StateZdo(WorldOps.Hash(Ids.StatePrefab)).Set(Ids.ZdoState, V1(("old", Side.Red, 2, 0L)));
        // Only the second chest is authorized, and it is the one adopted as Red's chest at
        // (20,0,0).
        OldChest(new Vector3(40f, 0f, 0f), false);
        ZDO chest = OldChest(new Vector3(20f, 0f, 0f), true);
        Engine.Run(0.5f);

        Assert.EndsWith("Red 6, Blue 3 (converted from 1.0.x).", Log.ToString().Split('\n').First(l => l.Contains("Match state loaded")).Trim());
        // The red flag and the Brass chest are registered, while the blue flag and the id-less
        // flag are removed.
        Assert.Contains("2 item(s) registered, 2 invalid flag(s) removed.", Log.ToString());
        Assert.Equal(new Vector3(20f, 0f, 0f), Host.Ledger.Chests[0].Pos);
        Assert.Equal("red", chest.GetString(Ids.ZdoTeam));
        Assert.Equal(new[] { Kind.RedFlag, Kind.Brass }, Host.Ledger.Items.Values.Select(i => i.Kind).OrderBy(k => k));
        Assert.All(Host.Ledger.Items.Values, i => Assert.Equal(ItemState.InTeamChest, i.State));
        // Both items left in the chest now carry ids.
        Inventory stored = WorldOps.ReadChest(Side.Red, chest);
        Assert.Equal(2, stored.GetAllItems().Count);
        Assert.All(stored.GetAllItems(), i => Assert.NotNull(ItemIds.GetId(i)));
        // Migrated1x is false once the conversion has finished.
        Assert.False(Host.Ledger.Migrated1x);
    }

    private static ZDO StateZdo(int prefab) => ZDOMan.instance.CreateNewZDO(Vector3.zero, prefab);

    private static List<ZDO> StateZdos() =>
        WorldOps.ZdosNear(Vector3.zero).Where(z => z.GetPrefab() == WorldOps.Hash(Ids.StatePrefab)).ToList();

    /// <summary>A 1.0 Red Team Chest holding its flag, the other team's, an id-less one and a Hildir chest.</summary>
    private static ZDO OldChest(Vector3 pos, bool authorized)
    {
        ZDO z = ZDOMan.instance.CreateNewZDO(pos, WorldOps.Hash(Ids.RedChest));
        // The chest is made persistent, and it is marked authorized only when asked.
        z.Persistent = true;
        if (authorized) z.Set(Ids.ZdoOldAuthorized, 1);
        Inventory inv = new Inventory("old", null, 8, 4);
        ItemDrop.ItemData idless = ItemIds.Make(Kind.RedFlag, "none");
        // Custom data is cleared on two items so they reach the chest without ids.
        idless.m_customData.Clear();
        ItemDrop.ItemData hildir = ItemIds.Make(Kind.Brass, "none");
        hildir.m_customData.Clear();
        // Bypass lets tracked items into this plain inventory.
        Gate.Bypass++;
        foreach (ItemDrop.ItemData it in new[] { ItemIds.Make(Kind.RedFlag, "old"), ItemIds.Make(Kind.BlueFlag, "blue"), idless, hildir })
            inv.AddItem(it);
        Gate.Bypass--;
        ZPackage p = new ZPackage();
        inv.Save(p);
        // The saved inventory is stored in the ZDO's items field, where the loader reads chest
        // contents.
        z.Set(ZDOVars.s_items, p.GetArray());
        return z;
    }

    /// <summary>A 1.0 ledger: scores Red 6, Blue 2, adjustments -1 and 1, no winner.</summary>
    private static byte[] V1(params (string id, Side side, int state, long holder)[] items)
    {
        ZPackage p = new ZPackage();
        // The layout is version 1, six ints, six floats and six score ints, then a bool and the
        // item count. Each item is written as id, side, state, holder, a double and a bool, and
        // the record ends with one mount key.
        p.Write(1);
        for (int i = 0; i < 6; i++) p.Write(5);
        for (int i = 0; i < 6; i++) p.Write(1f);
        foreach (int v in new[] { 6, 2, -1, 1, -1, 0 }) p.Write(v);
        p.Write(false);
        p.Write(items.Length);
        foreach (var it in items)
        {
            p.Write(it.id);
            p.Write((int)it.side);
            p.Write(it.state);
            p.Write(it.holder);
            p.Write(0.0);
            p.Write(false);
        }
        p.Write(1);
        p.Write("mount");
        return p.GetArray();
    }
}
