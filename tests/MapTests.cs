/*
 * Checks what the screen shows from the host's state. It covers the score panel's text and
 * position under the minimap, after the minimap's rect is zeroed, and with the large map open. It
 * also covers the minimap pins for team chests, ground items and carried flags. Panel takes the
 * first drawn string that starts with "Points" and pairs it with the matching entry in
 * GUI.DrawnAt. Pins reads the minimap's pin list through Private.
 */
using System.Collections.Generic;
using System.Linq;
using CaptureTheFlag;
using UnityEngine;
using Xunit;

public class MapTests : WorldTest
{
    [Fact]
    public void The_score_panel_shows_the_hosts_totals_under_the_minimap_or_at_the_top_while_the_map_is_open()
    {
        Start();
        // Adjusting Blue by 3 shows up as "Events 3" on Blue's breakdown line and makes Blue's
        // total 3.
        Admin.Request(AdminOp.Adjust, Side.Blue, 3);
        Engine.Frame(0.05f);
        Assert.Equal("Points\nRed Total: 0\nBlue Total: 3\nFirst to 32\ncaptures 0  chests 0  Events 0\ncaptures 0  chests 0  Events 3", Panel().text);
        Assert.Equal((1706f, 264f), Panel().at);

        // Zeroing the small map's rect moves the panel from (1706,264) to (1716,280).
        Minimap.instance.m_mapImageSmall.rectTransform.rect = new Rect(0f, 0f, 0f, 0f);
        Engine.Frame(0.05f);
        Assert.Equal((1716f, 280f), Panel().at);
        // With the large map open, the panel moves to the top at (831,28).
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        Engine.Frame(0.05f);
        Assert.Equal((831f, 28f), Panel().at);

        // Lowering the target to Blue's current 3 and then adjusting by 0 refreshes the panel,
        // which now names Blue the winner.
        Host.Values.WinTarget = 3;
        Admin.Request(AdminOp.Adjust, Side.Blue, 0);
        Engine.Frame(0.05f);
        Assert.Contains("\nWinner: Blue\n", Panel().text);
        // Opening the inventory stops the panel from being drawn.
        InventoryGui.instance.Show(null);
        Engine.Frame(0.05f);
        Assert.DoesNotContain(GUI.Drawn, d => d.StartsWith("Points"));
    }

    [Fact]
    public void Map_pins_mark_team_chests_ground_items_and_carried_flags_that_glide()
    {
        Player player = Start();
        Container red = BuildChest(Side.Red, RedSpot);
        ItemDrop brass = ItemDrop.DropItem(Vanilla(Ids.Brass), 1, new Vector3(30f, 0f, 0f), Quaternion.identity);
        ZNetPeer peer = ZNet.instance.AddPeer(300, 3, new Vector3(0f, 0f, 50f));
        // The flag's record is placed at the peer's position, so its pin starts there.
        Host.Ledger.Items["b"] = new TrackedItem { Id = "b", Kind = Kind.BlueFlag, State = ItemState.Carried, Holder = 3, Pos = new Vector3(0f, 0f, 50f) };
        GuestHello(new[] { ("b", Kind.BlueFlag) });
        Engine.Run(1f);

        // The team chest pin has an empty name, unlike the item pins.
        Assert.Equal(new[] { ("", RedSpot), ("Blue Flag", new Vector3(0f, 0f, 50f)), ("Brass Chest", new Vector3(30f, 0f, 0f)) },
            Pins().Select(p => (p.m_name, p.m_pos)).OrderBy(p => p.m_name));
        // No pin is saved with the map.
        Assert.All(Pins(), p => Assert.False(p.m_save));
        Minimap.PinData chest = Pins().Single(p => p.m_name == "");
        Assert.Equal((new Color(1f, 0.35f, 0.3f), 40f), (chest.m_iconElement.color, chest.m_uiElement.rect.width));
        Minimap.PinData dot = Pins().Single(p => p.m_name == "Brass Chest");
        Assert.Equal((new Color(0.86f, 0.72f, 0.35f), 19.2f), (dot.m_iconElement.color, dot.m_uiElement.rect.width));

        // Moving the peer's character 10 units makes the flag pin glide: after 0.55 seconds it
        // lies strictly between 50 and 60, and after 2 more seconds it is exactly at 60.
        ZDOMan.instance.GetZDO(peer.m_characterID).SetPosition(new Vector3(0f, 0f, 60f));
        Engine.Run(0.55f);
        float z = Flag().m_pos.z;
        Assert.InRange(z, 50.01f, 59.99f);
        Engine.Run(2f);
        Assert.Equal(new Vector3(0f, 0f, 60f), Flag().m_pos);

        // After the pins are cleared, all three are back within 0.1 seconds.
        Minimap.instance.ClearPins();
        Engine.Run(0.1f);
        Assert.Equal(3, Pins().Count);
        // Once the Brass chest is stored in a team chest, its pin goes away.
        player.Pickup(brass);
        Engine.Run(0.5f);
        red.GetInventory().MoveItemToThis(player.GetInventory(), player.GetInventory().GetAllItems().Single());
        Engine.Run(0.5f);
        Assert.DoesNotContain(Pins(), p => p.m_name == "Brass Chest");
    }

    private static List<Minimap.PinData> Pins() => Private.MapPinList(Minimap.instance);

    private static Minimap.PinData Flag() => Pins().Single(p => p.m_name == "Blue Flag");

    private static (string text, (float, float) at) Panel()
    {
        int i = GUI.Drawn.FindIndex(d => d.StartsWith("Points"));
        return (GUI.Drawn[i], (GUI.DrawnAt[i].x, GUI.DrawnAt[i].y));
    }
}
