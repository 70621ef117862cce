// Stand-in for the game's own classes (DiceKingdoms.Game, .Interface, .Meta): the members the
// plug-ins use, each doing the plain thing the game does. The world they make up is built by the
// stand-in game (stubs/Game).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public enum Resource { Food, Wood, Stone, Gold, Elixir, XP }
    public enum GroundTile { Empty, Water, Crater }
    public enum PhaseState { Starting, Running, Ending }
    public enum UnitType { SOLDIER, ARCHER, KNIGHT, SORCERER, WARLOCK }

    public struct ResourceAmount
    {
        public int food, wood, stone, gold, elixir, disaster;
        public static ResourceAmount operator +(ResourceAmount a, ResourceAmount b) => new()
        { food = a.food + b.food, wood = a.wood + b.wood, stone = a.stone + b.stone, gold = a.gold + b.gold, elixir = a.elixir + b.elixir, disaster = a.disaster + b.disaster };
        public override string ToString() => string.Join(" ", new[] { ("food", food), ("wood", wood), ("stone", stone), ("gold", gold), ("elixir", elixir), ("skull", disaster) }.Where(p => p.Item2 != 0).Select(p => $"{p.Item2} {p.Item1}")) is { Length: > 0 } s ? s : "nothing";
    }
    public struct ResourceStorage
    {
        public ResourceStorage(ResourceAmount stored, ResourceAmount capacity) { this.stored = stored; this.capacity = capacity; }
        public ResourceAmount stored;
        public ResourceAmount capacity;
    }
    public sealed class Statistics : Il2CppSystem.Object
    {
        public ResourceStorage storage;
        public ResourceStorage Storage { [MethodImpl(MethodImplOptions.NoInlining)] get => storage; }
    }

    public class Sound : ScriptableObject
    {
        public Il2CppReferenceArray<AudioClip>? clips { get; set; }
        public float minVolume { get; set; } = 1;
        public float maxVolume { get; set; } = 1;
        public float minPitch { get; set; } = 1;
        public float maxPitch { get; set; } = 1;
        public bool loop { get; set; }
    }

    /// <summary>The game's pool of audio sources.</summary>
    public class AudioSources : MonoBehaviour
    {
        public sealed class PooledSource : Il2CppSystem.Object
        {
            public AudioSource audioSource { get; set; } = null!;
            public long CurrentTicket { get; set; }
        }
        public sealed class AllocatedSource : Il2CppSystem.Object
        {
            public static AllocatedSource noop { get; } = new();
            public PooledSource? pooledSource { get; set; }
            public long ticket { get; set; }
            public float Pitch { [MethodImpl(MethodImplOptions.NoInlining)] set { if (IsActive) pooledSource!.audioSource.pitch = value; } }
            public bool IsActive => pooledSource != null && pooledSource.CurrentTicket == ticket && pooledSource.audioSource && pooledSource.audioSource.isPlaying;
            public void Stop() { if (IsActive) pooledSource!.audioSource.Stop(); }
            public float Volume { set { if (IsActive) pooledSource!.audioSource.volume = value; } }
        }
        static readonly System.Random random = new(1);
        public List<PooledSource> pool { get; } = new();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AllocatedSource Play(Sound sound, Il2CppSystem.Nullable<Vector3> position)
        {
            if (!sound || sound.clips == null || sound.clips.Length == 0) return AllocatedSource.noop;
            var slot = pool.FirstOrDefault(p => !p.audioSource.isPlaying);
            if (slot == null)
            {
                var go = new GameObject("Source " + pool.Count); go.transform.SetParent(transform, false);
                pool.Add(slot = new PooledSource { audioSource = go.AddComponent<AudioSource>() });
            }
            var source = slot.audioSource;
            slot.CurrentTicket++;
            source.Stop(); source.mute = false;
            source.clip = sound.clips[random.Next(sound.clips.Length)];
            source.volume = sound.minVolume + (float)random.NextDouble() * (sound.maxVolume - sound.minVolume);
            source.loop = sound.loop; source.sound = sound.name;
            source.Play();
            var allocated = new AllocatedSource { pooledSource = slot, ticket = slot.CurrentTicket };
            allocated.Pitch = sound.minPitch + (float)random.NextDouble() * (sound.maxPitch - sound.minPitch);
            return allocated;
        }
    }

    /// <summary>The music player: every frame it moves to the track the state of the match calls for.</summary>
    public class Music : MonoBehaviour
    {
        public GameState? GameState { get; set; }
        public AudioSources audioSources { get; set; } = null!;
        public Sound? calmTrack { get; set; }
        public Sound? combatTrack { get; set; }
        public Sound? combatDecisiveTrack { get; set; }
        public Sound? winningTrack { get; set; }
        public Sound? loosingTrack { get; set; }
        public Sound? currentTrack { get; set; }
        public AudioSources.AllocatedSource currentSource { get; set; } = AudioSources.AllocatedSource.noop;
        public List<AudioSources.AllocatedSource> dyingSources { get; } = new();
        public float transitionDuration { get; set; } = 2;
        readonly System.Collections.Generic.Dictionary<AudioSources.AllocatedSource, (float Start, float Length, float Volume)> fading = new();
        public Sound? Track
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var game = GameState;
                if (game == null) return null;
                if (game.Outcome != 0) return game.Outcome > 0 ? winningTrack : loosingTrack;
                if (game.GameStarted && game.TurnPhase?.TryCast<CombatPhase>() is { } combat) return combat.decisive ? combatDecisiveTrack : combatTrack;
                return calmTrack;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] void OnDisable() { foreach (var s in dyingSources.Append(currentSource)) s.Stop(); dyingSources.Clear(); }
        public void Update() { UpdateTrack(); Fade(); }
        public void UpdateTrack()
        {
            var track = Track;
            if (track == null) return;
            if (!ReferenceEquals(track, currentTrack) || !currentSource.IsActive) Transition(track);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Transition(Sound track)
        {
            Console.WriteLine(FormattableString.Invariant($"[Music] {(currentTrack ? currentTrack!.name : "silence")} -> {track.name} (fade {transitionDuration:F3}s)"));
            if (currentSource.IsActive) dyingSources.Add(currentSource);
            currentTrack = track;
            currentSource = audioSources.Play(track, new Il2CppSystem.Nullable<Vector3>());
        }
        /// <summary>Dying sources fade out over the transition and then stop.</summary>
        void Fade()
        {
            foreach (var s in dyingSources.ToArray())
            {
                if (!fading.TryGetValue(s, out var f)) fading[s] = f = (Time.time, transitionDuration, s.pooledSource?.audioSource.volume ?? 0);
                float t = (Time.time - f.Start) / Math.Max(f.Length, 0.0001f);
                if (t >= 1 || !s.IsActive) { s.Stop(); dyingSources.Remove(s); fading.Remove(s); }
                else s.Volume = f.Volume * (1 - t);
            }
        }
    }

    public sealed class Player : Il2CppSystem.Object
    {
        public static Player? LocalPlayer { get; set; }
        public GameState? GameState { get; set; }
    }

    public sealed class LobbySettings : Il2CppSystem.Object
    {
        public bool multiMeteor;
        public bool MultiMeteor { [MethodImpl(MethodImplOptions.NoInlining)] get => multiMeteor; }
    }

    /// <summary>A turn phase as the game hands it out: an interface object over the phase's pointer.</summary>
    public sealed class ITurnPhase : Il2CppSystem.Object { public ITurnPhase(IntPtr pointer) : base(pointer) { } }
    public class Phase : MonoBehaviour
    {
        public float enterTime { get; set; }
        public PhaseState State { get; set; }
        public void Update() { if (State == PhaseState.Starting && Time.time > enterTime) State = PhaseState.Running; }
    }
    public sealed class StartPhase : Phase { }
    public sealed class HarvestPhase : Phase { }
    public sealed class BuildPhase : Phase { }
    public sealed class CombatPhase : Phase { public bool decisive { get; set; } }

    public sealed class GameState : MLAPI.NetworkedBehaviour
    {
        Phase? current;
        public Interface.GameInterface @interface { get; set; } = new();
        public LobbySettings lobbySettings { get; } = new();
        public bool startGame { get; set; }
        public bool islandsSpawned { get; set; }
        public bool GameStarted { get; private set; }
        public bool IsTraining { get; set; }
        /// <summary>0 while the match runs; 1 won, -1 lost.</summary>
        public int Outcome { get; set; }
        public Island island { get; set; } = null!;
        public StartPhase startPhase { get; set; } = null!;
        public HarvestPhase harvestPhase { get; set; } = null!;
        public DisastersPhase disastersPhase { get; set; } = null!;
        public BuildPhase buildPhase { get; set; } = null!;
        public CombatPhase combatPhase { get; set; } = null!;
        public ITurnPhase? TurnPhase => current ? new ITurnPhase(current!.Pointer) : null;
        public void Update() { if (!GameStarted) UpdateInit(); }
        /// <summary>The lobby's frame: Start spawns the islands, and the game starts once they are there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateInit()
        {
            if (startGame) { startGame = false; islandsSpawned = true; }
            else if (islandsSpawned) StartGame();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame()
        {
            GameStarted = true;
            Console.WriteLine("Game started.");
            if (IsServer) MLAPI.NetworkingManager.Singleton?.BroadcastStart();
            ChangeTurnPhase(startPhase);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeTurnPhase(Phase phase)
        {
            current = phase; phase.enterTime = Time.time; phase.State = PhaseState.Starting;
            Console.WriteLine("Phase: " + phase.GetType().Name);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exit(string reason) { Console.WriteLine("Left the match: " + reason); FullReset(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FullReset() { GameStarted = startGame = islandsSpawned = false; current = null; Outcome = 0; if (Player.LocalPlayer?.GameState == this) Player.LocalPlayer = null; Left?.Invoke(); }
        /// <summary>The game returns to its menu.</summary>
        public static event Action? Left;
    }

    public sealed class Island : Il2CppSystem.Object
    {
        public Statistics statistics { get; } = new();
        public Grid grid { get; set; } = null!;
        public int population { get; set; } = 20;
        public int military { get; set; } = 10;
    }

    public sealed class Grid : Il2CppSystem.Object
    {
        public GroundTile[,] tiles = new GroundTile[0, 0];
        public int2 size => new(tiles.GetLength(0), tiles.GetLength(1));
        public List<Building> Buildings { get; } = new();
        public GroundTile Ground(int2 p) => tiles[p.x, p.y];
    }

    public class BuildingType : ScriptableObject
    {
        public int2 footprint { get; set; } = new(1, 1);
        public ResourceAmount[] faces { get; set; } = Array.Empty<ResourceAmount>();
    }
    public sealed class BuildingTypeCastle : BuildingType { }

    public sealed class Building : Il2CppSystem.Object
    {
        public struct Id { public int value; }
        public Id id { get; set; }
        public BuildingType type { get; set; } = null!;
        public int2 position { get; set; }
        public Il2CppSystem.Collections.Generic.IEnumerable<int2> Positions() =>
            new Sequence<int2>(Enumerable.Range(0, type.footprint.x).SelectMany(x => Enumerable.Range(0, type.footprint.y).Select(y => new int2(position.x + x, position.y + y))).ToArray());
    }

    public class Disaster : Il2CppSystem.Object
    {
        public int threshold { get; set; }
        public bool affectedOthers { get; set; }
        /// <summary>The disaster's coroutine; a plain disaster just happens.</summary>
        public virtual Il2CppSystem.Collections.Generic.IEnumerable<int> Execute(DisasterOccurrence occurrence) =>
            new Sequence<int>(Happen(occurrence));
        System.Collections.Generic.IEnumerable<int> Happen(DisasterOccurrence occurrence) { occurrence.Report = Effect(occurrence.island); yield return 0; }
        protected virtual string Effect(Island island) => "happened";
    }
    public sealed class Starvation : Disaster { protected override string Effect(Island island) => "the population starves"; }
    public sealed class Robbers : Disaster { public List<Resource> losableResources { get; } = new(); }
    public sealed class Lightning : Disaster { public int nbTile { get; set; } }
    public sealed class Fire : Disaster { }
    public sealed class Thunderstorm : Disaster { public int nbTile { get; set; } }
    public sealed class Tornado : Disaster { }
    public sealed class Satanism : Disaster { }
    public sealed class Plague : Disaster { public int percentageAffected { get; set; } }
    public sealed class Pirates : Disaster { public int percentageLost { get; set; } public List<Resource> losableResources { get; } = new(); }
    public sealed class Tsunami : Disaster { public int radius { get; set; } public int startDistance { get; set; } public int startToImpactDurationMilliseconds { get; set; } }
    public sealed class Disease : Disaster
    {
        public int percentageAffected { get; set; }
        protected override string Effect(Island island) => $"{percentageAffected}% of the population affected ({island.population * percentageAffected / 100} of {island.population})";
    }
    public sealed class Revolt : Disaster
    {
        public int percentageLost { get; set; }
        protected override string Effect(Island island)
        {
            int lost = island.military * Math.Min(100, percentageLost) / 100;
            var text = $"{percentageLost}% of military points lost ({lost} of {island.military})";
            island.military -= lost;
            return text;
        }
    }
    public sealed class Meteorite : Disaster
    {
        public int radius { get; set; }
        public int minimumCastleTiles { get; set; }
        public int meteoriteTilesToFullyAllowHitCastle { get; set; }
        public override Il2CppSystem.Collections.Generic.IEnumerable<int> Execute(DisasterOccurrence occurrence)
        {
            var machine = new _Execute_d__4 { __4__this = this, occurrence = occurrence, _island_5__2 = occurrence.island };
            return new Sequence<int>(Drive(machine));
        }
        static System.Collections.Generic.IEnumerable<int> Drive(_Execute_d__4 machine) { while (machine.MoveNext()) yield return machine.Current; }

        /// <summary>The meteor's coroutine: the first step picks the impact tile from the seed, the next one lands.</summary>
        public sealed class _Execute_d__4 : Il2CppSystem.Collections.Generic.IEnumerator<int>
        {
            public int __1__state { get; set; }
            public int __2__current { get; set; }
            public Meteorite __4__this { get; set; } = null!;
            public DisasterOccurrence occurrence { get; set; } = null!;
            public Island _island_5__2 { get; set; } = null!;
            public int2 _impact_5__3 { get; set; }
            public override int Current => __2__current;
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool MoveNext()
            {
                var grid = _island_5__2.grid;
                switch (__1__state)
                {
                    case 0:
                        int tile = (int)(occurrence.Seed % (uint)(grid.size.x * grid.size.y));
                        _impact_5__3 = new int2(tile % grid.size.x, tile / grid.size.x);
                        __1__state = 1; __2__current = 0; return true;
                    case 1:
                        var impact = _impact_5__3; long r = __4__this.radius; int craters = 0;
                        bool Within(int2 p) => (p.x - (long)impact.x) * (p.x - (long)impact.x) + (p.y - (long)impact.y) * (p.y - (long)impact.y) <= r * r;
                        for (int x = 0; x < grid.size.x; x++) for (int y = 0; y < grid.size.y; y++)
                            if (Within(new int2(x, y)) && grid.tiles[x, y] == GroundTile.Empty) { grid.tiles[x, y] = GroundTile.Crater; craters++; }
                        bool castle = grid.Buildings.Any(b => b.type.TryCast<BuildingTypeCastle>() != null && b.Positions().Any(Within));
                        occurrence.Report = $"impact {impact}, {craters} tiles destroyed, {(castle ? "castle hit" : "castle untouched")}";
                        __1__state = 2; __2__current = 1; return true;
                    default: __1__state = -1; return false;
                }
            }
        }
    }

    public sealed class DisasterOccurrence : Il2CppSystem.Object
    {
        public Disaster Disaster { get; set; } = null!;
        public uint Seed { get; set; }
        public Island island { get; set; } = null!;
        /// <summary>What the executed disaster did.</summary>
        public string Report { get; set; } = "";
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.IEnumerable<int> Execute() => Disaster.Execute(this);
    }

    /// <summary>The game's disaster table.</summary>
    public sealed class Disasters : Il2CppSystem.Object
    {
        public List<Disaster> Values { get; } = new();
        public Starvation starvation { get; } = new() { threshold = -1 };
        public Robbers robbers { get; } = new() { threshold = 3 };
        public Disease disease { get; } = new() { threshold = 4, percentageAffected = 30 };
        public Lightning lightning { get; } = new() { threshold = 5, nbTile = 2 };
        public Fire fire { get; } = new() { threshold = 5 };
        public Thunderstorm thunderstorm { get; } = new() { threshold = 6, nbTile = 4 };
        public Revolt revolt { get; } = new() { threshold = 7, percentageLost = 40, affectedOthers = true };
        public Tornado tornado { get; } = new() { threshold = 8 };
        public Plague plague { get; } = new() { threshold = 8, percentageAffected = 50, affectedOthers = true };
        public Satanism satanism { get; } = new() { threshold = 9 };
        public Pirates pirates { get; } = new() { threshold = 10, percentageLost = 25 };
        public Tsunami tsunami { get; } = new() { threshold = 11, radius = 3, startDistance = 10, startToImpactDurationMilliseconds = 2500 };
        public Meteorite meteorite { get; } = new() { threshold = 12, radius = 1, minimumCastleTiles = 1, meteoriteTilesToFullyAllowHitCastle = 3 };
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            Values.Clear();
            foreach (var d in new Disaster[] { starvation, robbers, disease, lightning, fire, thunderstorm, revolt, tornado, plague, satanism, pirates, tsunami, meteorite }) Values.Add(d);
            robbers.losableResources.Add(Resource.Gold); robbers.losableResources.Add(Resource.Wood);
            pirates.losableResources.Add(Resource.Gold); pirates.losableResources.Add(Resource.Food);
        }
    }

    public sealed class DisastersPhase : Phase
    {
        public Disasters disasters { get; set; } = null!;
        public GameState game { get; set; } = null!;
        readonly System.Random random = new(7);
        /// <summary>The disaster at the stored skulls' threshold (the last one above the range), and the meteor count.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Disaster? Disaster(int skulls, out int count)
        {
            var table = disasters.Values.Where(d => d is not Starvation && d.threshold >= 0).ToArray();
            int last = table.Max(d => d.threshold);
            count = 0;
            var at = table.Where(d => d.threshold == Math.Min(skulls, last)).ToArray();
            if (at.Length == 0) return null;
            var d = at[random.Next(at.Length)];
            count = d is Meteorite && skulls > last && game.lobbySettings.MultiMeteor ? skulls - last + 1 : 1;
            return d;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppReferenceArray<DisasterOccurrence> RandomOccurrences(Island island)
        {
            var result = new System.Collections.Generic.List<DisasterOccurrence>();
            int skulls = island.statistics.Storage.stored.disaster;
            var disaster = Disaster(skulls, out int count);
            for (int i = 0; disaster != null && i < count; i++) result.Add(new DisasterOccurrence { Disaster = disaster, island = island, Seed = (uint)random.Next() });
            if (island.statistics.Storage.stored.food < island.population / 4) result.Add(new DisasterOccurrence { Disaster = disasters.starvation, island = island, Seed = (uint)random.Next() });
            return new(result.ToArray());
        }
    }

    public class UnitVisual : MonoBehaviour
    {
        public UnitType unitType { get; set; }
        public Sound? deathSound { get; set; }
        public AudioSources audioSources { get; set; } = null!;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDie() { if (deathSound) audioSources.Play(deathSound!, new Il2CppSystem.Nullable<Vector3>(transform.position)); }
    }

    public class BuildingVisual : MonoBehaviour
    {
        public BuildingType type { get; set; } = null!;
        public Sound? hitSound { get; set; }
        public AudioSources? audioSources { get; set; }
        public float health { get; private set; }
        public void Start() => SetHealth(100);
        /// <summary>Shows the building's health; a hit plays the hit sound.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHealth(float health)
        {
            if (health < this.health && hitSound && audioSources) audioSources!.Play(hitSound!, new Il2CppSystem.Nullable<Vector3>(transform.position));
            this.health = health;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] void OnDisable() { }
    }
}

namespace DiceKingdoms.Interface.AudioSources
{
    /// <summary>The game's audio settings; the plug-in imports this namespace but calls nothing in it.</summary>
    public static class AudioSettings { }
}
