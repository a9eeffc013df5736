using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.ZoneStorage;

/// <summary>
/// One "pull from the zone" in flight: which chests to pull from, who owns them, which ones
/// still owe us an answer, and what to rerun once we have the items.
///
/// A chest's inventory can only be written by the owner of its ZDO. So for each chest we do
/// not own, we ask its owner over a routed RPC to transfer ownership to us. The owner saves the
/// chest first if it has unsaved changes, then ForceSendZDO + SetOwner, and answers with the
/// revision it handed over. We wait until we own the chest at that revision, CheckForChanges to
/// load it, and move the items. A request that never gets an answer simply times out - nothing
/// ran for it, so nothing needs undoing.
/// </summary>
internal static class PullTransaction
{
    /// <summary>
    /// Written first in every package. Both sides ignore a package with another value.
    /// </summary>
    private const byte Protocol = 2;
    private const float AnswerLifetime = 60f;
    private const string BusyMessage = "Still fetching materials";

    private enum StepState { Asked, Granted, Done }
    private enum Purpose { Pull, Deposit }

    private sealed class Step
    {
        public long RequestId;
        public global::Container Container;
        public ZDOID ContainerId;
        public string Item;
        public int Amount;
        /// <summary>Deposit: how much of each kind this chest should take.</summary>
        public Dictionary<string, int> Caps;
        public StepState State;
        public uint Revision;
    }

    private sealed class Active
    {
        public Purpose Purpose;
        public List<Need> Needs;
        public Action Rerun;
        public readonly List<Step> Steps = new List<Step>();
        public float Deadline;
        public int Stored;
        public int StoredContainers;
    }

    private struct Answer
    {
        public bool Granted;
        public uint Revision;
        public float Time;
    }

    /// <summary>
    /// Sent ids start at a startup timestamp, not 1, so a client that restarts cannot collide
    /// with its past self: the host's answer cache outlives a session.
    /// </summary>
    private static long _nextRequestId = DateTime.UtcNow.Ticks;

    /// <summary>requestId -> answer, kept on the handler. A repeated request gets the same
    /// answer back instead of being handled again.</summary>
    private static readonly Dictionary<string, Answer> Answered = new Dictionary<string, Answer>();

    /// <summary>
    /// Only one pull or deposit is in flight at a time.
    /// </summary>
    private static Active _active;

    public static bool Rerunning { get; private set; }
    public static bool Busy => _active != null;

    public static void Register()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc is null) return;
        rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.PullRpc), RPC_Pull);
        rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.PullResultRpc), RPC_PullResult);
        // The machine can be reused for another session: answers from the last one would satisfy
        // ids that this session reuses, and a transaction left over by an interrupted UI flow
        // would block the next one.
        _active = null;
        Answered.Clear();
    }

    // ------------------------------------------------------------------ start

    public static PullOutcome TryStart(Player player, ZoneSet zones, List<Need> needs, Action rerun)
    {
        // Nothing is pulled when the inventory already holds every need.
        if (InventoryCovers(player, needs)) return PullOutcome.Covered;
        if (Rerunning) return PullOutcome.Unavailable;
        if (Busy)
        {
            Tell(player, BusyMessage);
            return PullOutcome.Unavailable;
        }

        var sources = SourceFinder.Find(player, zones);
        var plan = PullPlanner.Build(needs,
            CountInventory(player, needs),
            ToPlanSources(sources, needs),
            CapacityOf(player, needs));

        switch (plan.Status)
        {
            case PlanStatus.NothingNeeded:
                return PullOutcome.Covered;
            case PlanStatus.NoSpace:
                Tell(player, "$inventory_full");
                return PullOutcome.Unavailable;
            case PlanStatus.Missing:
                return PullOutcome.Unavailable;
            default:
                return Execute(player, sources, plan, needs, rerun);
        }
    }

    /// <summary>
    /// Pull *something* usable, for stations that take any of several items. Tries each
    /// candidate in order and pulls the first one the zone can provide. Returns Unavailable
    /// when no candidate can be pulled.
    /// </summary>
    public static PullOutcome TryStartAny(Player player, ZoneSet zones,
        IEnumerable<string> candidates, Action rerun)
    {
        if (Rerunning) return PullOutcome.Unavailable;
        // Returns Pending rather than Unavailable, so the caller treats the in-flight transaction
        // as its own pull.
        if (Busy)
        {
            // Wait for the transaction in flight instead of starting another pull.
            if (_active.Purpose == Purpose.Deposit) Tell(player, BusyMessage);
            return PullOutcome.Pending;
        }

        var sources = SourceFinder.Find(player, zones);
        if (sources.Count == 0) return PullOutcome.Unavailable;

        foreach (var item in candidates)
        {
            if (string.IsNullOrEmpty(item)) continue;
            var one = new List<Need> { new Need(item, 1, 1) };
            // No inventory counts are passed, so each candidate is planned as if none were
            // carried.
            var plan = PullPlanner.Build(one, new Dictionary<string, int>(),
                ToPlanSources(sources, one), CapacityOf(player, one));
            // No room for one candidate means no room for the others, so the search stops here.
            if (plan.Status == PlanStatus.NoSpace)
            {
                Tell(player, "$inventory_full");
                return PullOutcome.Unavailable;
            }
            if (plan.Status == PlanStatus.Ready)
                return Execute(player, sources, plan, one, rerun);
        }

        return PullOutcome.Unavailable;
    }

    public static bool InventoryCovers(Player player, List<Need> needs)
    {
        var inventory = player.GetInventory();
        foreach (var need in needs)
            if (inventory.CountItems(need.Item) < need.Amount) return false;
        return true;
    }

    // ------------------------------------------------------------------ execution

    private static PullOutcome Execute(Player player, List<SourceInfo> sources, Plan plan,
        List<Need> needs, Action rerun)
    {
        var active = new Active { Purpose = Purpose.Pull, Needs = needs, Rerun = rerun };

        foreach (var step in plan.Steps)
        {
            var container = sources[step.SourceId].Container;
            // A source whose container is gone is skipped. Its amount then simply goes unpulled.
            if (container == null) continue;
            var local = new Step { Container = container, Item = step.Item, Amount = step.Amount };
            // A chest already asked for in this pull is handed over once: this step waits for
            // that request's answer instead of sending a second one the owner would refuse.
            var asked = active.Steps.Find(s => s.Container == container);
            if (asked != null)
            {
                local.RequestId = asked.RequestId;
                local.ContainerId = asked.ContainerId;
                active.Steps.Add(local);
                continue;
            }
            if (OwnOrAsk(player, active, local))
            {
                // No round trip needed: we own it, this client's ZDO is current.
                var moved = MoveLocal(container, player, step.Item, step.Amount);
                Log.Debug($"Local pull of {step.Amount} {step.Item}: moved {moved}.");
            }
        }

        ZoneCounts.Invalidate();

        // No step needed an owner's answer. The pull is already over, and the inventory alone
        // decides the outcome.
        if (active.Steps.Count == 0)
        {
            // Every step was local.
            if (InventoryCovers(player, needs)) return PullOutcome.Covered;
            Tell(player, "Not enough materials in zone");
            return PullOutcome.Unavailable;
        }

        // The deadline is at least half a second even when the configured timeout is lower.
        active.Deadline = Time.unscaledTime + Mathf.Max(0.5f, Plugin.Cfg.PullTimeoutSeconds.Value);
        _active = active;
        return PullOutcome.Pending;
    }

    /// <summary>
    /// Returns true if this client owns the chest and may move from it right away; otherwise
    /// asks the owner and leaves the step in the Asked state.
    /// </summary>
    private static bool OwnOrAsk(Player player, Active active, Step step)
    {
        var nview = step.Container.m_nview;
        // An unowned chest is claimed here. If the claim takes effect, the step runs locally with
        // no round trip.
        if (!nview.HasOwner()) nview.ClaimOwnership();
        if (nview.IsOwner()) return true;

        var zdo = nview.GetZDO();
        // Pre-increment from the startup timestamp keeps each id unique within this process.
        step.RequestId = ++_nextRequestId;
        step.ContainerId = zdo.m_uid;
        step.State = StepState.Asked;
        active.Steps.Add(step);

        var pkg = new ZPackage();
        pkg.Write(Protocol);
        pkg.Write(step.RequestId);
        pkg.Write(player.GetPlayerID());
        pkg.Write(zdo.m_uid);
        // The request is routed to the chest's current owner, the only peer that can hand it over.
        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), Plugin.Mod.RpcName(Names.PullRpc), pkg);
        Log.Debug($"Asked owner {zdo.GetOwner()} to hand over chest {zdo.m_uid} (request {step.RequestId}).");
        return false;
    }

    // ------------------------------------------------------------------ RPC

    private static void RPC_PullResult(long sender, ZPackage pkg)
    {
        if (pkg.ReadByte() != Protocol)
        {
            Log.Warning("Ignored a pull answer with an unknown protocol version.");
            return;
        }
        var requestId = pkg.ReadLong();
        var granted = pkg.ReadBool();
        var revision = pkg.ReadUInt();

        // The answer's sender is not checked: only a request id we sent and still wait for
        // can match. Every step of the pull that waits on that chest takes the answer.
        var matches = _active != null
            ? _active.Steps.FindAll(step => step.RequestId == requestId && step.State == StepState.Asked)
            : new List<Step>();

        if (matches.Count == 0)
        {
            Log.Info($"Pull answer for request {requestId} (granted={granted}) with no pull waiting for it; nothing to do.");
            return;
        }
        if (!granted) Log.Debug($"Pull request {requestId} refused.");
        foreach (var match in matches)
        {
            // A refused step counts as done with nothing moved. Finish then decides from the
            // inventory whether the pull came up short.
            match.Revision = revision;
            match.State = granted ? StepState.Granted : StepState.Done;
        }
    }

    private static void Finish()
    {
        var active = _active;
        // Cleared before anything else, so Busy is false during the rerun and even an early return
        // leaves nothing blocking the next transaction.
        _active = null;
        var player = Player.m_localPlayer;
        if (active == null || player == null) return;

        ZoneCounts.Invalidate();
        if (active.Purpose == Purpose.Deposit)
        {
            FinishDeposit(player, active);
            return;
        }
        if (!InventoryCovers(player, active.Needs))
        {
            Log.Info("Pull came up short; pulled items stay in the inventory.");
            Tell(player, "Not enough materials in zone");
            return;
        }
        // While set, TryStart, TryStartAny and StartDeposit start nothing. A rerun that still
        // lacks items cannot start a nested pull. Finally resets it even when the action throws.
        Rerunning = true;
        try { active.Rerun?.Invoke(); }
        catch (Exception ex) { Log.Error("The action failed after a pull. The items are in your inventory. " + ex); }
        finally { Rerunning = false; }
    }

    public static void Tick(float now)
    {
        var active = _active;
        if (active != null)
        {
            var player = Player.m_localPlayer;
            // A missing local player ends the transaction like a timeout. Finish then returns
            // without rerunning.
            if (player == null || now >= active.Deadline)
            {
                var pending = 0;
                foreach (var step in active.Steps) if (step.State != StepState.Done) pending++;
                Log.Info($"Pull timed out with {pending} step(s) still waiting; they count as zero moved and nothing was changed for them.");
                Finish();
            }
            else
            {
                var allDone = true;
                foreach (var step in active.Steps)
                {
                    // TryComplete may mark the step Done in this same pass, so the Done check
                    // comes after it.
                    if (step.State == StepState.Granted) TryComplete(active, player, step);
                    if (step.State != StepState.Done) allDone = false;
                }
                if (allDone) Finish();
            }
        }

        // Runs every tick, with or without a transaction, so the host's answer cache is pruned
        // too.
        PruneAnswers(now);
    }

    private static void TryComplete(Active active, Player player, Step step)
    {
        var container = step.Container;
        if (container == null || container.m_nview == null || !container.m_nview.IsValid())
        {
            step.State = StepState.Done;
            return;
        }
        var nview = container.m_nview;
        var zdo = nview.GetZDO();

        // Wait until we own the chest and hold at least the revision the owner handed over;
        // moving from an older inventory would undercount.
        if (!nview.IsOwner() || zdo.DataRevision < step.Revision) return;

        // CheckForChanges reloads the inventory from the synced data before anything reads it.
        container.CheckForChanges();
        // The revision the chest last loaded must match the synced one. Otherwise the inventory in
        // memory is not the handed-over contents, so the step ends without moving anything.
        if (container.m_lastRevision != zdo.DataRevision)
        {
            Log.Warning($"The chest did not load its synced contents (revision {zdo.DataRevision}); nothing was moved.");
            step.State = StepState.Done;
            return;
        }

        if (active.Purpose == Purpose.Deposit) RunDepositStep(active, player, step);
        else
        {
            var moved = MoveLocal(container, player, step.Item, step.Amount);
            Log.Debug($"Pull of {step.Amount} {step.Item} from a handed-over chest: moved {moved}.");
        }
        ZoneCounts.Invalidate();
        step.State = StepState.Done;
    }

    /// <summary>The chest's owner answers. We check the chest is there, ours, not in use, and
    /// that the sender may take items out of it.</summary>
    private static void RPC_Pull(long sender, ZPackage pkg)
    {
        if (pkg.ReadByte() != Protocol)
        {
            Log.Warning("Ignored a pull request with an unknown protocol version.");
            return;
        }
        var requestId = pkg.ReadLong();
        var playerId = pkg.ReadLong();
        var containerId = pkg.ReadZDOID();
        // Request ids are only unique per sender, so the cache key pairs the sender with the id.
        var key = sender + ":" + requestId;

        // A repeat arrives after the chest may already be handed over. Handling it again would
        // refuse it, so it gets the first answer back instead.
        if (Answered.TryGetValue(key, out var earlier))
        {
            Log.Warning($"Duplicate pull request {requestId} from {sender}; sent the first answer again.");
            Reply(sender, requestId, earlier.Granted, earlier.Revision);
            return;
        }

        var granted = false;
        uint revision = 0;
        var container = FindContainer(containerId);
        if (!IsConnectedPeer(sender))
            Log.Debug($"Pull {requestId}: sender {sender} is not a connected peer.");
        else if (container == null || !container.m_nview.IsValid() || !container.m_nview.IsOwner())
            Log.Debug($"Pull {requestId}: container gone or not ours.");
        else if (container.IsInUse() || (container.m_wagon != null && container.m_wagon.InUse()))
            Log.Debug($"Pull {requestId}: container in use.");
        // The player id must be the one of the sender's own character; containers that
        // player may not use are refused.
        else if (PlayerIdOf(sender) is var senderPlayer && (senderPlayer == 0 || senderPlayer != playerId))
            Log.Debug($"Pull {requestId}: player {playerId} is not the character of sender {sender}.");
        else if (!container.CheckAccess(playerId))
            Log.Debug($"Pull {requestId}: no access.");
        else
        {
            // Save before handing over, so the revision handed over holds the live inventory.
            SaveIfUnsaved(container);
            var zdo = container.m_nview.GetZDO();
            // Read after SaveIfUnsaved, so the revision includes that save.
            revision = zdo.DataRevision;
            // ForceSendZDO first, then SetOwner.
            ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
            zdo.SetOwner(sender);
            granted = true;
            Log.Debug($"Pull {requestId}: handed the chest to {sender} at revision {revision}.");
        }
        // Refusals are cached too, so a repeated request cannot later be granted for the same id.
        Answered[key] = new Answer { Granted = granted, Revision = revision, Time = Time.unscaledTime };
        Reply(sender, requestId, granted, revision);
    }

    private static void Reply(long target, long requestId, bool granted, uint revision)
    {
        var pkg = new ZPackage();
        pkg.Write(Protocol);
        pkg.Write(requestId);
        pkg.Write(granted);
        pkg.Write(revision);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, Plugin.Mod.RpcName(Names.PullResultRpc), pkg);
    }

    /// <summary>
    /// Saves the chest if its current stored bytes are not the live inventory's bytes, so the
    /// revision about to be handed over is for the current inventory.
    /// </summary>
    private static void SaveIfUnsaved(global::Container container)
    {
        var inventory = container.GetInventory();
        var stored = container.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        // No stored bytes and an empty inventory need no save.
        if (stored is null && inventory.NrOfItems() == 0) return;

        var pkg = new ZPackage();
        inventory.Save(pkg);
        var bytes = pkg.GetArray();
        // Bytes of a different length count as changed. Bytes of equal length are compared one by
        // one.
        if (stored != null && stored.Length == bytes.Length)
        {
            var same = true;
            for (var i = 0; i < bytes.Length; i++)
                if (stored[i] != bytes[i]) { same = false; break; }
            if (same) return;
        }
        Log.Debug("The chest had unsaved changes; saved before handing it over.");
        container.Save();
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// The requester of a pull RPC is a connected session: on the server a ready peer; on a
    /// client the server peer or a player in the player list. Zero and our own id never count.
    /// </summary>
    internal static bool IsConnectedPeer(long uid)
    {
        var net = ZNet.instance;
        // Zero and this session's own id are never a requester.
        if (net == null || uid == 0 || uid == ZNet.GetUID()) return false;
        if (net.IsServer())
        {
            var peer = net.GetPeer(uid);
            return peer != null && peer.IsReady();
        }
        // The host of a connected game is the server peer.
        var server = net.GetServerPeer();
        if (server != null && server.m_uid == uid) return true;
        // On a client, any player in the player list counts as connected.
        foreach (var player in net.GetPlayerList())
            if (player.m_characterID.UserID == uid) return true;
        return false;
    }

    /// <summary>
    /// The player id stored on the character of the given session, or 0 when that character
    /// is not known here.
    /// </summary>
    private static long PlayerIdOf(long uid)
    {
        var net = ZNet.instance;
        var zdoMan = ZDOMan.instance;
        if (net == null || zdoMan == null || uid == 0) return 0;
        var characterId = ZDOID.None;
        foreach (var player in net.GetPlayerList())
            if (player.m_characterID.UserID == uid) { characterId = player.m_characterID; break; }
        // A session missing from the player list may still be a peer that has a character.
        if (characterId.IsNone())
        {
            var peer = net.GetPeer(uid);
            if (peer != null) characterId = peer.m_characterID;
        }
        if (characterId.IsNone()) return 0;
        var zdo = zdoMan.GetZDO(characterId);
        return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0;
    }

    private static void PruneAnswers(float now)
    {
        if (Answered.Count == 0) return;
        List<string> expired = null;
        foreach (var pair in Answered)
            if (now - pair.Value.Time > AnswerLifetime) (expired ??= new List<string>()).Add(pair.Key);
        if (expired != null) foreach (var key in expired) Answered.Remove(key);
    }

    private static int MoveLocal(global::Container container, Player player, string item, int amount)
    {
        // A chest another user is working in gives nothing; the pull comes up short.
        if (SourceFinder.InUseByOther(container)) return 0;
        var src = container.GetInventory();
        var dst = player.GetInventory();
        var moved = 0;
        // Walk a snapshot: from each instance take only the part still needed, as a clone.
        foreach (var data in new List<ItemDrop.ItemData>(src.GetAllItems()))
        {
            if (moved >= amount) break;
            if (!SourceFinder.IsPullable(data, item)) continue;
            // Takes only what is still owed. With a stack of 20, an amount of 30 and 15 moved,
            // take is 15.
            var take = Mathf.Min(data.m_stack, amount - moved);
            var part = data.Clone();
            part.m_stack = take;
            // Once the inventory cannot take a part, later instances are not tried.
            if (!dst.CanAddItem(part, take)) break;
            // The part is added and counted only after the chest gave it up.
            if (src.RemoveItem(data, take))
            {
                AddOrDrop(player, part);
                moved += take;
            }
        }
        return moved;
    }

    /// <summary>Adds the instance to the inventory, and only if that fails drops it at the
    /// player's feet, so nothing is lost silently.</summary>
    private static void AddOrDrop(Player player, ItemDrop.ItemData data)
    {
        var inv = player.GetInventory();
        if (inv.CanAddItem(data, data.m_stack) && inv.AddItem(data)) return;
        // A zero or negative stack is not dropped.
        if (data.m_stack <= 0) return;
        Log.Info($"No room for {data.m_stack} {data.m_shared.m_name}; dropped at your feet.");
        ItemDrop.DropItem(data, data.m_stack,
            player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
    }

    internal static global::Container FindContainer(ZDOID id)
    {
        var scene = ZNetScene.instance;
        var go = scene != null ? scene.FindInstance(id) : null;
        // The container may sit on a child of the found instance.
        return go != null ? go.GetComponentInChildren<global::Container>() : null;
    }

    private static Dictionary<string, int> CountInventory(Player player, List<Need> needs)
    {
        var counts = new Dictionary<string, int>();
        var inventory = player.GetInventory();
        foreach (var need in needs) counts[need.Item] = inventory.CountItems(need.Item);
        return counts;
    }

    private static List<PlanSource> ToPlanSources(List<SourceInfo> sources, List<Need> needs)
    {
        var result = new List<PlanSource>();
        for (var i = 0; i < sources.Count; i++)
        {
            var ps = new PlanSource { Id = i, Distance = sources[i].Distance };
            var inv = sources[i].Container.GetInventory();
            foreach (var need in needs)
            {
                var count = SourceFinder.Count(inv, need.Item);
                // Only kinds the chest actually holds get an entry.
                if (count > 0) ps.Counts[need.Item] = count;
            }
            result.Add(ps);
        }
        return result;
    }

    private static Capacity CapacityOf(Player player, List<Need> needs)
    {
        var inventory = player.GetInventory();
        var cap = new Capacity { EmptySlots = inventory.GetEmptySlots() };
        foreach (var need in needs)
            cap.FreeStackSpace[need.Item] = inventory.FindFreeStackSpace(need.Item, Game.m_worldLevel);
        return cap;
    }

    private static void Tell(Player player, string message)
    {
        if (player != null)
            player.Message(MessageHud.MessageType.Center, message);
    }

    // ------------------------------------------------------------------
    // Deposit (inventory -> zone chests)
    // ------------------------------------------------------------------

    /// <summary>Items the last completed deposit stored.</summary>
    public static int LastDeposited { get; private set; }
    /// <summary>Containers that accepted at least one item in the last deposit.</summary>
    public static int LastDepositContainers { get; private set; }

    /// <summary>True while a deposit is waiting on owner answers.</summary>
    public static bool DepositPending => _active != null && _active.Purpose == Purpose.Deposit;

    /// <summary>
    /// Moves what the inventory carries into the zone chests the deposit plan picks. Returns
    /// the number stored in place, or -1 when owner hand-overs must finish first (the summary
    /// is shown on Finish). Returns 0 without doing anything while another transaction is in
    /// flight.
    /// </summary>
    public static int StartDeposit(Player player)
    {
        if (player == null || Rerunning) return 0;
        if (Busy)
        {
            Tell(player, BusyMessage);
            return 0;
        }
        // Reset only after the busy check, so a refused start leaves the last results readable.
        LastDeposited = 0;
        LastDepositContainers = 0;

        var zones = ZoneResolver.ForInputPiece(player.transform.position);
        if (zones.IsEmpty)
        {
            Tell(player, "Not in a station zone");
            return 0;
        }

        var skipHotbar = Plugin.Cfg.DepositSkipHotbar.Value;
        var sources = DepositSources(player, zones);
        var carried = BuildCarried(player, null, skipHotbar);
        var containers = new List<DepositContainer>();
        for (var i = 0; i < sources.Count; i++)
            containers.Add(ToDepositContainer(i, sources[i], carried));

        var plan = DepositPlanner.Build(carried, containers, skipHotbar,
            Plugin.Cfg.DepositUseLabels.Value);

        // Group by container in first-appearance order so transactions fire in the same
        // order the planner walked the zone in.
        var order = new List<int>();
        var byContainer = new Dictionary<int, Dictionary<string, int>>();
        // Sums the amount per kind for each chest. Moves (2, wood, 10), (0, stone, 5), (2, wood,
        // 4) give the order [2, 0], and chest 2 gets a cap of 14 wood.
        foreach (var move in plan)
        {
            if (!byContainer.TryGetValue(move.ContainerId, out var caps))
            {
                byContainer[move.ContainerId] = caps = new Dictionary<string, int>();
                order.Add(move.ContainerId);
            }
            caps.TryGetValue(move.Kind, out var planned);
            caps[move.Kind] = planned + move.Amount;
        }

        var active = new Active { Purpose = Purpose.Deposit };
        foreach (var id in order)
        {
            var container = sources[id].Container;
            if (container == null) continue;
            var local = new Step { Container = container, Caps = byContainer[id] };
            // Chests this client owns are filled right away. The others wait for the owner's
            // answer.
            if (OwnOrAsk(player, active, local)) RunDepositStep(active, player, local);
        }

        ZoneCounts.Invalidate();
        if (active.Steps.Count == 0)
        {
            FinishDeposit(player, active);
            // Every step ran locally, so the count stored is final. Otherwise -1 tells the caller
            // to wait for Finish.
            return active.Stored;
        }
        active.Deadline = Time.unscaledTime + Mathf.Max(0.5f, Plugin.Cfg.PullTimeoutSeconds.Value);
        _active = active;
        return -1;
    }

    /// <summary>
    /// Moves what the inventory carries into one owned chest. An async reply may be seconds
    /// old, so the chest is re-checked before any mutating call.
    /// </summary>
    private static void RunDepositStep(Active active, Player player, Step step)
    {
        var container = step.Container;
        if (container == null || container.m_nview == null || !container.m_nview.IsValid()) return;
        if (!container.m_nview.IsOwner()) return;
        if (SourceFinder.InUseByOther(container)) return;
        // Wood stack inventories get nothing while that feature is off, even if the chest was
        // planned earlier.
        if (WoodStackSetup.InfoFor(container.GetInventory()) != null && !WoodStackSetup.FeatureOn)
            return;

        var skipHotbar = Plugin.Cfg.DepositSkipHotbar.Value;
        // Replanned against the chest's current contents, but limited by this chest's caps. A late
        // answer cannot store more than was planned for it.
        var carried = BuildCarried(player, step.Caps, skipHotbar);
        // Id 0, since this plan covers only this chest.
        var one = new List<DepositContainer> { ToDepositContainer(0, container, carried) };
        var plan = DepositPlanner.Build(carried, one, skipHotbar, Plugin.Cfg.DepositUseLabels.Value);

        var stored = 0;
        foreach (var move in plan)
            stored += StoreLocal(container, player, move.Kind, move.Amount, skipHotbar);
        Log.Debug($"Deposit into {container.name}: planned {CountMoves(plan)}, stored {stored}.");
        // A chest that took nothing is not counted among the containers.
        if (stored <= 0) return;
        active.Stored += stored;
        active.StoredContainers++;
        // Updated per step, so the results grow while answers are still arriving.
        LastDeposited = active.Stored;
        LastDepositContainers = active.StoredContainers;
    }

    private static int CountMoves(List<DepositMove> plan)
    {
        var total = 0;
        foreach (var move in plan) total += move.Amount;
        return total;
    }

    private static void FinishDeposit(Player player, Active active)
    {
        LastDeposited = active.Stored;
        LastDepositContainers = active.StoredContainers;
        Tell(player, DepositPlanner.Summary(active.Stored, active.StoredContainers));
    }

    /// <summary>
    /// Moves up to amount from the inventory into the chest. Each part is checked against the
    /// chest before it is added, and only what actually landed in the chest is removed from
    /// the inventory.
    /// </summary>
    private static int StoreLocal(global::Container container, Player player,
        string kind, int amount, bool skipHotbar)
    {
        var dst = container.GetInventory();
        var src = player.GetInventory();
        var stored = 0;

        foreach (var data in new List<ItemDrop.ItemData>(src.GetAllItems()))
        {
            if (stored >= amount) break;
            if (!IsDepositable(player, data, kind, skipHotbar)) continue;

            var take = Mathf.Min(data.m_stack, amount - stored);
            // The inventory may have changed since the snapshot. An instance no longer held, or
            // now too small, is skipped.
            if (take <= 0 || !src.ContainsItem(data) || data.m_stack < take) continue;

            var part = data.Clone();
            part.m_stack = take;
            if (!dst.CanAddItem(part, take)) break;       // container full for this kind

            // What landed is measured by the chest's count of the kind, not by AddItem's result.
            // The inventory then loses only what the chest gained.
            var before = dst.CountItems(kind, -1, false);
            var all = dst.AddItem(part);
            var landed = dst.CountItems(kind, -1, false) - before;
            // The inventory never loses more than this part's take.
            if (landed > take) landed = take;
            if (!all) Log.Warning($"The chest refused {take} {kind} after saying it fit; {landed} landed.");
            if (landed <= 0) break;

            if (!src.RemoveItem(data, landed))
                Log.Error($"Could not remove {landed} {kind} from the inventory after storing it.");
            stored += landed;
            if (landed < take) break;                     // container filled up mid-item
        }
        return stored;
    }

    private static bool IsDepositable(Player player, ItemDrop.ItemData data, string kind, bool skipHotbar)
    {
        if (data == null || data.m_shared.m_name != kind) return false;
        // Items that stack to one, or that have several quality levels, are never deposited.
        if (data.m_shared.m_maxStackSize <= 1 || data.m_shared.m_maxQuality > 1) return false;
        if (data.m_equipped || player.IsItemEquiped(data)) return false;
        if (BaggiLink.IsLocked(data)) return false;
        if (OutsideGrid(player.GetInventory(), data)) return false;
        // Row zero of the grid is the hotbar.
        return !skipHotbar || data.m_gridPos.y != 0;
    }

    /// <summary>
    /// True when the instance's grid position lies outside the inventory's grid.
    /// </summary>
    private static bool OutsideGrid(Inventory inventory, ItemDrop.ItemData data)
    {
        var pos = data.m_gridPos;
        return pos.x < 0 || pos.y < 0 || pos.x >= inventory.GetWidth() || pos.y >= inventory.GetHeight();
    }

    /// <summary>
    /// One snapshot of what the inventory carries, for the deposit planner. With caps, the
    /// demand of depositable instances is limited to what the caps still allow.
    /// </summary>
    private static List<CarriedStack> BuildCarried(Player player, Dictionary<string, int> caps, bool skipHotbar)
    {
        // Work on a copy: the caller's caps stay as they were.
        var remaining = caps != null ? new Dictionary<string, int>(caps) : null;
        var result = new List<CarriedStack>();
        foreach (var data in player.GetInventory().GetAllItems())
        {
            if (data is null) continue;
            if (data.m_shared.m_maxQuality > 1) continue;
            var kind = data.m_shared.m_name;
            var equipped = data.m_equipped || player.IsItemEquiped(data);
            var hotbar = data.m_gridPos.y == 0;
            var locked = BaggiLink.IsLocked(data);
            var outside = OutsideGrid(player.GetInventory(), data);
            var demand = data.m_stack;
            // Equipped, locked and outside-grid instances are passed through with their full
            // stack; only depositable ones are limited by the caps.
            var depositable = !equipped && !locked && !outside;
            // Caps limit only the instances that StoreLocal may move. The others pass through with
            // their full stack.
            if (remaining != null && depositable && !(skipHotbar && hotbar))
            {
                remaining.TryGetValue(kind, out var left);
                demand = Mathf.Min(demand, left);
                if (demand <= 0) continue;      // the caps for this kind are used up
                // With a cap of 14 wood and stacks of 10, 10 and 10, the demands are 10 and 4, and
                // the third stack is left out.
                remaining[kind] = left - demand;
            }
            result.Add(new CarriedStack(kind, demand, data.m_shared.m_maxStackSize, equipped, hotbar)
            {
                Locked = locked,
                OutsideGrid = outside,
                Prefab = data.m_dropPrefab != null ? data.m_dropPrefab.name : null,
                Shown = Localization.instance != null ? Localization.instance.Localize(kind) : kind,
            });
        }
        return result;
    }

    private static DepositContainer ToDepositContainer(int id, SourceInfo source,
        List<CarriedStack> carried)
    {
        var dc = ToDepositContainer(id, source.Container, carried);
        dc.Distance = source.Distance;
        return dc;
    }

    private static DepositContainer ToDepositContainer(int id, global::Container container,
        List<CarriedStack> carried)
    {
        var inv = container.GetInventory();
        var dc = new DepositContainer { Id = id, EmptySlots = inv.GetEmptySlots() };
        // Wood stack inventories get no label; other chests keep the label test.
        if (WoodStackSetup.InfoFor(inv) == null)
        {
            dc.Label = ChestLabels.Raw(container);
        }
        foreach (var carry in carried)
        {
            // The chest's count and free space are read once per kind, however many stacks of it
            // are carried.
            if (dc.Holds.ContainsKey(carry.Kind)) continue;   // one count/space per kind is enough
            dc.Holds[carry.Kind] = inv.CountItems(carry.Kind, -1, false);
            dc.FreeStack[carry.Kind] = inv.FindFreeStackSpace(carry.Kind, Game.m_worldLevel);
        }
        return dc;
    }

    /// <summary>
    /// Deposit targets: every zone source, minus wood stack inventories while that feature
    /// is off.
    /// </summary>
    private static List<SourceInfo> DepositSources(Player player, ZoneSet zones)
    {
        var sources = SourceFinder.Find(player, zones);
        // Wood stack inventories drop out of the deposit targets while that feature is off.
        sources.RemoveAll(s => WoodStackSetup.InfoFor(s.Container.GetInventory()) != null
                               && !WoodStackSetup.FeatureOn);
        return sources;
    }
}
