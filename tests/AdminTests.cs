/*
 * Exercises the admin controls: building and removing team chests with the hammer or by RPC, the
 * F8 panel and its buttons, adding flags and resetting the match. Each test starts a world through
 * Start, advances it with Engine.Run or Engine.Frame, then checks Messages, the host's Ledger, the
 * client's View and the scene. Panel queues typed text and a click in the GUI stub so the next
 * frame's OnGUI pass consumes them. Ask packs arguments into a ZPackage by type, delivers it as a
 * call from a given peer and returns the last toast sent back to that peer.
 */
using System.Linq;
using CaptureTheFlag;
using UnityEngine;
using Xunit;

public class AdminTests : WorldTest
{
    [Fact]
    public void An_admin_builds_a_team_chest_with_the_hammer_and_removes_it_with_its_contents()
    {
        Player player = Start();
        // The call itself is expected to return false; the chest and its "placed" message only
        // appear after the following Engine.Run, so placement is judged by its effects.
        Assert.False(player.PlacePiece(Hammer(Ids.RedChest), RedSpot, Quaternion.identity));
        Engine.Run(0.5f);
        Assert.Equal("Red Team Chest placed.", Messages.Last());
        Container chest = TeamChests.FindLoaded(Side.Red);
        Assert.Equal(RedSpot, chest.transform.position);
        // Exactly one ZDO with the red chest's prefab hash near RedSpot, so placement leaves no
        // duplicate network object behind.
        Assert.Single(WorldOps.ZdosNear(RedSpot), z => z.GetPrefab() == WorldOps.Hash(Ids.RedChest));
        // Gives the chest contents so the removal below has a flag to spill.
        Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        Engine.Run(0.5f);

        Assert.False(player.RemovePiece(chest.GetComponent<Piece>()));
        Engine.Run(0.5f);
        Assert.Equal("Red Team Chest removed.", Messages.Last());
        // Compared with == so that a destroyed chest counts as null even though the C# reference
        // is still set.
        Assert.True(chest == null);
        Assert.False(View.Chests[0].Exists);
        // The flag that sat in the chest must now lie on the ground within 2 units of the old
        // chest spot and exist as a real ItemDrop carrying the same id.
        TrackedItem flag = Host.Ledger.Items.Values.Single();
        Assert.Equal(ItemState.Ground, flag.State);
        Assert.True((flag.Pos - RedSpot).magnitude < 2f);
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => ItemIds.GetId(d.m_itemData) == flag.Id);
    }

    [Fact]
    public void Only_admins_build_and_remove_team_chests_and_a_second_one_is_refused()
    {
        Start();
        ZNet.instance.AddPeer(300, 3, RedSpot);
        ZNet.instance.AddPeer(400, 4, RedSpot, admin: true);

        // Peer 300 is a plain player and peer 400 an admin; the same requests give different
        // answers.
        Assert.Equal("Only a server admin can build a team chest.", Ask(300, Ids.RpcPlaceChest, Side.Red, RedSpot));
        Assert.Equal("Red Team Chest placed.", Ask(400, Ids.RpcPlaceChest, Side.Red, RedSpot));
        // A second red chest is refused even at a different spot; Ask writes a Vector3 followed by
        // an identity rotation.
        Assert.Equal("The Red Team Chest already exists. Remove it first.", Ask(400, Ids.RpcPlaceChest, Side.Red, BlueSpot));
        Assert.Equal("Only a server admin can remove a team chest.", Ask(300, Ids.RpcRemoveChest, Side.Red));
        // The refused removal left the red chest record (index 0) in place.
        Assert.True(Host.Ledger.Chests[0].Exists);
        Assert.Equal("Admin panel is only available to server admins.", Ask(300, Ids.RpcAdmin, AdminOp.Reset, Side.Red, 0));
    }

    [Fact]
    public void A_team_chest_made_another_way_stays_only_at_the_recorded_spot()
    {
        Start();
        // The ledger records the blue chest (index 1) at BlueSpot, then two blue chests are
        // spawned, one there and one at RedSpot.
        Host.Ledger.Chests[1] = new ChestRecord { Exists = true, Pos = BlueSpot, Rot = Quaternion.identity };
        GameObject prefab = ZNetScene.instance.GetPrefab(Ids.BlueChest);
        GameObject kept = Object.Instantiate(prefab, BlueSpot, Quaternion.identity);
        GameObject stray = Object.Instantiate(prefab, RedSpot, Quaternion.identity);
        Engine.Run(0.5f);

        // Only the copy away from the recorded spot is destroyed and logged; the kept one is
        // tagged "blue" and becomes the loaded Blue chest.
        Assert.True(stray == null);
        Assert.Contains("Removing a Blue Team Chest that wasn't placed through the admin build", Log.ToString());
        Assert.Equal("blue", kept.GetComponent<ZNetView>().GetZDO().GetString(Ids.ZdoTeam));
        Assert.Equal(kept.GetComponent<Container>(), TeamChests.FindLoaded(Side.Blue));
    }

    [Fact]
    public void The_admin_key_opens_the_panel_whose_buttons_reach_the_host()
    {
        Player player = Start();
        BuildChest(Side.Red, RedSpot);

        // Opening the panel frees the cursor and stops the player from taking input.
        ZInput.Press(KeyCode.F8);
        Engine.Frame(0.05f);
        Assert.True(Ui.AdminOpen);
        Assert.True(Cursor.visible);
        Assert.False(player.TakeInput());

        // The typed delta is read by the text field drawn in the same pass as the Adjust button
        // click.
        Panel("Adjust Red", "5");
        Panel("Adjust Blue", "-2");
        Assert.Equal((5, -2), (View.RedAdmin, View.BlueAdmin));
        // Text that is not a number adjusts the score by 0 rather than failing.
        Panel("Adjust Red", "five");
        Assert.Equal("Red adjusted by 0.", Messages.Last());
        Panel("Add Red flag");
        Assert.Equal("Added a red flag to the Red Team Chest.", Messages.Last());
        Assert.Single(TeamChests.FindLoaded(Side.Red).GetInventory().GetAllItems());

        // Reset needs two clicks; Cancel after the first leaves the scores unchanged.
        Panel("Reset match...");
        Panel("Cancel");
        Assert.Equal(5, View.RedAdmin);
        Panel("Reset match...");
        Panel("Confirm reset");
        Assert.Equal((0, 0), (View.RedAdmin, View.BlueAdmin));
        // The red flag added above counts as the one flag sent home.
        Assert.Equal("Match reset. Removed 0 Hildir chest(s); 1 flag(s) home.", Messages.Last());

        // A second F8 closes the panel, locks the cursor again and gives input back to the player.
        ZInput.Press(KeyCode.F8);
        Engine.Frame(0.05f);
        Assert.False(Ui.AdminOpen);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.True(player.TakeInput());
    }

    [Fact]
    public void Others_pressing_the_admin_key_are_told_the_panel_is_for_admins()
    {
        // On a client without admin rights, two frames are run before the notice is expected in
        // the drawn text; three seconds later it is gone.
        Start(server: false, admin: false);
        ZInput.Press(KeyCode.F8);
        Engine.Frame(0.05f);
        Engine.Frame(0.05f);
        Assert.False(Ui.AdminOpen);
        Assert.Contains("The Capture the Flag admin panel is only for server admins.", GUI.Drawn);
        Engine.Run(3f);
        Assert.DoesNotContain("The Capture the Flag admin panel is only for server admins.", GUI.Drawn);
    }

    [Fact]
    public void A_flag_is_added_only_to_a_team_chest_that_exists_and_has_room()
    {
        Start();
        Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        Assert.Equal("The Red Team Chest doesn't exist. Build it first.", Messages.Last());

        BuildChest(Side.Red, RedSpot);
        Inventory inv = TeamChests.FindLoaded(Side.Red).GetInventory();
        while (inv.GetEmptySlots() > 0) inv.AddItem(Vanilla("CapeLinen"));
        Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        Assert.Equal("The Red Team Chest is full.", Messages.Last());
        // A refused add must not leave a tracked item in the ledger.
        Assert.Empty(Host.Ledger.Items);
    }

    [Fact]
    public void A_reset_removes_Hildir_chests_and_leaves_a_flag_whose_home_chest_is_missing()
    {
        Player player = Start();
        BuildChest(Side.Blue, BlueSpot);
        // The blue flag is added, then its chest removed, so the flag lies on the ground with no
        // home chest; the dropped brass item becomes the second tracked item.
        Admin.Request(AdminOp.AddFlag, Side.Blue, 0);
        Engine.Run(0.5f);
        player.RemovePiece(TeamChests.FindLoaded(Side.Blue).GetComponent<Piece>());
        ItemDrop.DropItem(Vanilla(Ids.Brass), 1, RedSpot, Quaternion.identity);
        Engine.Run(1f);
        Assert.Equal(2, Host.Ledger.Items.Count);

        Admin.Request(AdminOp.Reset, Side.Red, 0);
        Engine.Run(0.5f);
        // The reset removes the one brass Hildir chest and leaves the flag where it is.
        Assert.Equal("Match reset. Removed 1 Hildir chest(s); 0 flag(s) home, 1 left where they are (home chest missing).", Messages.Last());
        Assert.Equal(ItemState.Ground, Host.Ledger.Items.Values.Single().State);
        Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => ItemIds.KindOf(d.m_itemData) == Kind.Brass);
    }

    /// <summary>
    /// Type and Click only queue input; GUI.BeginPass moves the queues into the current pass, so
    /// the frame run here is what delivers them. The typed text goes to the first text field drawn.
    /// </summary>
    private static void Panel(string button, string delta = null)
    {
        if (delta != null) GUI.Type(delta);
        GUI.Click(button);
        Engine.Frame(0.05f);
    }

    /// <summary>A remote peer's call to the host; returns what the host told that peer.</summary>
    private static string Ask(long peer, string rpc, params object[] values)
    {
        // Side and AdminOp values are written as single bytes, a Vector3 is followed by an
        // identity rotation, and anything else is unboxed as an int, which throws if the value is
        // not an int.
        ZPackage p = new ZPackage();
        foreach (object v in values)
        {
            if (v is Side s) p.Write((byte)s);
            else if (v is AdminOp op) p.Write((byte)op);
            else if (v is Vector3 pos) { p.Write(pos); p.Write(Quaternion.identity); }
            else p.Write((int)v);
        }
        // Clearing Sent first makes the Last lookup find only replies to this request; Last throws
        // if the host sent that peer no toast.
        ZRoutedRpc.instance.Sent.Clear();
        ZRoutedRpc.instance.Receive(peer, rpc, p);
        return ZRoutedRpc.instance.Sent.Last(c => c.Target == peer && c.Method == Ids.RpcToast).Package.ReadString();
    }
}
