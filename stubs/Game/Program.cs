// The stand-in game: BepInEx's chainloader (every plug-in under BepInEx/plugins is created and
// loaded), then the game's frames, driven by the player's commands read from standard input.
// With "--step S" each frame lasts S seconds of game time and no real time (for tests).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn;

static class Program
{
    static readonly List<BasePlugin> plugins = new();
    static float? step;
    static MainMenu? menu;
    static World.Match? match;
    static readonly System.Random random = new(3);

    static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Length == 2 && args[0] == "--step") step = float.Parse(args[1], CultureInfo.InvariantCulture);
        // Plug-ins load in file-path order, with no sorting by BepInDependency, no BepInProcess
        // filter and no check for a repeated GUID, unlike BepInEx's chainloader, which orders
        // plug-ins by their dependencies and skips any whose BepInProcess names another process.
        foreach (var file in Directory.Exists(Paths.PluginPath) ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Order() : Enumerable.Empty<string>())
            foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BasePlugin).IsAssignableFrom(t)))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>()!;
                Console.WriteLine($"[Info:BepInEx] Loading [{meta.Name} {meta.Version}]");
                try { var plugin = (BasePlugin)Activator.CreateInstance(type)!; plugins.Add(plugin); plugin.Load(); }
                catch (Exception e) { Console.WriteLine($"[Error:BepInEx] {meta.Name}: {e}"); }
            }
        World.Boot();
        NetworkEvents();
        GameState.Left += () => { match = null; MLAPI.NetworkingManager.Singleton?.Shutdown(); Menu(); };
        var input = new BlockingCollection<string>();
        new Thread(() => { string? line; while ((line = Console.ReadLine()) != null) input.Add(line); input.CompleteAdding(); }) { IsBackground = true }.Start();
        Frame();
        while (true)
        {
            string? line = null;
            if (step != null) { if (!input.TryTake(out line, Timeout.Infinite)) line = "quit"; }
            else if (!input.TryTake(out line, 0)) { if (input.IsCompleted) line = "quit"; else { Frame(); continue; } }
            line = line!.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            try { if (!Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries))) return 0; }
            catch (Exception e) when (e is not OutOfMemoryException) { Console.WriteLine("[Error:Game] " + e.Message); }
            Frame();
        }
    }

    static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    static void Frame()
    {
        // A fixed step lets background work (such as loading an audio pack) finish first, as it would in real time.
        if (step is float s) { SpinWait.SpinUntil(() => ThreadPool.PendingWorkItemCount == 0 && Busy() == 0, 5000); Frames.Step(s); return; }
        Thread.Sleep(16);
        float now = (float)clock.Elapsed.TotalSeconds;
        Frames.Step(Math.Max(0, now - Time.time));
    }
    static int Busy() { ThreadPool.GetMaxThreads(out int max, out _); ThreadPool.GetAvailableThreads(out int free, out _); return max - free; }
    static void Wait(float seconds) { float end = Time.time + seconds; while (Time.time < end) Frame(); }

    static void Menu()
    {
        if (menu) return;
        SceneManager.LoadScene(BasePlugin.Kept.Append(World.Root));
        menu = World.Menu();
    }
    static void Lobby(bool solo, bool matchmaking, bool training, bool multiMeteor, int? port, int? join)
    {
        if (match != null) match.Game.FullReset();
        if (menu) menu!.enabled = false;
        MLAPI.NetworkingManager.Singleton?.Shutdown();
        SceneManager.LoadScene(BasePlugin.Kept.Append(World.Root));
        menu = null;
        if (join is int j) MLAPI.NetworkingManager.StartClient(j); else MLAPI.NetworkingManager.StartHost(port);
        match = World.Lobby(solo, matchmaking, training, multiMeteor);
    }
    static void NetworkEvents()
    {
        MLAPI.NetworkingManager.GameStarted += () => { if (match != null && !match.Game.GameStarted) match.Game.StartGame(); };
        MLAPI.NetworkingManager.Disconnected += reason => { if (match != null) match.Game.Exit(reason); };
    }

    static World.Match Match => match ?? throw new InvalidOperationException("Not in a match.");

    static bool Run(string[] a)
    {
        string rest = string.Join(' ', a.Skip(1));
        switch (a[0])
        {
            case "wait": Wait(float.Parse(a[1], CultureInfo.InvariantCulture)); break;
            case "set": Set(a[1], string.Join(' ', a.Skip(2))); break;
            case "menu": Menu(); break;
            case "lobby":
                Lobby(a[1] == "solo", a[1] == "matchmaking", a[1] == "training", a.Contains("multimeteor"), a[1] == "custom" ? int.Parse(a[2]) : null, null);
                Console.WriteLine($"Lobby: {a[1]}{(a[1] == "custom" ? " on port " + a[2] : "")}.");
                break;
            case "join": Lobby(false, false, false, false, null, int.Parse(a[1])); Console.WriteLine("Joining port " + a[1] + "."); break;
            case "start":
                if (!Match.Game.IsServer) { Console.WriteLine("Only the host can start."); break; }
                Match.Game.startGame = true;
                for (int i = 0; i < 3 && !Match.Game.GameStarted; i++) Frame();
                if (!Match.Game.GameStarted) Console.WriteLine("The game did not start.");
                break;
            case "phase":
                var game = Match.Game;
                Phase phase = a[1] switch { "start" => game.startPhase, "harvest" => game.harvestPhase, "disasters" => game.disastersPhase, "build" => game.buildPhase, "combat" => game.combatPhase, _ => throw new ArgumentException("Unknown phase " + a[1]) };
                if (phase == game.harvestPhase) World.NewHarvest(Match);
                game.combatPhase.decisive = a.Contains("decisive");
                game.ChangeTurnPhase(phase);
                break;
            case "skulls":
                var storage = Match.Island.statistics.storage; storage.stored.disaster = int.Parse(a[1]); Match.Island.statistics.storage = storage;
                Match.Harvest.disasterGauge.Value = storage.stored.disaster;
                Console.WriteLine("Stored skulls: " + a[1]);
                break;
            case "disasters": Disasters(); break;
            case "roll":
                Match.Harvest.Roll(random);
                int n = 0;
                foreach (var d in Match.Harvest.sortedDices) Console.WriteLine($"Die {++n} ({Match.Island.grid.Buildings.First(b => b.id.value == d.id.value).type.name}): {Match.Harvest.Data.Yield(d.id)}");
                Console.WriteLine("Gauge: " + Match.Harvest.disasterGauge.Value);
                break;
            case "select":
                var die = Match.Harvest.sortedDices[int.Parse(a[1]) - 1];
                Console.WriteLine($"Die {a[1]} {(Match.Harvest.InputSelect(die) ? die.state == HarvestInterface.BuildingDice.State.Selected ? "selected" : "unselected" : "refused")}.");
                break;
            case "gauge":
                var gauge = Match.Harvest.disasterGauge;
                for (int i = 0; i < gauge.icons.Count; i++)
                {
                    var icon = gauge.icons[i];
                    var names = string.Join("/", gauge.disasters.Values.Where(d => d is not Starvation && d.threshold == gauge.thresholds[i]).Select(d => d.GetType().Name));
                    Console.WriteLine($"Icon {gauge.thresholds[i]}: {names} {icon.disasterImage.color}{(icon.Selected ? " selected x" + icon.Multiplier : "")}");
                }
                break;
            case "collect":
                var particle = World.Particle(Match, Enum.Parse<Resource>(a[1], true), a.Length > 2 ? int.Parse(a[2]) : 1);
                particle.OnEnd(); UnityEngine.Object.Destroy(particle.gameObject);
                break;
            case "place": Match.Placer.CurrentBuildingType = World.Types[a[1]]; Match.Placer.Place(); break;
            case "die": var unit = World.Unit(Match, Enum.Parse<UnitType>(a[1], true)); unit.OnDie(); UnityEngine.Object.Destroy(unit.gameObject); break;
            case "hit": Match.Visuals.First(v => v.type.name == a[1]).SetHealth(float.Parse(a[2], CultureInfo.InvariantCulture)); break;
            case "win": Match.Game.Outcome = 1; break;
            case "lose": Match.Game.Outcome = -1; break;
            case "exit": Match.Game.Exit("Player left the match."); break;
            case "settings": World.Settings.Open(); break;
            case "close": World.Settings.Close(); break;
            case "tab": Click(Window.GetComponentsInChildren<BaseButton>(false).FirstOrDefault(b => Caption(b) == rest && b.transform.parent?.name == "Titles")
                ?? throw new ArgumentException("No tab " + rest)); break;
            case "click": Click(FindButton(rest)); break;
            case "show": Show(); break;
            case "unload": foreach (var p in plugins) p.Unload(); break;
            case "quit": foreach (var p in plugins) p.Unload(); return false;
            default: Console.WriteLine("Unknown command: " + a[0]); break;
        }
        return true;
    }

    static void Set(string name, string value)
    {
        int dot = name.IndexOf('.');
        var entry = plugins.SelectMany(p => p.Config.Entries).FirstOrDefault(e => e.Section == name[..dot] && e.Key == name[(dot + 1)..])
            ?? throw new ArgumentException("No config entry " + name);
        entry.SetSerializedValue(value);
        Console.WriteLine($"{name} = {entry.GetSerializedValue()}");
    }

    /// <summary>The disasters phase for the island: its occurrences, each executed to its end.</summary>
    static void Disasters()
    {
        var game = Match.Game;
        if (game.TurnPhase?.TryCast<DisastersPhase>() == null) game.ChangeTurnPhase(game.disastersPhase);
        var occurrences = game.disastersPhase.RandomOccurrences(Match.Island);
        if (occurrences.Length == 0) Console.WriteLine("No disaster.");
        foreach (var o in occurrences)
        {
            if (o == null) continue;
            var steps = o.Execute().GetEnumerator();
            while (steps.MoveNext()) { }
            Console.WriteLine($"Disaster {o.Disaster.GetType().Name}: {(o.Report.Length > 0 ? o.Report : "no effect")}");
        }
    }

    static Transform Window => World.Settings.gameObject.activeInHierarchy ? World.Settings.transform : throw new InvalidOperationException("The settings window is closed.");
    static string Caption(BaseButton b) => b.GetComponentInChildren<TextMeshProUGUI>(true)?.text ?? "";
    static void Click(BaseButton button) { Console.WriteLine($"Click [{Caption(button)}]"); button.Click(); }
    static Transform VisibleTab() => Window.GetComponentInChildren<TabArea>(false)!.tabs.First(t => t.content.gameObject.activeInHierarchy).content;

    /// <summary>The value button of the row labelled text, or the button captioned text.</summary>
    static BaseButton FindButton(string text)
    {
        foreach (var t in VisibleTab().GetComponentsInChildren<TextMeshProUGUI>(false).Where(t => t.text == text))
            if (t.transform.parent?.Find("Value") is { } value && value.GetComponentInChildren<BaseButton>(false) is { } b) return b;
        return Window.GetComponentsInChildren<BaseButton>(false).FirstOrDefault(b => Caption(b) == text) ?? throw new ArgumentException("No button " + text);
    }

    /// <summary>Every active text and button caption of the visible tab, top to bottom.</summary>
    static void Show()
    {
        foreach (var t in VisibleTab().GetComponentsInChildren<TextMeshProUGUI>(false))
            Console.WriteLine(t.GetComponentInParentButton() ? $"  [{t.text}]" : t.text);
    }
    static bool GetComponentInParentButton(this TextMeshProUGUI t) => t.transform.parent != null && t.transform.parent.GetComponent<BaseButton>() != null;
}
