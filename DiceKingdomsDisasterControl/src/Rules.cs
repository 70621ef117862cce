/*
 * Defines a match's disaster rule set, maps skull counts onto capped or cycled values under those
 * rules, and keeps host and clients agreed on the rules. The host serializes its local rules and
 * hashes them with the catalog signature into a digest. It sends them over a named message channel
 * to each remote peer until that peer acknowledges the current digest, and clients check, hash and
 * acknowledge them. CanStart gates starting on those acknowledgements. Freeze locks the rules and
 * scales the shared disease and revolt table, which RestoreIntensity undoes on reset. In solo
 * matches, edits are queued and applied at the next harvest phase.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.Json;
using DiceKingdoms.Game;

namespace DiceKingdoms.DisasterControl;
public sealed record Rules
{
    public Preset Preset { get; init; }
    public MeteorTargeting Targeting { get; init; }
    public ExcessSkullMode Excess { get; init; }
    public bool AllowSkullReroll { get; init; }
    public bool ForceMultiMeteor { get; init; }
    /// <summary>
    /// A value of 100 leaves the game's value unchanged. Valid accepts 0..200, and the value feeds
    /// SkullRules.Scale through ApplyIntensity.
    /// </summary>
    public int DiseasePercent { get; init; } = 100;
    public int RevoltPercent { get; init; } = 100;
    /// <summary>
    /// Read by SkullRules.Map only in its fallback branch, where rules are modified but no capping
    /// or cycling mode matched.
    /// </summary>
    public int MeteorLimit { get; init; } = 16;
    /// <summary>
    /// Disaster ids, compared ordinally, so case matters.
    /// </summary>
    public string[] Disabled { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each field is compared with its default. Preset is not compared, so a Rules that only
    /// carries a preset name counts as unmodified.
    /// </summary>
    public bool Modified =>
        Targeting != MeteorTargeting.VanillaTargeting || Excess != ExcessSkullMode.Vanilla || AllowSkullReroll ||
        ForceMultiMeteor || DiseasePercent != 100 || RevoltPercent != 100 || MeteorLimit != 16 || Disabled.Length > 0;
    public bool Enabled(string id) => !Disabled.Contains(id, StringComparer.Ordinal);
    /// <summary>
    /// Peaceful sorts the disabled ids ordinally, so the same set always serializes, and hashes,
    /// the same way. Any preset without its own arm gets default rules tagged with that preset.
    /// </summary>
    public static Rules For(Preset preset, IEnumerable<string> disasters) => preset switch
    {
        Preset.Balanced => new Rules
        {
            Preset = preset,
            Targeting = MeteorTargeting.ProtectCastle,
            Excess = ExcessSkullMode.CyclicDisasters,
            MeteorLimit = 1
        },
        Preset.Peaceful => new Rules
        {
            Preset = preset,
            Targeting = MeteorTargeting.ProtectCastle,
            Excess = ExcessSkullMode.SingleMeteor,
            AllowSkullReroll = true,
            Disabled = disasters.OrderBy(x => x, StringComparer.Ordinal).ToArray()
        },
        Preset.Chaos => new Rules
        {
            Preset = preset,
            ForceMultiMeteor = true,
            MeteorLimit = 32,
            DiseasePercent = 200,
            RevoltPercent = 200
        },
        _ => new Rules { Preset = preset }
    };
    /// <summary>
    /// Disabled is used by Length and All after the null test, and the Distinct count check rejects
    /// duplicate ids.
    /// </summary>
    public bool Valid =>
        Enum.IsDefined(Preset) &&
        Enum.IsDefined(Targeting) &&
        Enum.IsDefined(Excess) &&
        DiseasePercent is >= 0 and <= 200 &&
        RevoltPercent is >= 0 and <= 200 &&
        MeteorLimit is >= 1 and <= 32 &&
        Disabled is not null &&
        Disabled.Length <= 64 &&
        Disabled.All(x => !string.IsNullOrWhiteSpace(x) && x.Length <= 100) &&
        Disabled.Distinct(StringComparer.Ordinal).Count() == Disabled.Length;
}
/// <summary>
/// Two pure helpers with no state: one maps skull counts, the other rescales a percentage.
/// </summary>
public static class SkullRules
{
    /// <summary>
    /// Example with first=3, last=5 under CyclicDisasters: 7 skulls gives (7-3)%3+3 = 4, so excess
    /// skulls wrap back into the 3..5 band. SingleMeteor and NoExcessMeteors clamp to 5. In the
    /// modified fallback with MeteorLimit 1, the cap is 5+1-1 = 5. Long arithmetic keeps the sums
    /// from overflowing int.
    /// </summary>
    public static int Map(int skulls, int firstThreshold, int lastThreshold, Rules rules)
    {
        // Zero or negative skulls, or an inverted or non-positive range, pass through unmapped,
        // and the result is never below 0.
        if (skulls <= 0 || lastThreshold < firstThreshold || lastThreshold <= 0) return Math.Max(0, skulls);
        return rules.Excess switch
        {
            ExcessSkullMode.CyclicDisasters when skulls > lastThreshold =>
                (int)(((long)skulls - firstThreshold) % ((long)lastThreshold - firstThreshold + 1) + firstThreshold),
            ExcessSkullMode.SingleMeteor or ExcessSkullMode.NoExcessMeteors =>
                Math.Min(skulls, lastThreshold),
            _ when rules.Modified => (int)Math.Min(skulls, (long)lastThreshold + rules.MeteorLimit - 1),
            _ => skulls
        };
    }
    /// <summary>
    /// Rounds to the nearest whole percent and clamps to 0..100. For example, 30 at 150% gives
    /// (4500+50)/100 = 45. The long multiply avoids overflow.
    /// </summary>
    public static int Scale(int original, int percent) => (int)Math.Clamp((original * (long)percent + 50) / 100, 0, 100);
}
public sealed partial class RuleSession
{
    internal const string Channel = "Garbetix.DisasterControl.v1";
    /// <summary>
    /// Upper bound in bytes on an incoming message. Receive reads at most one byte past it and
    /// drops anything longer.
    /// </summary>
    private const int MaxPayload = 16_000;
    private Rules active = new();
    private Rules? pending;
    /// <summary>
    /// A GUID in "N" format, 32 hex characters, which is what the length check in Receive expects.
    /// </summary>
    private string session = "";
    private string digest = "";
    /// <summary>
    /// The digest last broadcast by the host. Clearing it makes the next Tick resend to every
    /// remote peer.
    /// </summary>
    private string sent = "";
    private string clientError = "";
    /// <summary>
    /// Host side: the digest each peer last acknowledged, keyed by client id.
    /// </summary>
    private readonly Dictionary<ulong, string> acknowledgements = new();
    private readonly Dictionary<ulong, string> failures = new();
    /// <summary>
    /// Peers that were sent modified rules. They must still acknowledge after the rules revert to
    /// vanilla before CanStart passes.
    /// </summary>
    private readonly HashSet<ulong> exposedPeers = new();
    /// <summary>
    /// Increases each time the digest changes, so clients can drop older packets.
    /// </summary>
    private long revision;
    /// <summary>
    /// Time value before which Tick skips the broadcast and status work.
    /// </summary>
    private float next;
    private bool received;
    private bool frozen;
    /// <summary>
    /// Sticky: once any remote peer is seen, it stays true until Reset, which rules out mid-match
    /// solo edits.
    /// </summary>
    private bool networkEver;
    private bool soloMatch;
    private GameState? game;
    /// <summary>
    /// Together with requestedHarvest, identifies the harvest phase that was current when an edit
    /// was queued, so PhaseBoundary waits for a later one.
    /// </summary>
    private float requestedHarvestEnter;
    private IntPtr requestedHarvest;
    private bool loggedIncoming;
    private Disasters? intensityData;
    /// <summary>
    /// A value of -1 means no original is remembered.
    /// </summary>
    private int originalDisease = -1;
    private int originalRevolt = -1;
    public string Status { get; private set; } = "Open a solo or custom lobby.";
    public Rules Active => active;
    public Rules Draft => pending ?? active;
    /// <summary>
    /// Clearing Healthy blocks CanEdit and any modified start. The pending edit is dropped and the
    /// match is exited.
    /// </summary>
    internal void Fail(Exception error)
    {
        Plugin.Healthy = false;
        pending = null;
        Plugin.Error(error);
        Status = "Disaster Control stopped this match after an execution error. Restart the game.";
        if (game != null) game.Exit(Status);
    }
    public bool Pending => pending is not null;
    internal bool RejectLateJoin => frozen && (active.Modified || soloMatch || pending is not null);
    public bool Frozen => frozen;
    public bool IsHost => game != null && game.IsServer;
    public bool InScope => game != null && game.@interface?.startGame != null && !game.@interface.startGame.isMatchmaking && !game.IsTraining;
    /// <summary>
    /// &amp;&amp; binds tighter than ||: either the lobby has not started and the rules are not
    /// frozen, or the game is a started solo match that has never had a remote peer.
    /// </summary>
    public bool CanEdit => game != null && IsHost && InScope && Plugin.Healthy &&
        (!game.GameStarted && !game.startGame && !frozen ||
         (game.GameStarted && soloMatch && !networkEver && !HasRemotePeers()));
    public string Digest => digest;
    public int AcknowledgedPeers => acknowledgements.Count(p => p.Value == digest);
    /// <summary>
    /// The getter has side effects: it refreshes the digest and writes Status.
    /// </summary>
    public bool CanStart
    {
        get
        {
            RefreshLocal();
            // Vanilla rules that were never sent to anyone need no confirmation.
            if (!active.Modified && exposedPeers.Count == 0) return true;
            if (!Plugin.Healthy || !InScope) { Status = "Modified rules unavailable in this session."; return false; }
            var net = MLAPI.NetworkingManager.Singleton;
            if (net == null || !net.IsServer) return false;
            if (net.PendingClients.Count > 0) { Status = "Waiting for pending connections."; return false; }
            // The server and local ids are skipped. Each other client must have acknowledged
            // exactly the current digest when rules are modified or the client was exposed
            // earlier.
            foreach (var player in net.ConnectedClientsList)
            {
                ulong id = player.ClientId;
                if (id != net.ServerClientId && id != net.LocalClientId &&
                    (active.Modified || exposedPeers.Contains(id)) &&
                    (!acknowledgements.TryGetValue(id, out var value) || value != digest))
                {
                    Status = failures.TryGetValue(id, out var reason)
                        ? $"Cannot start: {reason}"
                        : $"Waiting for Disaster Control {Plugin.Version} on every player.";
                    return false;
                }
            }
            Status = "All connected players confirmed these rules.";
            return true;
        }
    }
    /// <summary>
    /// Re-attaching the same native object is a no-op. A different game object wipes all session
    /// state first.
    /// </summary>
    internal void Attach(GameState value)
    {
        if (game != null && game.Pointer == value.Pointer) return;
        Reset();
        game = value;
        RefreshLocal();
    }
    /// <summary>
    /// Intensity is restored before the state is dropped, so the shared table keeps none of this
    /// match's scaling. A fresh session id makes acknowledgements from the previous lobby no longer
    /// match.
    /// </summary>
    internal void Reset()
    {
        RestoreIntensity();
        game = null; active = new(); pending = null;
        frozen = received = soloMatch = networkEver = false;
        revision = 0; session = Guid.NewGuid().ToString("N"); digest = ""; sent = ""; clientError = "";
        acknowledgements.Clear(); failures.Clear(); exposedPeers.Clear(); next = 0;
    }
    internal void Detach(GameState value) { if (game != null && game.Pointer == value.Pointer) Reset(); }
    /// <summary>
    /// Frozen rules never change here. The host takes its saved settings, and a client that has
    /// received nothing falls back to defaults. A new digest clears acknowledgements and sent,
    /// forcing every peer to confirm again.
    /// </summary>
    private void RefreshLocal()
    {
        if (frozen || game == null) return;
        if (!InScope) { active = new(); return; }
        if (IsHost) active = Plugin.Settings.Local;
        else if (!received) active = new();
        string hash = Hash(Settings.Serialize(active));
        if (hash != digest) { digest = hash; revision++; acknowledgements.Clear(); failures.Clear(); sent = ""; }
    }
    /// <summary>
    /// Prefixing the catalog signature makes identical rule JSON hash differently when the disaster
    /// data differs. Convert.ToHexString yields uppercase hex.
    /// </summary>
    private string Hash(string json) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"{Catalog.Signature}\n{json}")));
    /// <summary>
    /// Settings are saved even when frozen. In that case the rules wait in pending, and game is
    /// non-null because CanEdit required it. Zeroing next makes the next Tick broadcast at once.
    /// </summary>
    public bool Set(Rules rules)
    {
        if (!CanEdit || !rules.Valid) return false;
        Plugin.Settings.Set(rules);
        if (frozen) { pending = rules; requestedHarvest = game.TurnPhase?.TryCast<HarvestPhase>()?.Pointer ?? IntPtr.Zero;
            requestedHarvestEnter = game.TurnPhase?.TryCast<HarvestPhase>()?.enterTime ?? 0; Status = "Changes apply at the next harvest phase."; }
        else RefreshLocal();
        sent = ""; next = 0; return true;
    }
    /// <summary>
    /// Applies only in a solo match that has never been networked. It waits for a harvest phase in
    /// Starting state whose pointer or enter time differs from the one recorded by Set.
    /// </summary>
    internal void PhaseBoundary()
    {
        if (game == null || pending is null || !soloMatch || networkEver || HasRemotePeers()) return;
        if (game.TurnPhase?.TryCast<HarvestPhase>() is not { } phase || phase.State != PhaseState.Starting ||
            phase.Pointer == requestedHarvest && phase.enterTime == requestedHarvestEnter) return;
        // Restoring first means ApplyIntensity scales from the game's originals, not from the
        // previous scaled values.
        RestoreIntensity(); active = pending; pending = null;
        // The digest is computed here directly because RefreshLocal returns early while frozen.
        digest = Hash(Settings.Serialize(active)); revision++;
        ApplyIntensity(); Status = "Solo rules applied at the harvest boundary.";
    }
    /// <summary>
    /// Repeated calls return true. A host must pass CanStart, while a client freezes whatever it
    /// currently holds.
    /// </summary>
    public bool Freeze()
    {
        if (frozen) return true;
        RefreshLocal();
        if (IsHost && !CanStart) return false;
        frozen = true;
        // game is non-null here because IsHost was true.
        soloMatch = IsHost && InScope && game!.@interface.startGame.isSolo && !networkEver && !HasRemotePeers();
        ApplyIntensity();
        Plugin.Instance.Log.LogInfo($"Match rules frozen: {active.Preset}; {digest}; acknowledged={AcknowledgedPeers}");
        return true;
    }
    /// <summary>
    /// Scales the table's Disease and Revolt from the game's originals, remembered once per table,
    /// so repeated calls never compound.
    /// </summary>
    internal void ApplyIntensity()
    {
        var data = Catalog.Data;
        if (data == null) return;
        // If the table object changed, the old table gets its originals back before the new one is
        // recorded.
        if (intensityData != null && intensityData.Pointer != data.Pointer) RestoreIntensity();
        if (intensityData == null) { intensityData = data; originalDisease = data.disease.percentageAffected; originalRevolt = data.revolt.percentageLost; }
        data.disease.percentageAffected = SkullRules.Scale(originalDisease, active.DiseasePercent);
        data.revolt.percentageLost = SkullRules.Scale(originalRevolt, active.RevoltPercent);
    }
    private void RestoreIntensity()
    {
        if (intensityData != null)
        {
            // The -1 sentinel skips a write when no original was recorded.
            if (originalDisease >= 0) intensityData.disease.percentageAffected = originalDisease;
            if (originalRevolt >= 0) intensityData.revolt.percentageLost = originalRevolt;
        }
        intensityData = null; originalDisease = originalRevolt = -1;
    }
    /// <summary>
    /// PhaseBoundary runs on every call, while broadcasting and status updates are throttled by
    /// next.
    /// </summary>
    public void Tick(float now)
    {
        try
        {
            var current = DiceKingdoms.Game.Player.LocalPlayer?.GameState;
            // Without a local player's game state, any attached session is reset.
            if (current == null) { if (game != null) Reset(); Status = "Open a solo or custom lobby."; return; }
            Attach(current);
            if (HasRemotePeers()) networkEver = true;
            PhaseBoundary();
            if (now < next) return;
            next = now + 1; RefreshLocal();
            if (!InScope) { Status = "Original rules: matchmaking / training."; return; }
            if (IsHost)
            {
                // CanStart is evaluated for its Status side effect.
                if (!frozen) { _ = CanStart; if (!active.Modified) Status = "Vanilla — original game rules."; }
                else Status = CanEdit ? (Pending ? "Changes apply at the next harvest phase." : "Solo: changes apply at the next harvest phase.") : "Network rules are locked for this match.";
                var net = MLAPI.NetworkingManager.Singleton; if (net == null) return;
                // The client list is copied into a set of ids, used both to prune and to send.
                var peers = net.ConnectedClientsList.ToArray().Select(p => p.ClientId).ToHashSet();
                // Entries for peers that have disconnected are pruned from all three collections.
                foreach (var stale in acknowledgements.Keys.Where(id => !peers.Contains(id)).ToArray()) acknowledgements.Remove(stale);
                foreach (var stale in failures.Keys.Where(id => !peers.Contains(id)).ToArray()) failures.Remove(stale);
                exposedPeers.RemoveWhere(id => !peers.Contains(id));
                var packet = new Packet { Kind = "rules", Version = Plugin.Version, Session = session, Revision = revision, Digest = digest,
                    Catalog = Catalog.Signature, Rules = Settings.Serialize(active) };
                foreach (ulong peer in peers)
                {
                    if (peer == net.ServerClientId || peer == net.LocalClientId) continue;
                    // The packet is sent when the digest changed since the last broadcast, or when
                    // the peer has not acknowledged it. Unconfirmed peers receive it on every
                    // throttled Tick.
                    if (sent != digest || !acknowledgements.TryGetValue(peer, out var value) || value != digest)
                    {
                        if (active.Modified) exposedPeers.Add(peer);
                        Send(peer, packet);
                    }
                }
                sent = digest;
            }
            else if (!received)
                Status = clientError.Length > 0 ? clientError : "Vanilla until host rules are received.";
            else
                Status = frozen ? "Host rules — locked for this match." : "Host rules — read only; confirmed.";
        }
        catch (Exception exception) { Plugin.Error(exception); Status = "Rules synchronization error; modified start is blocked."; acknowledgements.Clear(); }
    }
    internal void Receive(ulong sender, Il2CppSystem.IO.Stream stream)
    {
        try
        {
            if (!loggedIncoming) { Plugin.Instance.Log.LogInfo("Received first disaster rules protocol message."); loggedIncoming = true; }
            var bytes = new List<byte>(); int value;
            while (bytes.Count <= MaxPayload && (value = stream.ReadByte()) >= 0) bytes.Add((byte)value);
            if (bytes.Count == 0 || bytes.Count > MaxPayload) return;
            var packet = JsonSerializer.Deserialize<Packet>(Encoding.UTF8.GetString(bytes.ToArray()));
            if (packet is null || game == null || !InScope) return;
            var net = MLAPI.NetworkingManager.Singleton; if (net == null) return;
            if (IsHost)
            {
                // Messages from ids that are not connected clients are ignored.
                if (!net.ConnectedClients.ContainsKey(sender)) return;
                // An acknowledgement counts only if the version, session, revision and digest all
                // match. Late acknowledgements for an earlier revision are ignored.
                if (packet.Kind == "ack" && packet.Version == Plugin.Version && packet.Session == session &&
                    packet.Revision == revision && packet.Digest == digest)
                {
                    acknowledgements[sender] = digest; failures.Remove(sender);
                    // A vanilla confirmation releases a peer from the exposed set.
                    if (!active.Modified) exposedPeers.Remove(sender);
                }
                else if (packet.Kind == "error" || packet.Kind == "ack" && packet.Version != Plugin.Version)
                { failures[sender] = "incompatible version or game data on player " + sender; acknowledgements.Remove(sender); }
                return;
            }
            // The host may appear under the manager's server id, the transport's server id, or the
            // id the UNET transport maps from its host and connection.
            var server = net.NetworkConfig.NetworkTransport.ServerClientId;
            bool host = sender == net.ServerClientId || sender == server;
            var unet = net.NetworkConfig.NetworkTransport.TryCast<MLAPI.Transports.UNET.UnetTransport>();
            if (!host && unet != null) host = sender == unet.GetMLAPIClientId((byte)unet.serverHostId, (ushort)unet.serverConnectionId, false);
            if (!host || packet.Kind != "rules") return;
            // A frozen client keeps its rules. After a first accepted packet, a client ignores
            // other sessions and older revisions, but accepts an equal revision and acknowledges
            // it again.
            if (frozen || (received && (packet.Session != session || packet.Revision < revision))) return;
            if (!Plugin.Healthy || packet.Version != Plugin.Version || packet.Catalog != Catalog.Signature)
            {
                // On a mismatch the client reverts to defaults, and the host learns of it through
                // the error packet.
                active = new(); received = false;
                clientError = "Incompatible Disaster Control version, game binary or disaster data. Modified start is blocked.";
                Send(net.ServerClientId, new Packet { Kind = "error", Version = Plugin.Version });
                return;
            }
            var rules = Settings.Parse(packet.Rules);
            // An unknown id throws. The catch only logs it, so the packet is not applied.
            if (rules.Disabled.Any(id => !Catalog.Ids.Contains(id, StringComparer.Ordinal))) throw new ArgumentException("Unknown disaster");
            string check = Hash(Settings.Serialize(rules));
            // The digest is recomputed locally from the parsed rules rather than taken from the
            // packet.
            if (check != packet.Digest || packet.Session.Length != 32 || packet.Revision <= 0) return;
            // The client adopts the host's session and revision, so its acknowledgement echoes
            // values the host will match.
            active = rules; digest = check; session = packet.Session; revision = packet.Revision; received = true; clientError = "";
            Send(net.ServerClientId, new Packet { Kind = "ack", Version = Plugin.Version, Session = session, Revision = revision, Digest = check });
        }
        catch (Exception exception) { Plugin.Error(exception); }
    }
    /// <summary>
    /// JSON wire format. Kind is "rules" from host to client, and "ack" or "error" from client to
    /// host.
    /// </summary>
    public sealed class Packet
    {
        public string Kind { get; set; } = "";
        public string Version { get; set; } = "";
        public string Session { get; set; } = "";
        public long Revision { get; set; }
        public string Digest { get; set; } = "";
        public string Catalog { get; set; } = "";
        public string Rules { get; set; } = "";
    }
    private bool HasRemotePeers()
    {
        var net = MLAPI.NetworkingManager.Singleton;
        // The server and local ids are not counted as remote.
        return net != null && net.ConnectedClientsList.ToArray().Any(p => p.ClientId != net.ServerClientId && p.ClientId != net.LocalClientId);
    }
    private static void Send(ulong peer, Packet packet)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(packet));
        using var stream = new Il2CppSystem.IO.MemoryStream();
        stream.Write(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(bytes), 0, bytes.Length);
        // The stream is rewound after writing, so the send reads from the start.
        stream.Position = 0;
        MLAPI.Messaging.CustomMessagingManager.SendNamedMessage(Channel, peer, stream);
    }
}
/// <summary>
/// Runs before the game's full reset and clears the session, restoring the intensity table, only
/// when the reset object is the attached game.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(GameState), nameof(GameState.FullReset))]
static class ResetRulesPatch
{
    static void Prefix(GameState __instance) => Plugin.Session.Detach(__instance);
}
