/*
 * Checks the disaster control plug-in: the catalog it writes to its config file, presets, the
 * in-game settings tab, original rules in matchmaking and training, and how skulls turn into
 * disasters. Most tests build a solo match with Solo, which runs setup commands in the menu, then
 * "lobby solo" and "start", then the match commands and "quit". Assertions read the game's output
 * and, where noted, the config file that stays in the run's folder after the process exits.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

public class DisasterControlTests
{
    /// <summary>
    /// before runs ahead of the lobby, so settings changed there are in place when the match rules
    /// are frozen at start.
    /// </summary>
    static string Solo(GameRun game, string[] before, params string[] during) =>
        game.Run(before.Concat(new[] { "lobby solo", "start" }).Concat(during).Append("quit").ToArray());

    [Fact]
    public void CatalogHasOneEntryPerDisasterButStarvation()
    {
        var game = new GameRun();
        // A run that only quits is enough for the plug-in to log its scale and write the config
        // with its disaster catalog.
        var output = game.Run("quit");
        Assert.Contains("Native disaster scale:", output);
        Assert.Contains("inclusive period=10", output);
        // Collects each disaster key written as enabled; 12 entries must exist, and Starvation
        // must not be one of them.
        var entries = Regex.Matches(File.ReadAllText(game.DisasterConfig), @"^DiceKingdoms\.Game\.(\w+) = True", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(12, entries.Length);
        Assert.DoesNotContain("Starvation", entries);
    }

    [Fact]
    public void ConfigPresetAppliesOtherEditsMakeCustomUndefinedGivesDefault()
    {
        var game = new GameRun();
        // GameRun does not copy BepInEx/config, so the folder must be created before a config is
        // written ahead of the first run.
        Directory.CreateDirectory(Path.GetDirectoryName(game.DisasterConfig)!);
        File.WriteAllText(game.DisasterConfig, "[Rules]\nPreset = Peaceful\n");
        // The first match freezes Peaceful; after "exit", editing MeteorLimit turns the preset
        // into Custom for the second match.
        var output = Solo(game, new string[0], "exit", "set Rules.MeteorLimit 8", "lobby solo", "start");
        Assert.Contains("Match rules frozen: Peaceful;", output);
        Assert.Contains("Match rules frozen: Custom;", output);
        // The Peaceful preset's disabled Meteorite is written back to the file.
        Assert.Contains("DiceKingdoms.Game.Meteorite = False", File.ReadAllText(game.DisasterConfig));

        // 42 is no known preset, so the frozen rules fall back to Vanilla.
        File.WriteAllText(game.DisasterConfig, "[Rules]\nPreset = 42\nForceMultiMeteor = true\n");
        Assert.Contains("Match rules frozen: Vanilla;", Solo(game, new string[0]));
    }

    [Fact]
    public void SettingsTabEditsRulesAndSavesConfig()
    {
        var game = new GameRun();
        // In the tab, clicking Preset moves it from Vanilla to Balanced, clicking Meteorite
        // disables it and makes the preset Custom, and clicking Русский switches the labels to
        // Russian.
        var output = game.Run("lobby solo", "wait 1.5", "settings", "tab Disaster Control", "show", "click Preset", "show", "click Meteorite", "wait 1.1", "show", "click Русский", "show", "quit");
        Assert.Contains("Vanilla — original game rules.", output);
        Assert.Contains("Preset\n  [Balanced]", output);
        Assert.Contains("Meteorite\n  [Disabled]", output);
        Assert.Contains("Пресет\n  [Custom]", output);
        var config = File.ReadAllText(game.DisasterConfig);
        Assert.Contains("Preset = Custom", config);
        Assert.Contains("DiceKingdoms.Game.Meteorite = False", config);
        Assert.Contains("Language = ru", config);
    }

    [Fact]
    public void MatchmakingAndTrainingKeepOriginalRules()
    {
        var game = new GameRun();
        // Chaos is set beforehand, yet the matchmaking lobby shows Vanilla and clicking Preset
        // does not move it to Balanced.
        var output = game.Run("set Rules.Preset Chaos", "lobby matchmaking", "wait 1.5", "settings", "tab Disaster Control", "click Preset", "show", "start", "quit");
        Assert.Contains("Original rules: matchmaking / training.", output);
        Assert.Contains("Click [Vanilla]", output);
        Assert.DoesNotContain("[Balanced]", output);
        Assert.Contains("Match rules frozen: Vanilla;", output);
        Assert.Contains("Match rules frozen: Vanilla;", game.Run("lobby training", "start", "quit"));
    }

    [Fact]
    public void DisabledDisastersNeverOccurAndExcessSkullsRescale()
    {
        var output = Solo(new GameRun(), new[] { "set Rules.ExcessSkullMode CyclicDisasters", "set Disasters.DiceKingdoms.Game.Robbers false" },
            "skulls 15", "disasters", "skulls 14", "disasters", "skulls 3", "disasters");
        Assert.Contains("Disaster Lightning: happened", output); // (15 - 3) % 10 + 3 = 5
        Assert.Contains("Disaster Disease:", output);
        Assert.Contains("No disaster.", output);
        // SingleMeteor turns the 15 skulls into exactly one meteorite.
        Assert.Equal(1, Regex.Matches(Solo(new GameRun(), new[] { "set Rules.ExcessSkullMode SingleMeteor" }, "skulls 15", "disasters"), "Disaster Meteorite").Count);
    }

    [Fact]
    public void MultiMeteorForcedCutOrLimited()
    {
        // Counts the meteorites logged after 15 skulls in a new game with one setting changed.
        static int Meteors(string setting, string lobby) => Regex.Matches(new GameRun().Run(setting, lobby, "start", "skulls 15", "disasters", "quit"), "Disaster Meteorite").Count;
        // ForceMultiMeteor gives 4 meteorites even in a plain solo lobby, as many as a multimeteor
        // lobby does under Vanilla.
        Assert.Equal(4, Meteors("set Rules.ForceMultiMeteor true", "lobby solo"));
        Assert.Equal(1, Meteors("set Rules.ExcessSkullMode NoExcessMeteors", "lobby solo multimeteor"));
        Assert.Equal(2, Meteors("set Rules.MeteorLimit 2", "lobby solo multimeteor"));
        Assert.Equal(4, Meteors("set Rules.Preset Vanilla", "lobby solo multimeteor"));
    }

    [Fact]
    public void IntensityScaledWhileActiveAndRestoredOnLeaving()
    {
        // Disease at 200% must double to 60%; back in matchmaking, the original rules give 30% for
        // the same 4 skulls.
        var output = Solo(new GameRun(), new[] { "set Rules.DiseaseIntensityPercent 200", "set Rules.RevoltIntensityPercent 50" },
            "skulls 4", "disasters", "skulls 7", "disasters", "exit", "lobby matchmaking", "start", "skulls 4", "disasters");
        Assert.Contains("Disaster Disease: 60% of the population affected", output);
        Assert.Contains("Disaster Revolt: 20% of military points lost", output);
        Assert.Contains("Disaster Disease: 30% of the population affected", output);
    }

    [Fact]
    public void GaugeDimsDisabledDisasters()
    {
        // Robbers starts disabled and is re-enabled in the tab; the new state shows in the gauge
        // only after the next harvest phase.
        var output = Solo(new GameRun(), new[] { "set Disasters.DiceKingdoms.Game.Robbers false" }, "skulls 4", "skulls 4", "gauge",
            "settings", "tab Disaster Control", "click Robbers", "close", "phase harvest", "skulls 4", "gauge");
        // A second set dims from the original colour, not again; enabling the disaster puts the colour back.
        var robbers = Regex.Matches(output, @"Icon 3: Robbers (.*)").Select(m => m.Groups[1].Value).ToArray();
        // First the dimmed colour, about 0.35 of each original RGB channel with alpha 0.60, then
        // the full original colour once Robbers is enabled.
        Assert.Equal(new[] { "RGBA(0.31, 0.21, 0.07, 0.60)", "RGBA(0.90, 0.60, 0.20, 1.00)" }, robbers);
        Assert.Contains("Icon 4: Disease RGBA(0.40, 0.80, 0.30, 1.00) selected x1", output);
    }

    [Fact]
    public void SkullDiceCanBeRerolledAndGaugeCountsHarvestedSkulls()
    {
        var vanilla = Solo(new GameRun(), new string[0], "phase harvest", "roll", "select 2");
        // Under the original rules a die showing a skull cannot be selected for a reroll.
        Assert.Contains("Die 2 (Lumberjack): 2 skull", vanilla);
        Assert.Contains("Die 2 refused.", vanilla);
        var reroll = Solo(new GameRun(), new[] { "set Rules.AllowSkullReroll true" }, "phase harvest", "roll", "select 2", "roll");
        Assert.Contains("Die 2 selected.", reroll);
        // With rerolls allowed, the gauge is expected to fall from 3 to 2 as die 2 goes from 2
        // skulls to 1.
        Assert.Contains("Gauge: 3", reroll);
        Assert.Contains("Die 2 (Lumberjack): 1 skull", reroll);
        Assert.Contains("Gauge: 2", reroll);
    }

    [Theory]
    [InlineData("ProtectCastle")]
    [InlineData("SaferTargeting")]
    public void MeteorTargetingSparesTheCastle(string targeting)
    {
        // Without a targeting rule, 12 skulls hit the castle; either targeting mode must leave it
        // untouched.
        Assert.Contains("castle hit", Solo(new GameRun(), new string[0], "skulls 12", "disasters"));
        Assert.Contains("castle untouched", Solo(new GameRun(), new[] { "set Rules.MeteorTargeting " + targeting }, "skulls 12", "disasters"));
    }

    [Fact]
    public void SoloChangeAppliesAtTheNextHarvest()
    {
        // The edit is made during a harvest, so that harvest keeps 30% and only the next harvest
        // applies the new value.
        var output = Solo(new GameRun(), new string[0], "settings", "tab Disaster Control", "phase harvest", "click Disease intensity", "wait 1.1", "show",
            "skulls 4", "disasters", "phase harvest", "disasters");
        Assert.Contains("Changes apply at the next harvest phase.", output);
        Assert.Contains("Disaster Disease: 30% of the population affected", output);
        Assert.Contains("Disaster Disease: 38% of the population affected", output);
    }
}
