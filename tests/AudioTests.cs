/*
 * Checks the audio overhaul plug-in by launching the game with a full audio pack and asserting on
 * the log lines it prints. Each test drives one or more separate game processes through console
 * commands. The tests cover decoding, music that follows the game phase, crossfades, the menu
 * playlist, sound effects chosen by context, live settings and unloading.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

public class AudioTests
{
    /// <summary>
    /// "quit" is always appended; without it the game never exits, and Finish would wait two
    /// minutes before throwing.
    /// </summary>
    static string Run(params string[] commands) => new GameRun().WithAudioPack().Run(commands.Append("quit").ToArray());

    [Fact]
    public void AudioPackDecodedAndBadFileKeepsStockAudio()
    {
        var output = Run("wait 3");
        // 23 is every file that WithAudioPack writes except broken.ogg: 18 WAV, 4 OGG and 1 MP3.
        Assert.Contains("Audio pack ready: 23 clips", output);
        Assert.Contains("[Warning:Village Audio Overhaul] InvalidDataException: Invalid audio: broken.ogg", output);
    }

    [Fact]
    public void MusicFollowsTheGamePhase()
    {
        // The disasters phase is expected to go back from combat music to the harvest track, which
        // is the fifth entry of the order below.
        var output = Run("wait 2", "lobby solo", "wait 1", "start", "wait 1", "phase combat", "phase disasters", "win");
        string[] order = { "-> VillageAudio/lobby", "-> VillageAudio/start", "-> VillageAudio/harvest", "-> VillageAudio/combat", "VillageAudio/combat -> VillageAudio/harvest", "-> VillageAudio/victory" };
        // Sorting by first position and getting the list back unchanged proves that the lines
        // appear in this order.
        Assert.Equal(order, order.OrderBy(o => output.IndexOf(o)).ToArray());
        // IndexOf gives -1 for a missing line, which would sort first and could still pass the
        // order check, so every line must also be present.
        Assert.DoesNotContain(order, o => output.IndexOf(o) < 0);
        // With dynamic music off, the menu track keeps playing through the lobby and the match.
        var menu = Run("set General.EnableDynamicMusic false", "wait 2", "lobby solo", "wait 1", "start", "phase combat");
        Assert.Contains("[Music] silence -> VillageAudio/menu", menu);
        Assert.DoesNotContain("-> VillageAudio/combat", menu);
    }

    [Fact]
    public void TransitionsCrossfadeOrCutReplacedTracksOnly()
    {
        // The fade length follows Music.CrossfadeSeconds.
        Assert.Contains("[Music] silence -> VillageAudio/lobby (fade 3.000s)", Run("set Music.CrossfadeSeconds 3", "wait 2", "lobby solo", "wait 1"));
        // Turning crossfade off gives a near-instant cut of 0.001 s, not 0.
        Assert.Contains("[Music] silence -> VillageAudio/lobby (fade 0.001s)", Run("set Music.EnableCrossfade false", "wait 2", "lobby solo", "wait 1"));
        // With music replacement off, the stock MusicCalm track plays with a 2 s fade.
        Assert.Contains("[Music] silence -> MusicCalm (fade 2.000s)", Run("set General.EnableMusicReplacement false", "wait 2", "lobby solo", "wait 1"));
    }

    [Fact]
    public void MenuPlaylistShufflesChainsAndStopsWithTheMenu()
    {
        var output = Run("menu", "wait 12", "lobby solo", "wait 3");
        // Captures each menu track name, such as VillageAudio/m2.mp3.
        var tracks = Regex.Matches(output, @"\[Audio\] MenuMusic: (VillageAudio/m\d\.\w+)").Select(m => m.Groups[1].Value).ToArray();
        Assert.True(tracks.Length >= 6, string.Join(", ", tracks));
        // The pack holds three menu tracks (m1.ogg, m2.mp3 and m3.wav), and all three must be
        // heard.
        Assert.Equal(3, tracks.Distinct().Count());
        // No track may follow itself in the playlist.
        Assert.All(tracks.Zip(tracks.Skip(1)), p => Assert.NotEqual(p.First, p.Second));
        // Nothing from the menu playlist may play after the echoed "> lobby solo" command.
        Assert.DoesNotContain("MenuMusic", output[output.IndexOf("> lobby solo")..]);
    }

    [Fact]
    public void StockEffectsReplacedByRoleButSharedSoundStaysStock()
    {
        var output = Run("set Diagnostics.DebugLogging true", "wait 2", "settings", "click Close", "lobby solo", "wait 1", "place Castle");
        Assert.Contains("[Audio] UIClick: VillageAudio/ui_click.wav", output);
        Assert.Contains("[Audio] Place: VillageAudio/building_place.wav", output);
        Assert.Contains("Shared Sound 'UIBlip' has different semantic roles; keeping stock audio.", output);
    }

    [Fact]
    public void ContextEffectsByResourceBuildingAndUnit()
    {
        var output = Run("lobby solo", "wait 2", "collect Gold 2", "collect Gold 2", "collect Wood 1", "place Farm", "die ARCHER", "die WARLOCK", "die SOLDIER");
        // Two Gold collects with no wait between them play the coin clip once;
        // CollectorClipsKeepPitchOne shows that collects 0.4 s apart play it twice.
        Assert.Single(Regex.Matches(output, "coins_collect_01.ogg"));
        Assert.Contains("[Audio] VillageAudio/SFX/wood_collect: VillageAudio/wood_collect.wav", output);
        Assert.Contains("[Audio] VillageAudio/SFX/farm_place: VillageAudio/farm_place.wav", output);
        Assert.Contains("VillageAudio/SFX/unit_die_archer:", output);
        // WARLOCK deaths use the unit_die_wizard clip, and SOLDIER falls back to the generic
        // unit_die clip mapped under ClipEvents.
        Assert.Contains("VillageAudio/SFX/unit_die_wizard:", output);
        Assert.Contains("[Audio] VillageAudio/SFX/unit_die: VillageAudio/unit_die.wav", output);
    }

    [Fact]
    public void DestroyedBuildingPlaysItsSound()
    {
        var output = Run("lobby solo", "wait 2", "hit Farm 50", "hit Farm 0");
        Assert.Single(Regex.Matches(output, "building_destroyed.wav"));
        // The clip plays once, only after the farm reaches 0 and not after the hit that leaves 50.
        Assert.True(output.IndexOf("building_destroyed.wav") > output.IndexOf("> hit Farm 0"));
    }

    [Fact]
    public void CollectorClipsKeepPitchOne()
    {
        var output = Run("lobby solo", "wait 2", "collect Gold 1", "wait 0.4", "collect Gold 1", "collect Wood 1", "wait 0.4", "collect Wood 1");
        // Both gold plays keep pitch 1.00, while a wood play is expected at pitch 1.10.
        Assert.Equal(2, Regex.Matches(output, @"coins_collect_01\.ogg volume=0\.68 pitch=1\.00").Count);
        Assert.Contains("wood_collect.wav volume=0.68 pitch=1.10", output);
    }

    [Fact]
    public void LiveSettingsApplyAtOnce()
    {
        var output = Run("wait 2", "lobby solo", "wait 1", "settings", "set Volume.SFXVolume 0", "click Close", "settings", "set Volume.SFXVolume 0.5",
            "set General.EnableSFXReplacement false", "click Close", "set General.EnableMusicReplacement false");
        // Setting SFX volume to 0 plays the replaced click at 0.00 and marks it muted.
        Assert.Contains("UIClick: VillageAudio/ui_click.wav volume=0.00 pitch=1.00 loop=False muted", output);
        // With SFX replacement off, the stock "click" clip plays at volume 0.80.
        Assert.Contains("[Audio] UIClick: click volume=0.80", output);
        Assert.Contains("[Music] silence -> MusicCalm", output);
    }

    [Fact]
    public void UnloadRestoresStockSounds()
    {
        var output = Run("wait 2", "lobby solo", "wait 1", "unload", "settings", "click Close");
        // Only output after the echoed "> unload" counts, so the stock sounds must return after
        // unloading.
        Assert.Contains("[Music] silence -> MusicCalm", output[output.IndexOf("> unload")..]);
        Assert.Contains("[Audio] UIClick: click volume=0.80", output[output.IndexOf("> unload")..]);
    }
}
