/*
 * Check rule logic directly, without a game process: skull mapping, intensity scaling, message
 * validation, the track shuffle bag, and how audio files are found and kept inside a pack folder.
 */
using System;
using System.IO;
using System.Linq;
using DiceKingdoms.DisasterControl;
using DiceKingdoms.VillageAudioOverhaul;
using Xunit;

namespace Tests;

public class RulesTests
{
    static readonly Rules Modified = new() { MeteorLimit = 2 };

    /// <summary>
    /// With thresholds 3 and 12, cyclic mode brings 13 back to 3 and keeps 12 as it is.
    /// Single-meteor and no-excess modes cap 20 at 12, and Vanilla leaves 20 as is.
    /// </summary>
    [Theory]
    [InlineData(ExcessSkullMode.CyclicDisasters, 13, 3)]
    [InlineData(ExcessSkullMode.CyclicDisasters, 12, 12)]
    [InlineData(ExcessSkullMode.SingleMeteor, 20, 12)]
    [InlineData(ExcessSkullMode.NoExcessMeteors, 20, 12)]
    [InlineData(ExcessSkullMode.Vanilla, 20, 20)]
    public void ExcessSkullsMapOntoTheThresholds(ExcessSkullMode mode, int skulls, int mapped) =>
        Assert.Equal(mapped, SkullRules.Map(skulls, 3, 12, new Rules { Excess = mode }));

    [Fact]
    public void ModifiedRulesCapMeteorsAndDegenerateInputPassesThrough()
    {
        // MeteorLimit 2 lets 20 skulls reach 13, one past the upper threshold. A negative count
        // clamps to 0, and reversed thresholds pass 20 through. The Chaos preset alone does not
        // mark rules as Modified.
        Assert.Equal(13, SkullRules.Map(20, 3, 12, Modified));
        Assert.Equal(0, SkullRules.Map(-4, 3, 12, Modified));
        Assert.Equal(20, SkullRules.Map(20, 12, 3, Modified));
        Assert.False(new Rules { Preset = Preset.Chaos }.Modified);
    }

    [Fact]
    public void IntensityRoundsAndClamps()
    {
        // 30 at 150 percent is 45. 33 gives 49.5, which rounds up to 50. 80 at 200 gives 160,
        // which is clamped to 100.
        Assert.Equal(45, SkullRules.Scale(30, 150));
        Assert.Equal(50, SkullRules.Scale(33, 150));
        Assert.Equal(100, SkullRules.Scale(80, 200));
        Assert.Equal(0, SkullRules.Scale(30, 0));
    }

    [Fact]
    public void MessagesWithInvalidRulesAreRefused()
    {
        // A JSON null, 12001 characters, a disease percent of 201 and a duplicate disabled name
        // are all refused, while a Chaos round trip keeps MeteorLimit at 32.
        Assert.Throws<ArgumentException>(() => Settings.Parse("null"));
        Assert.Throws<ArgumentException>(() => Settings.Parse(new string(' ', 12001)));
        Assert.Throws<ArgumentException>(() => Settings.Parse(Settings.Serialize(new Rules { DiseasePercent = 201 })));
        Assert.Throws<ArgumentException>(() => Settings.Parse(Settings.Serialize(new Rules { Disabled = new[] { "A", "A" } })));
        Assert.Equal(32, Settings.Parse(Settings.Serialize(Rules.For(Preset.Chaos, new string[0]))).MeteorLimit);
    }

    [Fact]
    public void ShuffleBagDealsEachTrackOncePerRoundNeverTwiceInARow()
    {
        var bag = new ShuffleBag(5);
        var dealt = Enumerable.Range(0, 300).Select(_ => bag.Next(3)).ToArray();
        // The 300 draws form 100 rounds, each a permutation of 0 to 2, with no repeat even across
        // a round boundary.
        Assert.All(dealt.Chunk(3), round => Assert.Equal(new[] { 0, 1, 2 }, round.Order()));
        Assert.All(dealt.Zip(dealt.Skip(1)), p => Assert.NotEqual(p.First, p.Second));
        Assert.InRange(bag.Next(2), 0, 1);
        Assert.Throws<ArgumentOutOfRangeException>(() => bag.Next(0));
    }

    [Fact]
    public void AudioFilesStayInsideThePack()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // A parent escape, an absolute path, a non-audio extension and a sibling folder that only
        // shares the root's name prefix are all refused.
        Assert.Null(AudioMap.SafeFile(root, "../x.ogg"));
        Assert.Null(AudioMap.SafeFile(root, "/etc/x.ogg"));
        Assert.Null(AudioMap.SafeFile(root, "x.txt"));
        Assert.Null(AudioMap.SafeFile(root, "../" + Path.GetFileName(root) + "2/x.ogg"));
        Assert.Equal(Path.Combine(root, "a", "x.WAV"), AudioMap.SafeFile(root, "a/x.WAV"));
    }

    [Fact]
    public void MapEntriesReplaceDiscoveryAndBadMapsAreRefused()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "menu"));
        foreach (var f in new[] { "menu.ogg", "menu/b.mp3", "menu/a.wav", "menu/notes.txt", "other.wav" }) File.WriteAllText(Path.Combine(root, f), "");
        // Discovery lists menu.ogg first, then the menu folder's audio files in name order, and
        // skips notes.txt. A map entry replaces that list and drops files that don't exist.
        Assert.Equal(new[] { "menu.ogg", "menu/a.wav", "menu/b.mp3" }, AudioMap.Files(root, "menu", new()).Select(p => Path.GetRelativePath(root, p)));
        Assert.Equal(new[] { "other.wav" }, AudioMap.Files(root, "menu", new() { ["menu"] = new[] { "other.wav", "missing.ogg" } }).Select(p => Path.GetRelativePath(root, p)));
        File.WriteAllText(Path.Combine(root, "map.json"), "{ \"Music\": { \"MENU\": [] } }");
        // Map keys ignore case, a missing map file reads as empty, and a null section is refused
        // as invalid data.
        Assert.True(AudioMap.Read(Path.Combine(root, "map.json")).Music.ContainsKey("menu"));
        Assert.Empty(AudioMap.Read(Path.Combine(root, "none.json")).Sfx);
        File.WriteAllText(Path.Combine(root, "map.json"), "{ \"Sfx\": null }");
        Assert.Throws<InvalidDataException>(() => AudioMap.Read(Path.Combine(root, "map.json")));
    }
}
