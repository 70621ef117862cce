/*
 * Run a host and one client as separate real-time game processes and check how Disaster Control
 * rules pass between them. The host sends its preset, and the client confirms it and shows it read
 * only. The start is refused when a client's game data differs or the client lacks the mod, and a
 * late join into a modified match is cut off. The Lobby helper starts both processes and returns
 * their outputs.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace Tests;

/// <summary>
/// Tests in this collection never run alongside each other, since each one drives two live
/// processes in real time.
/// </summary>
[CollectionDefinition(nameof(NetworkTests), DisableParallelization = true)]
public class NetworkCollection { }

/// <summary>Host and clients are game processes on this machine, in real time, so they run alone.</summary>
[Collection(nameof(NetworkTests))]
public class NetworkTests
{
    static (string Host, string Client) Lobby(int port, GameRun client, string[] hostCommands, params string[] clientCommands)
    {
        var host = new GameRun().Start(hostCommands, realTime: true);
        // The two-second pause gives the host time to open its lobby before the client's join
        // command runs.
        Thread.Sleep(2000);
        var joined = client.Start(clientCommands, realTime: true);
        return (host.Finish(), joined.Finish());
    }

    [Fact]
    public void HostSendsClientConfirmsAndBothFreeze()
    {
        var (host, client) = Lobby(7811, new GameRun(),
            new[] { "set Rules.Preset Chaos", "lobby custom 7811", "wait 5", "settings", "tab Disaster Control", "wait 1.2", "show", "start", "wait 3" },
            "join 7811", "wait 1.5", "settings", "tab Disaster Control", "wait 1.2", "show", "wait 4", "show");
        Assert.Contains("All connected players confirmed these rules.", host);
        Assert.Contains("Match rules frozen: Chaos;", host);
        Assert.Contains("acknowledged=1", host);
        Assert.Contains("Host rules — read only; confirmed.", client);
        Assert.Contains("Preset\n  [Chaos]", client);
        Assert.Contains("Host rules — locked for this match.", client);
    }

    [Fact]
    public void ClientWithOtherGameDataBlocksTheStart()
    {
        var client = new GameRun();
        // Appending one byte changes the client's game binary, so it no longer matches the host's
        // data, and the host reports the client as player 1.
        File.AppendAllText(Path.Combine(client.Folder, "GameAssembly.dll"), "x");
        var (host, output) = Lobby(7812, client,
            new[] { "set Rules.Preset Chaos", "lobby custom 7812", "wait 5", "settings", "tab Disaster Control", "wait 1.2", "show", "start", "wait 1" },
            "join 7812", "wait 1.5", "settings", "tab Disaster Control", "wait 1.2", "show", "wait 3");
        Assert.Contains("Cannot start: incompatible version or game data on player 1", host);
        Assert.Contains("The game did not start.", host);
        Assert.Contains("Incompatible Disaster Control version, game binary or disaster data. Modified start is blocked.", output);
    }

    [Fact]
    public void StartWaitsForAClientWithoutTheMod()
    {
        var client = new GameRun();
        Directory.Delete(Path.Combine(client.Folder, "BepInEx", "plugins", "DiceKingdomsDisasterControl"), true);
        var (host, _) = Lobby(7813, client,
            new[] { "set Rules.Preset Chaos", "lobby custom 7813", "wait 4", "settings", "tab Disaster Control", "wait 1.2", "show", "start", "wait 1" },
            "join 7813", "wait 4");
        Assert.Contains("Waiting for Disaster Control 0.9.1 on every player.", host);
        Assert.Contains("The game did not start.", host);
    }

    [Fact]
    public void LateJoinRefusedOnceAModifiedMatchStarted()
    {
        // The host starts as soon as its lobby opens, within the two-second pause, so the client
        // arrives after the modified match began and is disconnected.
        var (host, client) = Lobby(7814, new GameRun(),
            new[] { "set Rules.Preset Chaos", "lobby custom 7814", "start", "wait 4" },
            "join 7814", "wait 1.5");
        Assert.Contains("Match rules frozen: Chaos;", host);
        Assert.Contains("Left the match: Disconnected by the host.", client);
    }
}
