/*
 * Sends the mod's routed calls and registers their handlers with a world's ZRoutedRpc. The host is
 * the server peer, and ToAll reaches every peer and this machine too. Toast and Announce carry one
 * line of text that Ui shows.
 */
namespace CaptureTheFlag;

internal static class Net
{
    internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>The server's peer id; 0 while there is no world.</summary>
    internal static long ServerUid => ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0L;

    internal static void ToHost(string rpc, ZPackage p) => ToPeer(ServerUid, rpc, p);

    internal static void ToPeer(long target, string rpc, ZPackage p) => ZRoutedRpc.instance?.InvokeRoutedRPC(target, rpc, p);

    internal static void ToAll(string rpc, ZPackage p) => ToPeer(ZRoutedRpc.Everybody, rpc, p);

    internal static void Toast(long target, string text)
    {
        ZPackage p = new ZPackage();
        p.Write(text);
        ToPeer(target, Ids.RpcToast, p);
    }

    internal static void Announce(string text)
    {
        ZPackage p = new ZPackage();
        p.Write(text);
        ToAll(Ids.RpcWin, p);
    }

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register(Ids.RpcHello, Host.OnHello);
        rpc.Register(Ids.RpcReport, Host.OnReport);
        rpc.Register(Ids.RpcCapture, Host.OnCapture);
        rpc.Register(Ids.RpcPlaceChest, Host.OnPlaceChest);
        rpc.Register(Ids.RpcRemoveChest, Host.OnRemoveChest);
        rpc.Register(Ids.RpcAdmin, Host.OnAdmin);
        rpc.Register(Ids.RpcBossMount, Host.OnBossMount);
        rpc.Register(Ids.RpcCaptureAck, Capture.OnAck);
        rpc.Register(Ids.RpcState, View.OnState);
        rpc.Register(Ids.RpcItems, View.OnItems);
        rpc.Register(Ids.RpcLive, View.OnLive);
        rpc.Register(Ids.RpcDelete, Watcher.OnDelete);
        rpc.Register(Ids.RpcChestEdit, ChestOps.OnEdit);
        rpc.Register(Ids.RpcChestEditDone, ChestOps.OnEditDone);
        rpc.Register(Ids.RpcToast, (sender, p) => Ui.Toast(p.ReadString()));
        rpc.Register(Ids.RpcWin, (sender, p) => Ui.Announce(p.ReadString()));
    }
}
