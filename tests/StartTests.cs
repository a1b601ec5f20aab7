/*
 * Starts a hosting world and checks that loading registers the flag items, both team chests on the
 * hammer, the state prefab and the Hildir chest settings. It also checks that the host wrote its
 * record to the state object and that this machine received the host's state and item list.
 */
using System.Linq;
using CaptureTheFlag;
using Jotunn.Managers;
using Xunit;

public class StartTests : WorldTest
{
    [Fact]
    public void Loading_registers_the_content_and_handlers_and_the_host_makes_the_record()
    {
        Start();

        Assert.NotNull(ObjectDB.instance.GetItemPrefab(Ids.RedFlag));
        Assert.NotNull(ObjectDB.instance.GetItemPrefab(Ids.BlueFlag));
        var hammer = PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Select(p => p.name).ToList();
        Assert.Contains(Ids.RedChest, hammer);
        Assert.Contains(Ids.BlueChest, hammer);
        Assert.NotNull(ZNetScene.instance.GetPrefab(Ids.StatePrefab));
        var brass = ObjectDB.instance.GetItemPrefab(Ids.Brass).GetComponent<ItemDrop>();
        // The Brass chest drop doesn't auto-destroy, and its stack size of 1 makes each chest a
        // single item.
        Assert.False(brass.m_autoDestroy);
        Assert.Equal(1, brass.m_itemData.m_shared.m_maxStackSize);

        // The record is on the world-state object, and the host's state and item list reached
        // this machine through the registered handlers.
        Assert.True(Host.Ready);
        Assert.Contains(WorldOps.ZdosNear(UnityEngine.Vector3.zero),
            z => z.GetPrefab() == WorldOps.Hash(Ids.StatePrefab) && z.GetByteArray(Ids.ZdoState) != null);
        Assert.True(View.Synced);
        // 32 is the win target shown as "First to 32" on the score panel.
        Assert.Equal(32, View.Values.WinTarget);
    }
}
