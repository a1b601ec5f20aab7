// Loads the plug-in once per test process, as the mod loader does, and gives each test its own
// folder for stand-in worlds. Tests run one at a time: the mod keeps static state, which leaving
// a world resets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using CaptureTheFlag;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class WorldTest : IDisposable
{
    protected static readonly Vector3 RedSpot = new Vector3(10f, 0f, 10f);
    protected static readonly Vector3 BlueSpot = new Vector3(-10f, 0f, 10f);
    protected readonly string Dir = Directory.CreateTempSubdirectory("ctf-test").FullName;
    /// <summary>What was logged during the test.</summary>
    protected readonly StringWriter Log = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    static WorldTest()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("ctf-config").FullName;
        Chainloader.Load(typeof(Plugin).Assembly);
    }

    protected WorldTest() => Console.SetOut(Log);

    protected string WorldFile => Path.Combine(Dir, "world.db");

    /// <summary>Starts a world as the example does and runs it until the mod has settled.</summary>
    protected Player Start(bool server = true, bool admin = true)
    {
        Player player = World.Start(WorldFile, server, admin);
        Engine.Run(0.5f);
        return player;
    }

    protected static List<string> Messages => MessageHud.instance.m_messages;

    protected static Piece Hammer(string name) =>
        PieceManager.Instance.GetPieceTable("Hammer").m_pieces.First(p => p.name == name).GetComponent<Piece>();

    /// <summary>A game item without an id, as the game makes one.</summary>
    protected static ItemDrop.ItemData Vanilla(string prefab)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = go;
        return item;
    }

    /// <summary>Builds a team chest as an admin does and waits for it.</summary>
    private protected static Container BuildChest(Side side, Vector3 at)
    {
        Player.m_localPlayer.PlacePiece(Hammer(Ids.ChestPrefab(side)), at, Quaternion.identity);
        Engine.Run(0.5f);
        return TeamChests.FindLoaded(side);
    }

    private protected static readonly (string, Kind)[] NoItems = new (string, Kind)[0];

    /// <summary>Guest (peer 300, player 3) says hello to the host, naming what they carry.</summary>
    private protected static void GuestHello((string id, Kind kind)[] carried, params (string id, Kind kind)[] hildir)
    {
        ZPackage p = new ZPackage();
        p.Write(3L);
        p.Write("Guest");
        foreach ((string id, Kind kind)[] list in new[] { carried, hildir })
        {
            p.Write(list.Length);
            foreach ((string id, Kind kind) in list)
            {
                p.Write(id);
                p.Write((byte)kind);
            }
        }
        ZRoutedRpc.instance.Receive(300, Ids.RpcHello, p);
    }

    /// <summary>The server sends this client its full item list, which is empty.</summary>
    protected static void ReceiveEmptyItemList()
    {
        ZPackage p = new ZPackage();
        p.Write(true);
        p.Write(0);
        p.Write(0);
        ZRoutedRpc.instance.Receive(World.ServerUid, Ids.RpcItems, p);
    }

    public void Dispose()
    {
        if (ZNet.instance != null) World.Stop(false);
        Console.SetOut(_console);
        Directory.Delete(Dir, true);
    }
}
