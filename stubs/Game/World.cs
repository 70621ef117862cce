// The stand-in game's data: the stock sounds, the settings window, the menu, and a lobby with
// its GameState, one island, the harvest screen, counters, placers and visuals.
using System.Collections.Generic;
using System.Linq;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceKingdoms.Interface.Particles;
using DiceKingdoms.Meta;
using TMPro;
using Unity.Mathematics;
using UnityEngine;

namespace StandIn;

static class World
{
    public static readonly GameObject Root = new("Game");
    public static readonly AudioSources UiAudio = Child<AudioSources>(Root, "UI Audio");
    public static readonly Disasters Table = new();
    public static readonly Dictionary<string, Sound> Sounds = new();
    public static readonly Dictionary<string, BuildingType> Types = new();
    public static SettingSetsInterface Settings = null!;

    static Sound Stock(string name, string clip, float seconds, bool loop = false, float pitch = 1)
    {
        var sound = ScriptableObject(new Sound { clips = new[] { new AudioClip(clip, seconds) }, minVolume = .8f, maxVolume = .8f, loop = loop, minPitch = pitch, maxPitch = pitch }, name);
        return Sounds[name] = sound;
    }
    static T ScriptableObject<T>(T value, string name) where T : UnityEngine.Object { value.name = name; return value; }
    static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name); go.AddComponent<RectTransform>().SetParent(parent.transform, false); return go.AddComponent<T>();
    }
    static TextMeshProUGUI Text(GameObject parent, string text)
    {
        var t = Child<TextMeshProUGUI>(parent, "Text"); t.text = text; t.gameObject.AddComponent<Label>().visual = t; return t;
    }
    static BaseButton Button(GameObject parent, string name, string caption)
    {
        var b = Child<BaseButton>(parent, name);
        b.unityButton = b.gameObject.AddComponent<UnityEngine.UI.Button>();
        b.clickSound = Sounds["UIClick"]; b.hoverSound = Sounds["UIBlip"];
        Text(b.gameObject, caption);
        return b;
    }

    /// <summary>What the game has from the start: stock sounds, the disaster table and the settings window.</summary>
    public static void Boot()
    {
        BaseButton.UiAudio = UiAudio;
        Stock("UIClick", "click", .2f); Stock("UIBlip", "blip", .1f);
        Stock("Place", "place", .5f); Stock("Rotate", "rotate", .3f);
        Stock("DiceMove", "dice_move", .4f); Stock("DiceSkull", "dice_skull", .6f); Stock("DicePop", "dice_pop", .3f);
        Stock("HarvestResource", "harvest_collect", .5f);
        Stock("BuildingHit", "building_hit", .7f); Stock("UnitDeath", "unit_death", .8f);
        Stock("MenuMusic", "music_menu", 90, true);
        Stock("MusicCalm", "music_calm", 120, true); Stock("MusicCombat", "music_combat", 100, true); Stock("MusicDecisive", "music_decisive", 80, true);
        Stock("MusicWinning", "music_winning", 6); Stock("MusicLosing", "music_losing", 6);
        var faces = new Dictionary<string, ResourceAmount[]>
        {
            ["Farm"] = new[] { new ResourceAmount { food = 2 }, new ResourceAmount { food = 3 }, new ResourceAmount { disaster = 1 } },
            ["Lumberjack"] = new[] { new ResourceAmount { wood = 2 }, new ResourceAmount { disaster = 1 }, new ResourceAmount { disaster = 2 } },
            ["Quarry"] = new[] { new ResourceAmount { stone = 2 }, new ResourceAmount { disaster = 1 } },
            ["GoldMine"] = new[] { new ResourceAmount { gold = 1 }, new ResourceAmount { elixir = 1 }, new ResourceAmount { disaster = 1 } },
        };
        foreach (var (name, f) in faces) Types[name] = ScriptableObject(new BuildingType { faces = f }, name);
        Types["Castle"] = ScriptableObject(new BuildingTypeCastle { footprint = new int2(2, 2) }, "Castle");
        Table.Init();

        var window = new GameObject("Settings"); window.transform.SetParent(Root.transform, false);
        Settings = window.AddComponent<SettingSetsInterface>();
        Settings.closeButton = Button(window, "Close", "Close");
        Settings.closeButton.onClick!.AddListener(new System.Action(Settings.Close));
        var area = Child<TabArea>(window, "Tabs");
        var titles = new GameObject("Titles"); titles.transform.SetParent(area.transform, false);
        var tabs = new List<TabArea.TabDefinition>();
        foreach (var (title, line) in new[] { ("General", "Language: English"), ("Audio", "Master volume: 100%") })
        {
            var content = new GameObject(title).AddComponent<RectTransform>(); content.SetParent(area.transform, false);
            Text(content.gameObject, line);
            var button = Button(titles, title, title);
            area.titleIndex.Add(button.gameObject, tabs.Count);
            tabs.Add(new TabArea.TabDefinition { title = button, content = content });
        }
        area.tabs = tabs.ToArray();
        area.SelectTab(0);
        var toggle = Child<Toggle>(window, "Fullscreen"); toggle.clickSound = Sounds["UIBlip"];
        window.SetActive(false);
    }

    public static MainMenu Menu()
    {
        var menu = new GameObject("MainMenu").AddComponent<MainMenu>();
        menu.enabled = false; menu.audioSources = UiAudio; menu.menuMusic = Sounds["MenuMusic"]; menu.enabled = true;
        return menu;
    }

    public sealed class Match
    {
        public GameState Game = null!;
        public Island Island = null!;
        public HarvestInterface Harvest = null!;
        public AudioSources Audio = null!;
        public Dictionary<Resource, ResourceStorageInterface> Counters = new();
        public BuildingPlacer Placer = null!;
        public List<BuildingVisual> Visuals = new();
    }

    /// <summary>A lobby's scene: its GameState, the island and the interface around it.</summary>
    public static Match Lobby(bool solo, bool matchmaking, bool training, bool multiMeteor)
    {
        var m = new Match();
        var root = new GameObject("Match");
        m.Audio = Child<AudioSources>(root, "Match Audio");
        var go = new GameObject("GameState"); go.transform.SetParent(root.transform, false);
        go.SetActive(false);
        var game = m.Game = go.AddComponent<GameState>();
        game.@interface.startGame = new StartGameMenu { isSolo = solo, isMatchmaking = matchmaking };
        game.IsTraining = training;
        game.lobbySettings.multiMeteor = multiMeteor;
        game.startPhase = go.AddComponent<StartPhase>(); game.harvestPhase = go.AddComponent<HarvestPhase>();
        game.disastersPhase = go.AddComponent<DisastersPhase>(); game.buildPhase = go.AddComponent<BuildPhase>(); game.combatPhase = go.AddComponent<CombatPhase>();
        game.disastersPhase.disasters = Table; game.disastersPhase.game = game;

        var grid = new Grid { tiles = new GroundTile[8, 8] };
        grid.tiles[0, 7] = grid.tiles[7, 0] = GroundTile.Water;
        var island = m.Island = game.island = new Island { grid = grid };
        island.statistics.storage = new ResourceStorage(new ResourceAmount { food = 20, wood = 10, gold = 5 }, new ResourceAmount { food = 99, wood = 99, stone = 99, gold = 99, elixir = 99, disaster = 99 });
        int id = 0;
        foreach (var (name, x, y) in new[] { ("Castle", 3, 3), ("Farm", 1, 1), ("Lumberjack", 6, 1), ("Quarry", 1, 6), ("GoldMine", 6, 6) })
            grid.Buildings.Add(new Building { id = new Building.Id { value = ++id }, type = Types[name], position = new int2(x, y) });
        Player.LocalPlayer = new Player { GameState = game };

        var music = Child<Music>(root, "Music");
        music.GameState = game; music.audioSources = Child<AudioSources>(music.gameObject, "Music Audio");
        music.calmTrack = Sounds["MusicCalm"]; music.combatTrack = Sounds["MusicCombat"]; music.combatDecisiveTrack = Sounds["MusicDecisive"];
        music.winningTrack = Sounds["MusicWinning"]; music.loosingTrack = Sounds["MusicLosing"];

        var harvest = m.Harvest = Child<HarvestInterface>(root, "Harvest");
        harvest.audioSources = m.Audio;
        harvest.moveDiceSound = Sounds["DiceMove"]; harvest.skullDiceSound = Sounds["DiceSkull"]; harvest.dicePopSound = Sounds["DicePop"]; harvest.harvestResourceSound = Sounds["HarvestResource"];
        harvest.Data = new HarvestData { Island = island };
        var gauge = harvest.disasterGauge = Child<DisasterGauge>(root, "Gauge");
        gauge.disasters = Table;
        var palette = new[] { new Color(.9f, .6f, .2f), new Color(.4f, .8f, .3f), new Color(.9f, .9f, .3f), new Color(.5f, .5f, .9f), new Color(.8f, .2f, .2f), new Color(.6f, .3f, .7f), new Color(.7f, .1f, .5f), new Color(.2f, .4f, .8f), new Color(.2f, .7f, .9f), new Color(.8f, .4f, .1f) };
        foreach (var t in Table.Values.Where(d => d is not Starvation).Select(d => d.threshold).Distinct().OrderBy(t => t))
        {
            var icon = Child<DisasterIcon>(gauge.gameObject, "Icon " + t);
            icon.disasterImage = icon.gameObject.AddComponent<UnityEngine.UI.Image>();
            icon.disasterImage.color = palette[gauge.icons.Count % palette.Length];
            gauge.icons.Add(icon); gauge.thresholds.Add(t);
        }
        foreach (var b in grid.Buildings.Where(b => b.type.faces.Length > 0))
        {
            var die = new HarvestInterface.BuildingDice { id = b.id, faces = b.type.faces, dice = new HarvestInterface.Dice { hooverCursor = Child<UnityEngine.UI.Image>(harvest.gameObject, "Cursor " + b.type.name) } };
            harvest.dices.Add(b.id, die); harvest.sortedDices.Add(die);
        }
        foreach (var r in new[] { Resource.Food, Resource.Wood, Resource.Stone, Resource.Gold, Resource.Elixir })
        {
            var counter = Child<ResourceStorageInterface>(root, r + " Counter");
            counter.resource = r; counter.incrementSound = Sounds["HarvestResource"]; counter.audioSources = m.Audio;
            m.Counters[r] = counter;
        }
        m.Placer = Child<BuildingPlacer>(root, "Placer");
        m.Placer.placeSound = Sounds["Place"]; m.Placer.rotateSound = Sounds["Rotate"]; m.Placer.audioSources = m.Audio;
        var bulk = Child<BuildingBulkPlacer>(root, "Bulk Placer");
        bulk.placeSound = Sounds["Place"]; bulk.rotateSound = Sounds["Rotate"]; bulk.audioSources = m.Audio;
        foreach (var b in grid.Buildings)
        {
            var visual = Child<BuildingVisual>(root, b.type.name);
            visual.type = b.type; visual.hitSound = Sounds["BuildingHit"]; visual.audioSources = Child<AudioSources>(visual.gameObject, "Audio");
            m.Visuals.Add(visual);
        }
        go.SetActive(true);
        return m;
    }

    public static void NewHarvest(Match m)
    {
        m.Harvest.Data.yields.Clear(); m.Harvest.harvestedSkulls.Clear(); m.Harvest.alreadyCollected = default;
        foreach (var d in m.Harvest.sortedDices) d.state = HarvestInterface.BuildingDice.State.Idle;
    }

    public static ResourceParticle Particle(Match m, Resource resource, int amount)
    {
        var p = new GameObject("Particle").AddComponent<ResourceParticle>();
        p.resource = resource; p.amount = amount; p.resourceSound = Sounds["HarvestResource"]; p.target = m.Counters[resource];
        return p;
    }

    public static UnitVisual Unit(Match m, UnitType type)
    {
        var u = new GameObject(type.ToString()).AddComponent<UnitVisual>();
        u.unitType = type; u.deathSound = Sounds["UnitDeath"]; u.audioSources = m.Audio;
        return u;
    }
}
