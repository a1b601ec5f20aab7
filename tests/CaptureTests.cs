/*
 * Tests scoring: shift-using the opposing team chest while holding the other side's flag, the
 * reasons the host gives when refusing a capture, the win target, and score values and item
 * weights read from the config file and sent to clients. Each test starts a world through Start,
 * adjusts the ledger or the config, advances with Engine.Run or Host.Flush, then checks Messages,
 * View, the Ledger and item prefab weights. Capture sends a request from peer 300 and returns the
 * refusal reason from the host's acknowledgement.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CaptureTheFlag;
using UnityEngine;
using Xunit;

public class CaptureTests : WorldTest
{
    [Fact]
    public void Shift_using_the_other_teams_chest_with_its_flag_scores_and_sends_the_flag_home()
    {
        Player player = Start();
        Container red = BuildChest(Side.Red, RedSpot);
        Container blue = BuildChest(Side.Blue, BlueSpot);
        Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        Engine.Run(0.5f);
        // The flag is moved from the red chest into the player's inventory, and the player stands
        // 3 units from the blue chest.
        player.GetInventory().MoveItemToThis(red.GetInventory(), red.GetInventory().GetAllItems().Single());
        player.transform.position = BlueSpot + new Vector3(3f, 0f, 0f);
        Engine.Run(0.5f);

        // The third argument true is the shift use the test name refers to.
        Assert.True(blue.Interact(player, false, true));
        Engine.Run(0.5f);
        Assert.Equal("Captured! 1 point to Blue.", Messages.Last());
        Assert.Equal((1, 1), (View.BlueCaptures, View.Total(Side.Blue)));
        Assert.Empty(player.GetInventory().GetAllItems());
        // A capture puts the flag back in its home chest, which the ledger records as InTeamChest
        // on the Red side.
        Assert.Single(red.GetInventory().GetAllItems());
        Assert.Equal((ItemState.InTeamChest, Side.Red), (Host.Ledger.Items.Values.Single().State, Host.Ledger.Items.Values.Single().ChestSide));

        // A second attempt with an empty inventory is refused.
        blue.Interact(player, false, true);
        Assert.Equal("You are not carrying a red flag.", Messages.Last());
    }

    [Fact]
    public void The_host_answers_every_capture_it_refuses()
    {
        Start();
        BuildChest(Side.Blue, BlueSpot);
        ZNetPeer peer = ZNet.instance.AddPeer(300, 3, BlueSpot);
        // Before the peer's hello the host refuses every capture request.
        Assert.Equal("Capture failed: the host doesn't know you yet. Try again.", Capture("r", Side.Blue));
        GuestHello(NoItems);
        // Items r and b are carried by holder 3, which matches peer 300's second AddPeer value; x
        // is carried by holder 9.
        Host.Ledger.Items["r"] = new TrackedItem { Id = "r", Kind = Kind.RedFlag, State = ItemState.Carried, Holder = 3 };
        Host.Ledger.Items["b"] = new TrackedItem { Id = "b", Kind = Kind.BlueFlag, State = ItemState.Carried, Holder = 3 };
        Host.Ledger.Items["x"] = new TrackedItem { Id = "x", Kind = Kind.RedFlag, State = ItemState.Carried, Holder = 9 };
        Assert.Equal("That flag isn't part of this match.", Capture("none", Side.Blue));
        Assert.Equal("You are not carrying that flag.", Capture("x", Side.Blue));
        Assert.Equal("Your own flag doesn't score here.", Capture("r", Side.Red));
        // Only the blue chest is built, so a blue flag at the red chest meets an unregistered
        // chest.
        Assert.Equal("That team chest isn't registered.", Capture("b", Side.Red));
        Assert.Equal("That flag's home chest doesn't exist yet.", Capture("r", Side.Blue));
        // Moved away from the blue chest, the same request is now refused for distance instead of
        // the missing home chest, so distance is checked first.
        ZDOMan.instance.GetZDO(peer.m_characterID).SetPosition(new Vector3(-10f, 0f, 20f));
        Assert.Equal("You are too far from that chest.", Capture("r", Side.Blue));
        Assert.Equal((0, 0), (Host.Ledger.RedCaptures, Host.Ledger.BlueCaptures));
    }

    [Fact]
    public void Reaching_the_win_target_is_announced_once_and_play_continues()
    {
        Start();
        Host.Values.WinTarget = 5;
        // Blue's adjustment reaches the target of 5 first, so the announcement reads 0 to 6, and
        // Red's later 9 does not change the winner.
        Admin.Request(AdminOp.Adjust, Side.Blue, 6);
        Admin.Request(AdminOp.Adjust, Side.Red, 9);
        Engine.Run(0.5f);

        Assert.Single(Messages, "Blue wins! 0 to 6. Play continues.");
        Assert.Equal(1, View.Winner);
        Assert.Equal(9, View.RedAdmin);
    }

    [Fact]
    public void When_both_sides_reach_the_target_together_the_higher_total_wins_and_Red_on_equal()
    {
        Start();
        Host.Values.WinTarget = 5;
        // Each case sets the winner back to -1, sets both admin scores and flushes. In the
        // expected winners 0 is Red and 1 is Blue: 6 to 7 goes to Blue, 7 to 6 to Red, and 6 to 6
        // to Red.
        foreach ((int red, int blue, int winner) in new[] { (6, 7, 1), (7, 6, 0), (6, 6, 0) })
        {
            Host.Ledger.Winner = -1;
            Host.Ledger.RedAdmin = red;
            Host.Ledger.BlueAdmin = blue;
            Host.MarkChanged();
            Host.Flush();
            Assert.Equal(winner, Host.Ledger.Winner);
        }
    }

    [Fact]
    public void Values_and_weights_come_from_the_config_file_and_a_change_on_the_host_reaches_everyone()
    {
        Start();
        ZNet.instance.AddPeer(300, 3, Vector3.zero);
        // Default weights before the config is edited.
        Assert.Equal(50f, Weight(Ids.RedFlag));
        Assert.Equal(30f, Weight(Ids.Brass));
        string file = Plugin.Instance.Config.ConfigFilePath;
        // The original text is kept so the finally block can restore it even when an assertion
        // fails.
        string defaults = File.ReadAllText(file);
        try
        {
            string text = defaults;
            foreach ((string key, string value) in new[] { ("WinTarget", "10"), ("UseVanillaWeights", "false"), ("RedFlagWeight", "12"), ("BrassWeight", "7") })
                text = Regex.Replace(text, "(?m)^" + key + " = .*$", key + " = " + value);
            File.WriteAllText(file, text);
            Plugin.Instance.Config.Reload();
            Engine.Run(0.5f);

            Assert.Contains("First to 10", GUI.Drawn.Single(d => d.StartsWith("Points")));
            Assert.Equal((12f, 7f), (Weight(Ids.RedFlag), Weight(Ids.Brass)));
            // The RpcState package sent to peer 300 starts with the new score values.
            ScoreValues sent = ScoreValues.Read(ZRoutedRpc.instance.Sent.Last(c => c.Target == 300 && c.Method == Ids.RpcState).Package);
            Assert.Equal((10, 12f, 7f), (sent.WinTarget, sent.RedWeight, sent.BrassWeight));
        }
        finally
        {
            File.WriteAllText(file, defaults);
            Plugin.Instance.Config.Reload();
            Engine.Run(0.5f);
        }
        // After the restore the brass weight is back at its default of 30.
        Assert.Equal(30f, Weight(Ids.Brass));
    }

    [Fact]
    public void A_client_applies_the_weights_the_host_sends_to_its_items_and_its_players_load()
    {
        Player player = Start(server: false);
        player.GetInventory().AddItem(ItemIds.Make(Kind.RedFlag, "a"));
        ScoreValues values = new ScoreValues { RedWeight = 3f, BlueWeight = 4f, BrassWeight = 5f, SilverWeight = 6f, BronzeWeight = 8f };
        ZPackage state = new ZPackage();
        values.Write(state);
        // After the score values the package holds seven zero ints, then two pairs of a false flag
        // and a zero vector.
        for (int i = 0; i < 7; i++) state.Write(0);
        for (int i = 0; i < 2; i++)
        {
            state.Write(false);
            state.Write(Vector3.zero);
        }
        try
        {
            ZRoutedRpc.instance.Receive(World.ServerUid, Ids.RpcState, state);
            Assert.Equal((3f, 4f, 6f), (Weight(Ids.RedFlag), Weight(Ids.BlueFlag), Weight(Ids.Silver)));
            // The only item is one red flag, so the new weight of 3 is the whole load.
            Assert.Equal(3f, player.GetInventory().GetTotalWeight());
        }
        finally
        {
            // Weights are restored here because they live on shared prefabs that later tests read.
            Content.ApplyWeights(50f, 50f, 30f, 40f, 50f);
        }
    }

    private static float Weight(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_weight;

    /// <summary>Guest's capture request with a flag at a chest; returns the host's answer.</summary>
    private static string Capture(string id, Side chest)
    {
        // The request carries the flag id, the chest's side as a byte and a zero position.
        ZPackage p = new ZPackage();
        p.Write(id);
        p.Write((byte)chest);
        p.Write(Vector3.zero);
        ZRoutedRpc.instance.Receive(300, Ids.RpcCapture, p);
        // The acknowledgement echoes the flag id and then a success flag, which must be false
        // because every case here is a refusal, followed by the reason.
        ZPackage ack = ZRoutedRpc.instance.Sent.Last(c => c.Target == 300 && c.Method == Ids.RpcCaptureAck).Package;
        Assert.Equal(id, ack.ReadString());
        Assert.False(ack.ReadBool());
        return ack.ReadString();
    }
}
