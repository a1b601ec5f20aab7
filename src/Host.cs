/*
 * Runs the server side of the match: a Ledger of tracked items, scores and chest records is loaded
 * from one world-state ZDO, changed by peer requests, kept in step with world objects, and saved
 * back. Tick retries TryInit until the game's managers and state prefab exist, then each frame
 * runs chest work, live carrier pins, stranded-flag returns, Flush and a throttled save. Handlers
 * change entries through Change or Forget, which queue ids; Flush sends those deltas, rechecks
 * totals and the winner, and rebroadcasts score state. Peers and PeerOfPlayer, filled by OnHello,
 * link network peers and player ids.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CaptureTheFlag
{
    /// <summary>
    /// The server's brain: owns the ledger, services player requests,
    /// keeps the world consistent with the ledger, saves it.
    /// Clients (including single player) never reach in here; they send
    /// packages and render what comes back.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Reset and TryInit replace this with a new instance rather than clearing it, so code
        /// should read Host.Ledger each time instead of keeping a reference.
        /// </summary>
        internal static Ledger Ledger = new Ledger();
        /// <summary>
        /// Reloaded in TryInit and on any config change once Ready; totals, capture values, the win
        /// target and the flag-return delay all read from it.
        /// </summary>
        internal static ScoreValues Values = new ScoreValues();
        /// <summary>
        /// False until TryInit finishes; most handlers return at once while it is false, and
        /// OnUntaggedChest queues containers in WaitingChests instead of deciding.
        /// </summary>
        internal static bool Ready;

        // peer uid -> who is on it
        private struct PeerPlayer
        {
            public long PlayerId;
            public string Name;
        }

        /// <summary>
        /// Keyed by peer uid. Entries are added only by OnHello and removed per peer in
        /// OnDisconnect, so a sender missing here has not said hello.
        /// </summary>
        private static readonly Dictionary<long, PeerPlayer> Peers =
            new Dictionary<long, PeerPlayer>();
        /// <summary>
        /// Reverse map from player id to the most recent peer uid that said hello for that player;
        /// used to reach a carrier with deletes and to find their character.
        /// </summary>
        private static readonly Dictionary<long, long> PeerOfPlayer =
            new Dictionary<long, long>();
        /// <summary>
        /// Ids changed or removed since the last Flush. Change and Forget keep the two sets
        /// disjoint, so each id goes out only in its latest form.
        /// </summary>
        private static readonly HashSet<string> Changed = new HashSet<string>();
        private static readonly HashSet<string> Removed = new HashSet<string>();

        /// <summary>
        /// The world object whose byte array holds the serialized ledger; null means none could be
        /// found or created, and Save then does nothing.
        /// </summary>
        private static ZDO _stateZdo;
        /// <summary>
        /// _dirty asks Tick to save; _pending tells Flush there is ledger work to send.
        /// </summary>
        private static bool _dirty;
        private static float _saveTimer;
        private static bool _pending;
        /// <summary>
        /// Set when clients need a fresh score-state package even if the totals have not moved,
        /// such as after a config change or a winner.
        /// </summary>
        private static bool _stateDirty;
        /// <summary>
        /// int.MinValue never equals a real total, so the first Flush after a reset always
        /// rebroadcasts state.
        /// </summary>
        private static int _lastRedTotal = int.MinValue;
        private static int _lastBlueTotal = int.MinValue;
        private static float _liveTimer;
        private static float _returnTimer;
        /// <summary>
        /// Reset leaves this alone, so the SettingChanged handler is attached once per process even
        /// when TryInit runs again.
        /// </summary>
        private static bool _configHooked;
        /// <summary>
        /// Containers that woke before Ready; replayed once TryInit has loaded the ledger.
        /// </summary>
        private static readonly List<Container> WaitingChests = new List<Container>();
        /// <summary>
        /// Reused by SendLivePins and cleared at the start of each call.
        /// </summary>
        private static readonly List<TrackedItem> LiveBuffer = new List<TrackedItem>();

        /// <summary>
        /// Network time in seconds, or 0 with no ZNet; DroppedAt stamps and the flag-return wait
        /// both measure against it.
        /// </summary>
        internal static double Now
        {
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }
        }

        /// <summary>
        /// Puts the host back in its not-ready state so the next Tick reruns TryInit; Values, the
        /// timers and the config hook are not touched.
        /// </summary>
        internal static void Reset()
        {
            Ready = false;
            Ledger = new Ledger();
            Peers.Clear();
            PeerOfPlayer.Clear();
            Changed.Clear();
            Removed.Clear();
            WaitingChests.Clear();
            _stateZdo = null;
            _dirty = _stateDirty = false;
            _lastRedTotal = _lastBlueTotal = int.MinValue;
            ChestOps.Reset();
            WorldOps.ForgetChest(Side.Red);
            WorldOps.ForgetChest(Side.Blue);
        }

        // ---- per-frame work (host side) ---------------------------------

        internal static void Tick(float dt)
        {
            // Only the server runs host logic; clients return at once.
            if (!Net.IsServer) return;
            if (!Ready)
            {
                // Retried every frame until the managers and the state prefab exist; Ready stays
                // false until then.
                TryInit();
                if (!Ready) return;
            }

            // Chest work runs first each frame, before pins, returns and Flush.
            ChestOps.Tick();

            _liveTimer += dt;
            // Carried items' pins are refreshed every half second.
            if (_liveTimer >= 0.5f)
            {
                _liveTimer = 0f;
                SendLivePins();
            }

            _returnTimer += dt;
            // Stranded flags are checked every 30 s; how long a flag must wait is
            // Values.ReturnMinutes, checked inside.
            if (_returnTimer >= 30f)
            {
                _returnTimer = 0f;
                CheckFlagReturns();
            }

            Flush();

            // _saveTimer resets only in Save, so it keeps counting while nothing is dirty: after a
            // quiet minute, the next change is saved on the very next tick, while a steady stream
            // of changes saves at most about every 10 s.
            _saveTimer += dt;
            if (_dirty && _saveTimer >= 10f) Save();
        }

        // ---- world state object ------------------------------------------

        /// <summary>
        /// The match state lives on one invisible world-state object, which
        /// needs its prefab registered before it can be found or made.
        /// </summary>
        private static void TryInit()
        {
            // Returns with no side effects while any manager or the state prefab is missing, so
            // the next Tick simply tries again.
            if (ZDOMan.instance == null || ZNetScene.instance == null ||
                ZoneSystem.instance == null || ObjectDB.instance == null) return;
            if (ZNetScene.instance.GetPrefab(Ids.StatePrefab) == null) return;

            Values = ScoreValues.FromConfig();
            // Hooked only once; later TryInit runs only reload Values.
            if (!_configHooked)
            {
                _configHooked = true;
                Plugin.Instance.Config.SettingChanged += delegate(object s, SettingChangedEventArgs e)
                {
                    // Changes made before load are ignored here because TryInit reads the config
                    // itself when it succeeds.
                    if (!Ready) return;
                    Values = ScoreValues.FromConfig();
                    // The next Flush rebroadcasts the new values to clients.
                    _stateDirty = true;
                };
            }

            // Read fills this new instance; if it fails, it is replaced again below so no
            // half-read data survives.
            Ledger = new Ledger();
            _stateZdo = FindStateZdo();
            // If the saved state can't be read, keep a copy of it on the ZDO
            // and start an empty match.
            bool loaded = false;
            if (_stateZdo == null)
            {
                _stateZdo = CreateStateZdo();
                Plugin.LogInfo("Started a new Capture the Flag record for this world.");
            }
            else
            {
                // An existing object with no data, or an empty array, loads as an empty match and
                // no unreadable copy is made.
                byte[] data = _stateZdo.GetByteArray(Ids.ZdoState, null);
                if (data != null && data.Length > 0)
                {
                    // An exception is handled like a false result, since loaded stays false in
                    // both cases.
                    try { loaded = Ledger.Read(data, Now); }
                    catch (Exception e)
                    {
                        Plugin.LogError("Could not read the saved match state: " + e.Message);
                    }
                    if (!loaded)
                    {
                        WorldOps.TakeOwnership(_stateZdo);
                        // The raw bytes go under a separate key; the normal state key is
                        // overwritten by the Save further down.
                        _stateZdo.Set("ctf_state_unreadable", data);
                        Plugin.LogError("The saved match state could not be read; "
                            + "starting fresh. The old data is kept on the world-state "
                            + "object as ctf_state_unreadable.");
                        Ledger = new Ledger();
                    }
                }
            }
            // Only reached if creation gave nothing; Ready is still set so TryInit stops retrying,
            // and Save then returns early on the null object.
            if (_stateZdo == null)
            {
                Plugin.LogError("Could not create the world-state object; "
                    + "Capture the Flag is idle on this world.");
                Ready = true;
                return;
            }

            // Set before the migration and before WaitingChests are replayed; while Ready is
            // false, OnUntaggedChest only queues containers.
            Ready = true;
            // A ledger flagged as converted from 1.0.x gets a single search for old chests, and
            // the flag is cleared so the Save below records the conversion as done.
            bool convert = Ledger.Migrated1x;
            if (convert)
            {
                Migration.FindOldChests();
                Ledger.Migrated1x = false;
            }

            // Item weights from config are applied on every successful load.
            Content.ApplyWeights(Values.RedWeight, Values.BlueWeight,
                                 Values.BrassWeight, Values.SilverWeight,
                                 Values.BronzeWeight);
            Plugin.LogInfo("Match state loaded: " + Ledger.Items.Count + " tracked item(s), Red "
                + Ledger.Total(Side.Red, Values) + ", Blue " + Ledger.Total(Side.Blue, Values)
                + (convert ? " (converted from 1.0.x)" : "") + ".");

            // Writes the loaded, possibly converted, ledger straight back and marks work for
            // Flush.
            MarkChanged();
            Save();
            // Containers that woke up before the ledger was ready (loading
            // from a save) got deferred; handle them now.
            foreach (Container c in WaitingChests)
            {
                if (c != null) TeamChests.OnContainerAwake(c);
            }
            WaitingChests.Clear();
            // Clients get the full state and a full item list right after load; target 0 sends the
            // list to every peer.
            BroadcastState();
            BroadcastFullItems(0L);
        }

        /// <summary>
        /// Scans the ZDOs near the origin, where CreateStateZdo places the object, and keeps one
        /// state object. bestSize starts at -1 so an object with no data is still taken if it is
        /// the only one. Example: sizes 0, 120, 80 in that order: 0 is taken, 120 replaces it and 0
        /// joins unwanted, then 80 joins unwanted. The comparison is strict, so on a tie the first
        /// seen is kept. Every unwanted object is destroyed.
        /// </summary>
        private static ZDO FindStateZdo()
        {
            int needed = WorldOps.Hash(Ids.StatePrefab);
            ZDO best = null;
            int bestSize = -1;
            List<ZDO> unwanted = new List<ZDO>();
            foreach (ZDO z in WorldOps.ZdosNear(Vector3.zero))
            {
                byte[] d = z.GetByteArray(Ids.ZdoState, null);
                int size = d != null ? d.Length : 0;
                // 2.0.0 created a prefab-less ZDO: the game drops those
                // every time it loads.
                if (z.GetPrefab() == 0 && size > 0)
                {
                    // Ownership is taken before the write, as with every ZDO write in this file.
                    WorldOps.TakeOwnership(z);
                    z.SetPrefab(needed);
                    Plugin.LogInfo("Repaired the world-state object saved by 2.0.0.");
                }
                // Only objects of the state prefab count; a repaired object now passes this check.
                if (z.GetPrefab() != needed) continue;
                // Duplicates: the one holding the most data is kept.
                if (size > bestSize)
                {
                    if (best != null) unwanted.Add(best);
                    best = z;
                    bestSize = size;
                }
                else
                {
                    unwanted.Add(z);
                }
            }
            foreach (ZDO z in unwanted) WorldOps.Destroy(z);
            if (unwanted.Count > 0)
            {
                Plugin.LogInfo("Removed " + unwanted.Count + " duplicate world-state object(s).");
            }
            return best;
        }

        private static ZDO CreateStateZdo()
        {
            // Created at the origin, where FindStateZdo searches.
            ZDO z = WorldOps.CreateZdo(WorldOps.Hash(Ids.StatePrefab), Vector3.zero);
            z.Persistent = true;
            z.Distant = true;
            return z;
        }

        internal static void Save()
        {
            // Returns without clearing _dirty when not ready or the object is gone, so Tick tries
            // again on every frame once 10 s have passed.
            if (!Ready || _stateZdo == null || !_stateZdo.IsValid()) return;
            WorldOps.TakeOwnership(_stateZdo);
            _stateZdo.Persistent = true;   // state persists with the world
            _stateZdo.Set(Ids.ZdoState, Ledger.Write());
            _dirty = false;
            _saveTimer = 0f;
        }

        /// <summary>
        /// _dirty requests a save and _pending a Flush; score changes that touch no item call this
        /// directly.
        /// </summary>
        internal static void MarkChanged()
        {
            _dirty = true;
            _pending = true;
        }

        // ---- team chest containers -----------------------------------

        /// <summary>A Red/Blue-tagged container exists. True if it is ours.</summary>
        internal static bool OnUntaggedChest(Container c, Side side, ZDO zdo)
        {
            if (!Ready)
            {
                // woke up during load before our state is ready
                // — decide once state is in
                WaitingChests.Add(c);
                return false;
            }
            ChestRecord rec = Ledger.Chests[(int)side];
            if (rec.Exists && (zdo.GetPosition() - rec.Pos).sqrMagnitude < 4f)
            {
                WorldOps.TakeOwnership(zdo);
                zdo.Set(Ids.ZdoTeam, WorldOps.TagOf(side));
                return true;
            }
            // Nobody should be building these by hand; the admin panel
            // is the only way to make a chest.
            Plugin.LogInfo("Removing a " + Ids.SideName(side) + " Team Chest that wasn't "
                + "placed through the admin build (" + zdo.GetPosition().ToString("0") + ").");
            WorldOps.Destroy(zdo);
            return false;
        }

        // ---- peer protocol ---------------------------------------------

        internal static void OnHello(long sender, ZPackage p)
        {
            if (!Net.IsServer || !Ready) return;
            long pid = p.ReadLong();
            string name = p.ReadString();
            // A repeated hello overwrites this peer's entry, and PeerOfPlayer then points the
            // player at this newest peer.
            Peers[sender] = new PeerPlayer { PlayerId = pid, Name = name };
            PeerOfPlayer[pid] = sender;

            // Reconcile the two inventories the client names: delete
            // duplicates (carried ones lost to another player), continue
            // carried ones we had marked dropped, and recreate anything the
            // ledger thinks this player is still holding but they lost —
            // a death or crash that bypassed the death hooks. Silently
            // leaving those missing would under-count the real total.
            HashSet<string> named = new HashSet<string>();
            List<string> stale = new List<string>();
            // First list: tracked items the client carries. Kept only when the ledger says this
            // same player carries it; unknown ids, and ones the ledger has on the ground, in a
            // chest or with someone else, are told to delete.
            int nc = p.ReadInt();
            for (int i = 0; i < nc; i++)
            {
                string id = p.ReadString();
                p.ReadByte(); // kind; the ledger is authoritative
                named.Add(id);
                TrackedItem it;
                if (Ledger.Items.TryGetValue(id, out it) && it.State == ItemState.Carried
                    && it.Holder == pid)
                {
                    // Only the display name is refreshed; Change sends it to everyone.
                    it.HolderName = name;
                    Change(it);
                }
                else
                {
                    stale.Add(id);
                }
            }
            // Second list: items by kind. An unknown Hildir id is adopted as carried only while no
            // admin reset has happened since 2.0; known ids, non-Hildir kinds and anything after a
            // reset go into the delete list.
            int nh = p.ReadInt();
            for (int i = 0; i < nh; i++)
            {
                string id = p.ReadString();
                Kind kind = (Kind)p.ReadByte();
                named.Add(id);
                if (!Ledger.ResetSince2 && Kinds.IsHildir(kind) && !Ledger.Items.ContainsKey(id))
                {
                    // held since before 2.0 and never registered; register it
                    // as carried by this player.
                    TrackedItem reg = new TrackedItem
                    {
                        Id = id, Kind = kind, State = ItemState.Carried,
                        Holder = pid, HolderName = name,
                        Pos = PlayerPos(pid)
                    };
                    Ledger.Items[id] = reg;
                    Change(reg);
                    Plugin.LogInfo("Registered a pre-2.0 " + Kinds.Label(kind)
                        + " carried by " + name + ".");
                }
                else
                {
                    stale.Add(id);
                }
            }
            // Recreate what the ledger expects them to hold but they lost.
            List<TrackedItem> lost = new List<TrackedItem>();
            foreach (TrackedItem it in Ledger.Items.Values)
            {
                if (it.State == ItemState.Carried && it.Holder == pid && !named.Contains(it.Id))
                    lost.Add(it);
            }
            // named is the union of both lists, so an item is recreated only when the client
            // mentions it in neither. It appears at its last ledger position, which SendLivePins
            // keeps near the carrier while they are online.
            foreach (TrackedItem it in lost)
            {
                PutOnGround(it, it.Pos, false);
                Plugin.LogInfo(name + " joined without " + Kinds.Label(it.Kind)
                    + " " + it.Id + "; recreated it where they last carried it.");
            }

            // One delete package covers every refused id from both lists.
            if (stale.Count > 0)
            {
                SendDelete(sender, stale);
                Plugin.LogInfo("Told " + name + " to delete " + stale.Count + " stale or duplicate item(s).");
            }

            // This peer alone gets the full state and item list; Flush then sends everyone the
            // deltas made above.
            SendState(sender);
            BroadcastFullItems(sender);
            Flush();
        }

        internal static void OnDisconnect(ZNetPeer peer)
        {
            if (!Ready || peer == null) return;
            PeerPlayer pp;
            // Uses the player id from the hello record, falling back to the peer's own player id
            // when no hello was received.
            long pid = Peers.TryGetValue(peer.m_uid, out pp) ? pp.PlayerId : peer.m_playerID;
            Peers.Remove(peer.m_uid);
            long mapped;
            // Removed only if it still points at this peer, so a newer connection by the same
            // player keeps its mapping.
            if (PeerOfPlayer.TryGetValue(pid, out mapped) && mapped == peer.m_uid)
                PeerOfPlayer.Remove(pid);
            if (pid == 0) return;   // never sent a hello; nothing was claimed

            // Drop what they were carrying so it cannot be lost forever.
            ZDO cz = peer.m_characterID.IsNone()
                ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            List<TrackedItem> held = new List<TrackedItem>();
            foreach (TrackedItem it in Ledger.Items.Values)
            {
                if (it.State == ItemState.Carried && it.Holder == pid) held.Add(it);
            }
            foreach (TrackedItem it in held)
            {
                Vector3 p = cz != null ? cz.GetPosition() : it.Pos;
                // Each item gets its own random offset within 0.75 m sideways and 0.5 m up.
                Vector2 r = UnityEngine.Random.insideUnitCircle * 0.75f;
                PutOnGround(it, p + new Vector3(r.x, 0.5f, r.y), false);
            }
            if (held.Count > 0)
            {
                Plugin.LogInfo("A player left carrying " + held.Count
                    + " item(s); dropped them where they stood.");
            }
            Flush();
        }

        /// <summary>
        /// Applies a batch of client observations to the ledger; senders without a hello are
        /// ignored. The package holds a count and one byte array; each record in it is type, id,
        /// kind, position, in-base flag and chest side, all read even when unused. Refused ids are
        /// returned as one delete package at the end.
        /// </summary>
        internal static void OnReport(long sender, ZPackage p)
        {
            if (!Net.IsServer || !Ready) return;
            PeerPlayer pp;
            if (!Peers.TryGetValue(sender, out pp)) return;

            int n = p.ReadInt();
            ZPackage one = new ZPackage(p.ReadByteArray());
            List<string> refused = new List<string>();
            for (int i = 0; i < n; i++)
            {
                ReportType type = (ReportType)one.ReadByte();
                string id = one.ReadString();
                Kind kind = (Kind)one.ReadByte();
                Vector3 pos = one.ReadVector3();
                bool inBase = one.ReadBool();
                Side chestSide = (Side)one.ReadByte();
                // Records with no kind or an unknown prefab are skipped without being refused.
                if (kind == Kind.None || Kinds.Prefab(kind) == null) continue;

                TrackedItem it;
                Ledger.Items.TryGetValue(id, out it);
                switch (type)
                {
                    case ReportType.Carried:
                        // A pickup is accepted from any state unless another player already
                        // carries it; an unknown id is refused.
                        if (it == null || (it.State == ItemState.Carried && it.Holder != pp.PlayerId))
                        { refused.Add(id); break; }
                        it.State = ItemState.Carried;
                        it.Holder = pp.PlayerId;
                        it.HolderName = pp.Name;
                        it.Pos = pos;
                        it.PosKnown = true;
                        Change(it);
                        break;

                    case ReportType.Ground:
                        if (it != null && ((it.State == ItemState.Carried && it.Holder == pp.PlayerId) ||
                                           it.State == ItemState.InTeamChest ||
                                           it.State == ItemState.Ground))
                        {
                            // DroppedAt restarts only when the item newly reaches the ground, so
                            // repeated ground reports do not delay CheckFlagReturns.
                            bool fresh = it.State != ItemState.Ground;
                            it.State = ItemState.Ground;
                            it.Holder = 0;
                            it.Pos = pos;
                            it.PosKnown = true;
                            if (fresh) it.DroppedAt = Now;
                            it.InBase = inBase;
                            Change(it);
                        }
                        else refused.Add(id);
                        break;

                    case ReportType.InChest:
                        if (it == null || (it.State == ItemState.Carried && it.Holder != pp.PlayerId))
                        {
                            // unknown, or someone else's: take it back out
                            // of the chest
                            ChestOps.Edit(chestSide, new List<string> { id }, null, null);
                        }
                        else
                        {
                            // A flag put into the enemy chest is sent home at once. No points are
                            // added here; only OnCapture raises the capture totals.
                            it.State = ItemState.InTeamChest;
                            it.ChestSide = chestSide;
                            it.Holder = 0;
                            it.Pos = Ledger.Chests[(int)chestSide].Pos;
                            it.PosKnown = true;
                            Change(it);
                            // taking a flag into the enemy chest is a capture
                            if (Kinds.IsFlag(kind) && Kinds.FlagSide(kind) != chestSide)
                                SendHome(it, false);
                        }
                        break;

                    case ReportType.Lost:
                        // Accepted only for the reporter's own carried item or an item in a team
                        // chest; any other report is dropped without a delete.
                        if (it == null || ((it.State != ItemState.Carried || it.Holder != pp.PlayerId)
                                           && it.State != ItemState.InTeamChest))
                            break;
                        // Recreated half a metre above the reported spot.
                        PutOnGround(it, pos + Vector3.up * 0.5f, false);
                        Plugin.LogInfo(Kinds.Label(kind) + " " + id + " vanished from " + pp.Name
                            + "'s game; recreated it on the ground there.");
                        break;

                    case ReportType.NewGround:
                    case ReportType.NewGroundOld:
                        if (it == null && type == ReportType.NewGroundOld && Ledger.ResetSince2)
                        {
                            // leftover from a 1.0.x match after an admin
                            // reset already moved everything to chests and
                            // destroyed whatever it couldn't find
                            refused.Add(id);
                        }
                        else if (it == null && Kinds.IsHildir(kind))
                        {
                            // An unknown Hildir item is registered on the ground. A known id, or
                            // an unknown non-Hildir item, changes nothing and is not refused.
                            it = new TrackedItem
                            {
                                Id = id, Kind = kind, State = ItemState.Ground,
                                Pos = pos, DroppedAt = Now, InBase = inBase
                            };
                            Ledger.Items[id] = it;
                            Change(it);
                            Plugin.LogInfo("New " + Kinds.Label(kind) + " on the ground at "
                                + pos.ToString("0") + ".");
                        }
                        break;

                    case ReportType.Seen:
                        // Position only; DroppedAt and InBase stay, so being seen does not reset
                        // the return clock.
                        if (it != null && it.State == ItemState.Ground)
                        {
                            it.Pos = pos;
                            it.PosKnown = true;
                            Change(it);
                        }
                        break;

                    case ReportType.NewCarried:
                        // A brand-new Hildir item the host only knows as
                        // "someone is carrying it". Register it as theirs so
                        // it is tracked and dropped on them, rather than refused.
                        if (it == null && Kinds.IsHildir(kind) && !Ledger.ResetSince2)
                        {
                            it = new TrackedItem
                            {
                                Id = id, Kind = kind, State = ItemState.Carried,
                                Holder = pp.PlayerId, HolderName = pp.Name, Pos = pos
                            };
                            Ledger.Items[id] = it;
                            Change(it);
                        }
                        else if (it == null)
                        {
                            // Unknown and either not Hildir or reported after a reset: refused. A
                            // known id is left as it is.
                            refused.Add(id);
                        }
                        break;
                }
            }
            // Deletes first, then Flush sends everyone the accepted changes.
            if (refused.Count > 0) SendDelete(sender, refused);
            Flush();
        }

        // ---- obligations -------------------------------------------------

        /// <summary>Put an item on the ground at a spot.</summary>
        internal static void PutOnGround(TrackedItem it, Vector3 pos, bool inBase)
        {
            // The world item is created first, then the entry moves to Ground. DroppedAt is
            // restamped, restarting the return clock; InBase is true when the caller forces it or
            // Watcher finds the spot in a base.
            WorldOps.CreateGroundItem(it.Kind, it.Id, pos);
            it.State = ItemState.Ground;
            it.Holder = 0;
            it.Pos = pos;
            it.PosKnown = true;
            it.DroppedAt = Now;
            it.InBase = inBase || Watcher.InBase(pos);
            Change(it);
        }

        /// <summary>Obligation: get the item to its own chest.</summary>
        internal static bool SendHome(TrackedItem it, bool tellHolder)
        {
            // "Home" is the chest of the flag's own team.
            Side home = Kinds.FlagSide(it.Kind);
            // Without the home chest nothing changes and false is returned, so callers can count
            // the flag as stranded.
            ZDO chest = WorldOps.FindChest(home);
            if (chest == null) return false;

            // Removes the copy at its current place: a delete to the holder only when tellHolder
            // is set and they are online, the ground object, or the entry in the other team's
            // chest.
            switch (it.State)
            {
                case ItemState.Carried:
                    long peer;
                    if (tellHolder && PeerOfPlayer.TryGetValue(it.Holder, out peer))
                        SendDelete(peer, new List<string> { it.Id });
                    break;
                case ItemState.Ground:
                    WorldOps.Destroy(WorldOps.FindGroundItem(it.Kind, it.Id, it.Pos));
                    break;
                case ItemState.InTeamChest:
                    if (it.ChestSide == home) return true;   // already where it belongs
                    ChestOps.Edit(it.ChestSide, new List<string> { it.Id }, null, null);
                    break;
            }

            // The ledger records the flag as home at once; the chest add below is queued.
            it.State = ItemState.InTeamChest;
            it.ChestSide = home;
            it.Holder = 0;
            it.Pos = Ledger.Chests[(int)home].Pos;
            it.PosKnown = true;
            Change(it);

            // The callback re-reads the entry by id, so an item Forgotten before the add failed is
            // not placed again.
            string id = it.Id;
            ChestOps.Edit(home, null,
                new List<KeyValuePair<string, Kind>> { new KeyValuePair<string, Kind>(id, it.Kind) },
                delegate(List<string> failed)
                {
                    // chest was full: beside the chest on the ground
                    TrackedItem cur;
                    if (Ledger.Items.TryGetValue(id, out cur)) PutBesideChest(cur, home);
                    Flush();
                });
            return true;
        }

        private static void PutBesideChest(TrackedItem it, Side side)
        {
            // normalized gives a point on a 1.5 m ring around the recorded chest, 0.6 m up. inBase
            // is passed as true, so CheckFlagReturns never sends the flag home from there.
            Vector2 r = UnityEngine.Random.insideUnitCircle.normalized * 1.5f;
            Vector3 p = Ledger.Chests[(int)side].Pos + new Vector3(r.x, 0.6f, r.y);
            PutOnGround(it, p, true);
            Plugin.LogInfo("The " + Ids.SideName(side)
                + " Team Chest is full; left " + Kinds.Label(it.Kind) + " beside it.");
        }

        /// <summary>Send back flags that have sat stranded for a long while.</summary>
        private static void CheckFlagReturns()
        {
            // Example: ReturnMinutes 10 gives 600 s; a flag dropped at Now 1000 is due from 1600
            // and, checked every 30 s, goes home by about 1630, unless it is in a base or a player
            // is within 25 m of a known position.
            double wait = Values.ReturnMinutes * 60.0;
            double now = Now;
            // The list is made only when something is due; most checks find nothing.
            List<TrackedItem> due = null;
            foreach (TrackedItem it in Ledger.Items.Values)
            {
                if (!Kinds.IsFlag(it.Kind) || it.State != ItemState.Ground) continue;
                if (it.InBase || now - it.DroppedAt < wait) continue;
                if (it.PosKnown && AnyPlayerNear(it.Pos, 25f)) continue;  // someone's there
                if (due == null) due = new List<TrackedItem>();
                due.Add(it);
            }
            if (due == null) return;
            foreach (TrackedItem it in due)
            {
                // SendHome is false when the home chest is missing; such flags stay and are tried
                // again at the next check.
                if (SendHome(it, false))
                    Plugin.LogInfo(Kinds.Label(it.Kind) + " " + it.Id
                        + " was on the ground too long and went home.");
            }
            Flush();
        }

        private static bool TryPlayerPos(long playerId, out Vector3 pos)
        {
            pos = Vector3.zero;
            // The host's own player is matched first, straight from its transform; other players
            // go through PeerOfPlayer and their peer's character ZDO. False when any link is
            // missing.
            Player local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == playerId)
            {
                pos = local.transform.position;
                return true;
            }
            long peerUid;
            if (!PeerOfPlayer.TryGetValue(playerId, out peerUid)) return false;
            ZNetPeer peer = ZNet.instance.GetPeer(peerUid);
            if (peer == null || peer.m_characterID.IsNone()) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null) return false;
            pos = zdo.GetPosition();
            return true;
        }

        private static Vector3 PlayerPos(long playerId)
        {
            Vector3 pos;
            // Falls back to the origin when the player can't be located.
            return TryPlayerPos(playerId, out pos) ? pos : Vector3.zero;
        }

        private static bool AnyPlayerNear(Vector3 pos, float range)
        {
            // Squared distances: range 25 gives 625, so a player at 20 m (400) counts and one at
            // 30 m (900) does not.
            float r2 = range * range;
            Player local = Player.m_localPlayer;
            if (local != null && (local.transform.position - pos).sqrMagnitude < r2) return true;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_characterID.IsNone()) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && (zdo.GetPosition() - pos).sqrMagnitude < r2) return true;
            }
            return false;
        }

        // ---- broadcast ---------------------------------------------------

        private static void SendLivePins()
        {
            // refresh the pins for anything held by someone
            LiveBuffer.Clear();
            // Moves each carried item's ledger position to its holder without Change, so Flush
            // does not resend these entries and no save is requested. Package: count, then id and
            // position per item; holders that can't be located are left out.
            foreach (TrackedItem it in Ledger.Items.Values)
            {
                if (it.State != ItemState.Carried) continue;
                Vector3 p;
                if (!TryPlayerPos(it.Holder, out p)) continue;
                it.Pos = p;
                LiveBuffer.Add(it);
            }
            if (LiveBuffer.Count == 0) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(LiveBuffer.Count);
            foreach (TrackedItem it in LiveBuffer)
            {
                pkg.Write(it.Id);
                pkg.Write(it.Pos);
            }
            Net.ToAll(Ids.RpcLive, pkg);
        }

        internal static void Change(TrackedItem it)
        {
            // Re-adding an id that was queued as removed cancels the removal.
            Changed.Add(it.Id);
            Removed.Remove(it.Id);
            MarkChanged();
        }

        internal static void Forget(string id)
        {
            // Removing from the ledger also drops any queued change, so Flush sends only the
            // removal.
            Ledger.Items.Remove(id);
            Changed.Remove(id);
            Removed.Add(id);
            MarkChanged();
        }

        /// <summary>
        /// Sends one delta package when ids are queued: a false full-list flag, changed entries
        /// still in the ledger, then removed ids. Changed ids no longer in the ledger are skipped,
        /// and the count written is of records actually sent. Then totals are compared with the
        /// last broadcast and CheckWinner runs, so state goes out when scores moved, a winner was
        /// set or _stateDirty was already true.
        /// </summary>
        internal static void Flush()
        {
            // Nothing to do unless an item change or a state refresh is pending.
            if (!Ready || (!_pending && !_stateDirty)) return;
            _pending = false;

            if (Changed.Count > 0 || Removed.Count > 0)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(false);
                List<TrackedItem> recs = new List<TrackedItem>();
                foreach (string id in Changed)
                {
                    TrackedItem it;
                    if (Ledger.Items.TryGetValue(id, out it)) recs.Add(it);
                }
                pkg.Write(recs.Count);
                foreach (TrackedItem it in recs) View.WriteItem(pkg, it);
                pkg.Write(Removed.Count);
                foreach (string id in Removed) pkg.Write(id);
                Changed.Clear();
                Removed.Clear();
                Net.ToAll(Ids.RpcItems, pkg);
            }

            int red = Ledger.Total(Side.Red, Values);
            int blue = Ledger.Total(Side.Blue, Values);
            if (red != _lastRedTotal || blue != _lastBlueTotal) _stateDirty = true;
            CheckWinner(red, blue);
            if (_stateDirty) BroadcastState();
        }

        private static void CheckWinner(int red, int blue)
        {
            // Winner at 0 or above means already announced; DoReset sets it back to -1.
            if (Ledger.Winner >= 0) return;   // one announcement per match
            int t = Values.WinTarget;
            bool rw = red >= t, bw = blue >= t;
            if (!rw && !bw) return;
            // When both reach the target in the same Flush, the higher wins and a tie goes to Red:
            // with target 50, Red 52 and Blue 52 gives Red; Red 50 and Blue 55 gives Blue.
            Side w = rw && bw ? (blue > red ? Side.Blue : Side.Red) : (rw ? Side.Red : Side.Blue);
            Ledger.Winner = (byte)w;
            MarkChanged();
            _stateDirty = true;
            // Scores keep counting after a win; only this announcement is once per match.
            Net.Announce(Ids.SideName(w) + " wins! " + red + " to " + blue + ". Play continues.");
            Plugin.LogInfo(Ids.SideName(w) + " reached the win target (" + red + " / " + blue + ").");
        }

        private static ZPackage StatePackage()
        {
            // Layout: score values, both capture totals, both admin adjustments, both stored
            // values, winner, then Exists and position for chest index 0 and then 1.
            ZPackage pkg = new ZPackage();
            Values.Write(pkg);
            pkg.Write(Ledger.RedCaptures);
            pkg.Write(Ledger.BlueCaptures);
            pkg.Write(Ledger.RedAdmin);
            pkg.Write(Ledger.BlueAdmin);
            pkg.Write(Ledger.StoredValue(Side.Red, Values));
            pkg.Write(Ledger.StoredValue(Side.Blue, Values));
            pkg.Write(Ledger.Winner);
            for (int i = 0; i < 2; i++)
            {
                pkg.Write(Ledger.Chests[i].Exists);
                pkg.Write(Ledger.Chests[i].Pos);
            }
            return pkg;
        }

        internal static void BroadcastState()
        {
            _stateDirty = false;
            // Records the totals just announced so Flush can detect the next change.
            _lastRedTotal = Ledger.Total(Side.Red, Values);
            _lastBlueTotal = Ledger.Total(Side.Blue, Values);
            Net.ToAll(Ids.RpcState, StatePackage());
        }

        private static void SendState(long target)
        {
            Net.ToPeer(target, Ids.RpcState, StatePackage());
        }

        internal static void BroadcastFullItems(long target)
        {
            ZPackage pkg = new ZPackage();
            // true marks a full list, against false in Flush's delta; the removed count is written
            // as 0. Target 0 means every peer.
            pkg.Write(true);
            pkg.Write(Ledger.Items.Count);
            foreach (TrackedItem it in Ledger.Items.Values) View.WriteItem(pkg, it);
            pkg.Write(0);
            if (target == 0) Net.ToAll(Ids.RpcItems, pkg);
            else Net.ToPeer(target, Ids.RpcItems, pkg);
        }

        internal static void SendDelete(long target, List<string> ids)
        {
            // Package: count, then each id to delete on that one peer.
            ZPackage pkg = new ZPackage();
            pkg.Write(ids.Count);
            foreach (string id in ids) pkg.Write(id);
            Net.ToPeer(target, Ids.RpcDelete, pkg);
        }

        internal static void Reply(long target, string text)
        {
            Net.Toast(target, text);
        }

        // ---- captures ------------------------------------------------------

        internal static bool TryPeerPlayer(long sender, out long playerId, out string name)
        {
            // A sender with no hello fails with id 0 and an empty name.
            playerId = 0;
            name = "";
            PeerPlayer pp;
            if (!Peers.TryGetValue(sender, out pp)) return false;
            playerId = pp.PlayerId;
            name = pp.Name;
            return true;
        }

        internal static bool TryPeerOf(long playerId, out long uid)
        {
            return PeerOfPlayer.TryGetValue(playerId, out uid);
        }

        /// <summary>The single, server-side capture decision.</summary>
        internal static void OnCapture(long sender, ZPackage p)
        {
            // Points come from the captured flag's own side via Values.CaptureValue and go to the
            // team whose chest received it. On success the flag is sent home without a delete to
            // the holder. Reply layout: id, success flag, message; a value of 1 reads "1 point", 3
            // reads "3 points".
            if (!Net.IsServer || !Ready) return;
            string id = p.ReadString();
            Side chestSide = (Side)p.ReadByte();
            Vector3 playerPos = p.ReadVector3();

            TrackedItem it;
            string refusal = CaptureCheck(sender, id, chestSide, playerPos, out it);

            ZPackage reply = new ZPackage();
            reply.Write(id);
            if (refusal != null)
            {
                reply.Write(false);
                reply.Write(refusal);
                Net.ToPeer(sender, Ids.RpcCaptureAck, reply);
                return;
            }

            Side flagSide = Kinds.FlagSide(it.Kind);
            int value = Values.CaptureValue(flagSide);
            if (chestSide == Side.Red) Ledger.RedCaptures += value;
            else Ledger.BlueCaptures += value;
            SendHome(it, false);
            MarkChanged();

            reply.Write(true);
            reply.Write("Captured! " + value + " point" + (value == 1 ? "" : "s")
                + " to " + Ids.SideName(chestSide) + ".");
            Net.ToPeer(sender, Ids.RpcCaptureAck, reply);

            string who;
            long pid;
            // Only for the log; CaptureCheck already required a hello from this sender.
            TryPeerPlayer(sender, out pid, out who);
            Plugin.LogInfo(who + " captured a " + Ids.SideName(flagSide).ToLower()
                + " flag for " + Ids.SideName(chestSide) + ".");
            Flush();
        }

        /// <summary>
        /// Why a carried flag may not score in this chest right now, or
        /// null if it may.
        /// </summary>
        private static string CaptureCheck(long sender, string id, Side chestSide,
                                           Vector3 playerPos, out TrackedItem it)
        {
            // Checks run in order and the first failure is returned: hello received, a tracked
            // flag, carried by this sender, not its own colour, chest recorded and present, player
            // within 8 m of the recorded chest, and the flag's home chest present.
            it = null;
            long pid;
            string name;
            if (!TryPeerPlayer(sender, out pid, out name))
                return "Capture failed: the host doesn't know you yet. Try again.";
            if (!Ledger.Items.TryGetValue(id, out it) || !Kinds.IsFlag(it.Kind))
                return "That flag isn't part of this match.";
            if (it.State != ItemState.Carried || it.Holder != pid)
                return "You are not carrying that flag.";
            if (Kinds.FlagSide(it.Kind) == chestSide)
                return "Your own flag doesn't score here.";
            ChestRecord rec = Ledger.Chests[(int)chestSide];
            if (!rec.Exists || WorldOps.FindChest(chestSide) == null)
                return "That team chest isn't registered.";
            // Distance is measured from where the host sees the player's
            // character, not from the position in the request.
            Vector3 at;
            if (!TryPlayerPos(pid, out at))
                return "Capture failed: the host can't see where you are. Try again.";
            // 64 is 8 squared: 6 m gives 36 and passes, 9 m gives 81 and is refused.
            if ((rec.Pos - at).sqrMagnitude > 64f)
                return "You are too far from that chest.";
            // Without the home chest SendHome would return false, leaving the flag carried after
            // it had scored.
            if (WorldOps.FindChest(Kinds.FlagSide(it.Kind)) == null)
                return "That flag's home chest doesn't exist yet.";
            return null;
        }

        // ---- admin ---------------------------------------------------------

        internal static void OnPlaceChest(long sender, ZPackage p)
        {
            // Admin-only, at most one chest per side. The ledger record is written only after the
            // world chest exists, then saved and broadcast at once instead of waiting for Tick.
            if (!Net.IsServer || !Ready) return;
            if (!Admin.IsSenderAdmin(sender))
            {
                Reply(sender, "Only a server admin can build a team chest.");
                return;
            }
            Side side = (Side)p.ReadByte();
            Vector3 pos = p.ReadVector3();
            Quaternion rot = p.ReadQuaternion();
            if (WorldOps.FindChest(side) != null)
            {
                Reply(sender, "The " + Ids.SideName(side) + " Team Chest already exists. "
                    + "Remove it first.");
                return;
            }
            if (WorldOps.CreateChest(side, pos, rot) == null)
            {
                Reply(sender, "Team chest prefab is not loaded.");
                return;
            }
            Ledger.Chests[(int)side] = new ChestRecord { Exists = true, Pos = pos, Rot = rot };
            MarkChanged();
            Save();
            BroadcastState();
            Reply(sender, Ids.SideName(side) + " Team Chest placed.");
            Plugin.LogInfo(Ids.SideName(side) + " Team Chest placed at " + pos.ToString("0") + ".");
        }

        internal static void OnRemoveChest(long sender, ZPackage p)
        {
            // Admin-only. Stacks are scattered within 1.2 m: items whose tracked id is in the
            // ledger become ledger-managed ground items, and untracked items are placed as plain
            // ground items. The record is cleared whether or not a chest was found, then saved,
            // broadcast and flushed.
            if (!Net.IsServer || !Ready) return;
            if (!Admin.IsSenderAdmin(sender))
            {
                Reply(sender, "Only a server admin can remove a team chest.");
                return;
            }
            Side side = (Side)p.ReadByte();
            ZDO chest = WorldOps.FindChest(side);
            if (chest != null)
            {
                // anything inside drops to the ground rather than vanishing
                Vector3 at = chest.GetPosition();
                Inventory inv = WorldOps.ReadChest(side, chest);
                int dropped = 0;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    Vector2 r = UnityEngine.Random.insideUnitCircle * 1.2f;
                    Vector3 dp = at + new Vector3(r.x, 0.6f, r.y);
                    string iid = ItemIds.IsTracked(item) ? ItemIds.GetId(item) : null;
                    TrackedItem existing;
                    if (iid != null && Ledger.Items.TryGetValue(iid, out existing))
                        PutOnGround(existing, dp, false);
                    else if (iid == null)
                        WorldOps.CreateGroundItem(item, dp);
                    dropped++;
                }
                WorldOps.Destroy(chest);
                if (dropped > 0)
                    Plugin.LogInfo("Removed team chest dropped " + dropped + " stack(s) on the ground.");
            }
            Ledger.Chests[(int)side].Exists = false;
            WorldOps.ForgetChest(side);
            MarkChanged();
            Save();
            BroadcastState();
            Flush();
            Reply(sender, Ids.SideName(side) + " Team Chest removed.");
        }

        internal static void OnAdmin(long sender, ZPackage p)
        {
            // Package is always op, side and delta, all read whatever the op; delta matters only
            // for Adjust, where it may be negative.
            if (!Net.IsServer || !Ready) return;
            if (!Admin.IsSenderAdmin(sender))
            {
                Reply(sender, "Admin panel is only available to server admins.");
                return;
            }
            AdminOp op = (AdminOp)p.ReadByte();
            Side side = (Side)p.ReadByte();
            int delta = p.ReadInt();
            switch (op)
            {
                case AdminOp.Adjust:
                    if (side == Side.Red) Ledger.RedAdmin += delta; else Ledger.BlueAdmin += delta;
                    MarkChanged();
                    Reply(sender, Ids.SideName(side) + " adjusted by " + delta + ".");
                    break;
                case AdminOp.Reset:
                    DoReset(sender);
                    break;
                case AdminOp.AddFlag:
                    AddFlag(sender, side);
                    break;
            }
            // Sends the queued changes and any new totals to everyone.
            Flush();
        }

        private static void AddFlag(long sender, Side side)
        {
            // Below zero means no chest, zero means full.
            int free = ChestOps.FreeSlots(side);
            if (free < 0)
            {
                Reply(sender, "The " + Ids.SideName(side) + " Team Chest doesn't exist. Build it first.");
                return;
            }
            if (free == 0)
            {
                Reply(sender, "The " + Ids.SideName(side) + " Team Chest is full.");
                return;
            }
            Kind kind = Kinds.FlagOf(side);
            string id = ItemIds.NewId();
            // The flag is entered as in the chest before the edit runs, and the success reply goes
            // out at once. If the edit later fails, the callback Forgets the entry, which Flush
            // sends as a removal, and a second reply says no flag was added.
            TrackedItem it = new TrackedItem
            {
                Id = id, Kind = kind, State = ItemState.InTeamChest,
                ChestSide = side, Pos = Ledger.Chests[(int)side].Pos
            };
            Ledger.Items[id] = it;
            Change(it);
            ChestOps.Edit(side, null,
                new List<KeyValuePair<string, Kind>> { new KeyValuePair<string, Kind>(id, kind) },
                delegate(List<string> failed)
                {
                    // full between the check and the edit: back out
                    Forget(id);
                    Reply(sender, "The " + Ids.SideName(side)
                        + " Team Chest is full; no flag was added.");
                    Flush();
                });
            Reply(sender, "Added a " + Ids.SideName(side).ToLower()
                + " flag to the " + Ids.SideName(side) + " Team Chest.");
            Plugin.LogInfo("Admin added " + Kinds.Label(kind) + " " + id + ".");
        }

        private static void DoReset(long sender)
        {
            // ResetSince2 stops hello and NewCarried reports from adopting unknown Hildir items
            // and makes NewGroundOld reports be refused.
            Ledger.BlueAdmin = Ledger.RedAdmin = Ledger.BlueCaptures = Ledger.RedCaptures = 0;
            Ledger.Winner = -1; Ledger.ResetSince2 = true;

            // Every Hildir item of this match goes. Flags are put back in
            // their chests.
            Dictionary<long, List<string>> ownerDeletes = new Dictionary<long, List<string>>();
            List<string>[] chestDeletes = { new List<string>(), new List<string>() };
            List<TrackedItem> hildir = new List<TrackedItem>();
            List<TrackedItem> flags = new List<TrackedItem>();
            // Hildir items versus everything else; the rest are treated as flags and sent home.
            foreach (TrackedItem it in Ledger.Items.Values)
            {
                (Kinds.IsHildir(it.Kind) ? hildir : flags).Add(it);
            }
            foreach (TrackedItem it in hildir)
            {
                switch (it.State)
                {
                    case ItemState.Carried:
                        long peer;
                        // Only online holders are told now; an offline holder's copy is deleted at
                        // their next hello, since its id is no longer in the ledger.
                        if (TryPeerOf(it.Holder, out peer))
                        {
                            List<string> dd;
                            if (!ownerDeletes.TryGetValue(peer, out dd))
                                ownerDeletes[peer] = dd = new List<string>();
                            dd.Add(it.Id);
                        }
                        break;
                    case ItemState.Ground:
                        WorldOps.Destroy(WorldOps.FindGroundItem(it.Kind, it.Id, it.Pos));
                        break;
                    case ItemState.InTeamChest:
                        // Chest removals are batched into one edit per side.
                        chestDeletes[(int)it.ChestSide].Add(it.Id);
                        break;
                }
                Forget(it.Id);
            }
            foreach (KeyValuePair<long, List<string>> kv in ownerDeletes)
                SendDelete(kv.Key, kv.Value);
            for (int s = 0; s < 2; s++)
            {
                if (chestDeletes[s].Count > 0)
                    ChestOps.Edit((Side)s, chestDeletes[s], null, null);
            }

            int sent = 0, stranded = 0;
            foreach (TrackedItem it in flags)
            {
                // Flags already in their own chest count as home without an edit.
                if (it.State == ItemState.InTeamChest && it.ChestSide == Kinds.FlagSide(it.Kind))
                {
                    sent++;
                    continue;
                }
                // tellHolder is true here, unlike the capture path, so a carrier is told to delete
                // their copy.
                if (SendHome(it, true)) sent++;
                else stranded++;   // its home chest isn't built; leave it be
            }
            MarkChanged();
            // Forces the zeroed scores out at the next Flush even if totals match the last
            // broadcast.
            _stateDirty = true;
            Save();
            string msg = "Match reset. Removed " + hildir.Count + " Hildir chest(s); "
                + sent + " flag(s) home" + (stranded > 0
                    ? ", " + stranded + " left where they are (home chest missing)" : "") + ".";
            Reply(sender, msg);
            Plugin.LogInfo(msg);
        }

        // ---- boss mounts -------------------------------------------------

        internal static void OnBossMount(long sender, ZPackage p)
        {
            // Turns a boss-stone report into one brass Hildir chest near the starting location.
            // The sent key is replaced by one built from the matching stone's rounded position and
            // boss name: a stone at (12.4, 30.6, -7.2) gives "12,31,-7:" followed by the boss
            // name. A key already in BossMounts is ignored.
            if (!Net.IsServer || !Ready) return;
            string key = p.ReadString();
            Vector3 pos = p.ReadVector3();
            Vector3 fwd = p.ReadVector3();
            string boss = p.ReadString();
            // Only a boss stone by pos that the sender owns and that holds the item counts, and
            // the key is taken from that stone, so one mount drops one chest.
            ZDO stone = WorldOps.ZdosNear(pos).Find(z => z.GetOwner() == sender && z.GetString("item") == boss
                && ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<BossStone>() != null);
            if (stone == null) return;
            pos = stone.GetPosition();
            key = Mathf.RoundToInt(pos.x) + "," + Mathf.RoundToInt(pos.y) + "," + Mathf.RoundToInt(pos.z) + ":" + boss;
            if (Ledger.BossMounts.Contains(key)) return;   // first report wins
            Vector3 center;
            if (!StartCenter(out center))
            {
                Plugin.LogInfo("Boss mount ignored: the starting circle could not be found.");
                return;
            }
            // Only altars within 80 m horizontally of the start centre count; height is ignored.
            Vector3 d = pos - center;
            d.y = 0f;
            if (d.magnitude > 80f)
            {
                Plugin.LogInfo("Boss mount ignored: altar is " + d.magnitude.ToString("0.0")
                    + " m from the starting circle (limit 80).");
                return;
            }
            // Recorded only after the distance check, so a stone rejected for distance can be
            // reported again.
            Ledger.BossMounts.Add(key);
            fwd.y = 0f;
            // A near-zero forward falls back to world forward before normalizing.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // 3.5 m in front of the stone and 1 m up, then handed to WorldOps.OnGround.
            Vector3 dropAt = WorldOps.OnGround(pos + fwd * 3.5f + Vector3.up, 0.25f);
            // Entered in the ledger before PutOnGround, which creates the world object and queues
            // the change; Save and Flush follow at once.
            TrackedItem it = new TrackedItem { Id = ItemIds.NewId(), Kind = Kind.Brass };
            Ledger.Items[it.Id] = it;
            PutOnGround(it, dropAt, false);
            Save();
            Flush();
            Plugin.LogInfo("Dropped a brass Hildir chest for " + boss + " at the starting circle.");
        }

        private static bool StartCenter(out Vector3 center)
        {
            // Uses the location's map icon position when there is one, otherwise the instance of
            // that location closest to the origin; false when neither is found.
            center = Vector3.zero;
            if (ZoneSystem.instance == null) return false;
            // The configured start location when there is one, else the
            // stock starting temple.
            string temple = Game.instance != null && !string.IsNullOrEmpty(Game.instance.m_StartLocation)
                ? Game.instance.m_StartLocation
                : "StartTemple";
            if (ZoneSystem.instance.GetLocationIcon(temple, out center)) return true;
            ZoneSystem.LocationInstance li;
            if (ZoneSystem.instance.FindClosestLocation(temple, Vector3.zero, out li))
            {
                center = li.m_position;
                return true;
            }
            return false;
        }
    }
}
