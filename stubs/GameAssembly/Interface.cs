// Stand-in for the game's interface and meta classes (DiceKingdoms.Interface, .Particles, .Meta
// and the harvest data): the members the plug-ins use, each doing the plain thing the game does.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DiceKingdoms.Game;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using TMPro;
using UnityEngine;
using Pool = DiceKingdoms.Game.AudioSources;

namespace DiceKingdoms.Game
{
    public sealed class HarvestData : Il2CppSystem.Object
    {
        public Island Island { get; set; } = null!;
        public System.Collections.Generic.Dictionary<int, ResourceAmount> yields { get; } = new();
        public ResourceAmount TotalYields => yields.Values.Aggregate(new ResourceAmount(), (a, b) => a + b);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ResourceAmount Yield(Building.Id building) => yields.TryGetValue(building.value, out var y) ? y : default;
    }
}

namespace DiceKingdoms.Interface
{
    public sealed class StartGameMenu : Il2CppSystem.Object
    {
        public bool isSolo { get; set; }
        public bool isMatchmaking { get; set; }
    }
    public sealed class GameInterface : Il2CppSystem.Object { public StartGameMenu? startGame { get; set; } }

    /// <summary>The game's button: a click plays its sound, runs its own and its Unity button's listeners, and selects a tab title.</summary>
    public class BaseButton : MonoBehaviour
    {
        public static Pool? UiAudio { get; set; }
        public Sound? clickSound { get; set; }
        public Sound? hoverSound { get; set; }
        public UnityEngine.Events.UnityEvent? onClick { get; set; } = new();
        public UnityEngine.UI.Button unityButton { get; set; } = null!;
        public bool Selected { get; set; }
        public void Click()
        {
            if (!unityButton.interactable) return;
            if (clickSound && UiAudio) UiAudio!.Play(clickSound!, new Il2CppSystem.Nullable<Vector3>());
            onClick?.Invoke();
            unityButton.onClick.Invoke();
            for (var t = transform.parent; t != null; t = t.parent)
                if (t.GetComponent<TabArea>() is { } area && area.titleIndex.TryGetValue(gameObject, out int index)) { area.SelectTab(index); break; }
        }
    }
    public class Toggle : MonoBehaviour { public Sound? clickSound { get; set; } }
    /// <summary>The game's localised label; it keeps its text's caption translated.</summary>
    public class Label : MonoBehaviour { public TextMeshProUGUI visual { get; set; } = null!; }

    public class TabArea : MonoBehaviour
    {
        public sealed class TabDefinition : Il2CppSystem.Object
        {
            public BaseButton title { get; set; } = null!;
            public RectTransform content { get; set; } = null!;
        }
        public Il2CppReferenceArray<TabDefinition> tabs { get; set; } = new(0);
        public Dictionary<GameObject, int> titleIndex { get; } = new();
        public void SelectTab(int index)
        {
            for (int i = 0; i < tabs.Length; i++) { tabs[i].title.Selected = i == index; tabs[i].content.gameObject.SetActive(i == index); }
        }
    }

    public class DisasterIcon : MonoBehaviour
    {
        public UnityEngine.UI.Image disasterImage { get; set; } = null!;
        public bool Selected { get; set; }
        public int Multiplier { get; set; }
    }

    /// <summary>The disaster gauge: an icon per threshold; the value selects the icon of the disaster it reaches.</summary>
    public class DisasterGauge : MonoBehaviour
    {
        int value;
        public List<DisasterIcon> icons { get; } = new();
        public List<int> thresholds { get; } = new();
        public Disasters disasters { get; set; } = null!;
        public int Value
        {
            get => value;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.value = value;
                int last = thresholds.Max(), reached = thresholds.Where(t => t <= Math.Min(value, last)).DefaultIfEmpty(-1).Max();
                for (int i = 0; i < icons.Count; i++)
                {
                    icons[i].Selected = thresholds[i] == reached;
                    icons[i].Multiplier = icons[i].Selected ? Math.Max(1, value - last + 1) : 0;
                }
            }
        }
    }

    /// <summary>The harvest screen: its dice, their rolls and the skull count on the gauge.</summary>
    public class HarvestInterface : MonoBehaviour
    {
        public sealed class Dice : Il2CppSystem.Object { public Behaviour hooverCursor { get; set; } = null!; }
        public sealed class BuildingDice : Il2CppSystem.Object
        {
            public enum State { Idle, Selected }
            public Building.Id id { get; set; }
            public Dice dice { get; set; } = null!;
            public State state { get; set; }
            public ResourceAmount[] faces { get; set; } = Array.Empty<ResourceAmount>();
        }
        public HarvestData Data { get; set; } = null!;
        public DisasterGauge disasterGauge { get; set; } = null!;
        public ResourceAmount alreadyCollected { get; set; }
        public List<BuildingDice> harvestedSkulls { get; } = new();
        public Dictionary<Building.Id, BuildingDice> dices { get; } = new();
        public List<BuildingDice> sortedDices { get; } = new();
        public Pool audioSources { get; set; } = null!;
        public Sound? moveDiceSound { get; set; }
        public Sound? skullDiceSound { get; set; }
        public Sound? harvestResourceSound { get; set; }
        public Sound? dicePopSound { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnRollResults(Il2CppReferenceArray<Il2CppSystem.ValueTuple<Building.Id, ResourceAmount>> results)
        {
            var collected = alreadyCollected;
            foreach (var r in results)
            {
                Data.yields[r.Item1.value] = r.Item2;
                if (r.Item2.disaster > 0 && dices.TryGetValue(r.Item1, out var d) && !harvestedSkulls.items.Contains(d)) { harvestedSkulls.Add(d); collected.disaster += r.Item2.disaster; }
            }
            alreadyCollected = collected;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateResources() => disasterGauge.Value = Data.Island.statistics.Storage.stored.disaster + alreadyCollected.disaster;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDices()
        {
            foreach (var d in sortedDices) d.dice.hooverCursor.enabled = d.state != BuildingDice.State.Selected && !harvestedSkulls.items.Contains(d);
        }
        /// <summary>Selects a die for the reroll; a die that shows skulls can't be selected.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool InputSelect(BuildingDice dice)
        {
            if (Data.Yield(dice.id).disaster > 0) return false;
            dice.state = dice.state == BuildingDice.State.Selected ? BuildingDice.State.Idle : BuildingDice.State.Selected;
            if (moveDiceSound) audioSources.Play(moveDiceSound!, new Il2CppSystem.Nullable<Vector3>());
            UpdateDices();
            return true;
        }
        /// <summary>A roll: the first rolls every die, later ones the selected dice.</summary>
        public void Roll(System.Random random)
        {
            bool first = Data.yields.Count == 0;
            var rolled = sortedDices.Where(d => first || d.state == BuildingDice.State.Selected).ToArray();
            var results = rolled.Select(d => new Il2CppSystem.ValueTuple<Building.Id, ResourceAmount>(d.id, d.faces[random.Next(d.faces.Length)])).ToArray();
            foreach (var d in rolled) d.state = BuildingDice.State.Idle;
            OnRollResults(new(results));
            UpdateResources();
            UpdateDices();
            var sound = results.Any(r => r.Item2.disaster > 0) ? skullDiceSound : dicePopSound;
            if (sound) audioSources.Play(sound!, new Il2CppSystem.Nullable<Vector3>());
        }
    }

    /// <summary>A resource counter; an increment plays the collect sound, its pitch rising over a quick streak.</summary>
    public class ResourceStorageInterface : MonoBehaviour
    {
        float last = -10; int streak;
        public Resource resource { get; set; }
        public int value { get; private set; }
        public Sound? incrementSound { get; set; }
        public Pool audioSources { get; set; } = null!;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Increment(int amount)
        {
            value += amount;
            streak = Time.time - last < 1 ? streak + 1 : 0; last = Time.time;
            if (incrementSound) audioSources.Play(incrementSound!, new Il2CppSystem.Nullable<Vector3>()).Pitch = 1 + 0.1f * streak;
        }
    }

    /// <summary>What both building placers have: the building in hand and its sounds.</summary>
    public abstract class Placer : MonoBehaviour
    {
        public BuildingType? CurrentBuildingType { get; set; }
        public Sound? placeSound { get; set; }
        public Sound? rotateSound { get; set; }
        public Pool audioSources { get; set; } = null!;
        protected void PlaySound() { if (placeSound) audioSources.Play(placeSound!, new Il2CppSystem.Nullable<Vector3>()); }
    }
    public class BuildingPlacer : Placer { [MethodImpl(MethodImplOptions.NoInlining)] public void Place() => PlaySound(); }
    public class BuildingBulkPlacer : Placer { [MethodImpl(MethodImplOptions.NoInlining)] public void Place() => PlaySound(); }
}

namespace DiceKingdoms.Interface.Particles
{
    public class ResourceParticle : MonoBehaviour
    {
        public Resource resource { get; set; }
        public int amount { get; set; }
        public bool isForLocalPlayer { get; set; } = true;
        public Sound? resourceSound { get; set; }
        public ResourceStorageInterface target { get; set; } = null!;
        /// <summary>The particle reaches its counter.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnd() => target.Increment(amount);
    }
}

namespace DiceKingdoms.Meta
{
    public class SettingSetsInterface : MonoBehaviour
    {
        public Interface.BaseButton closeButton { get; set; } = null!;
        public void Open() => gameObject.SetActive(true);
        public void Close() => gameObject.SetActive(false);
    }

    /// <summary>The main menu: its music plays while it is enabled.</summary>
    public class MainMenu : MonoBehaviour
    {
        Pool.AllocatedSource playing = Pool.AllocatedSource.noop;
        public Sound? menuMusic { get; set; }
        public Pool audioSources { get; set; } = null!;
        [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { }
        [MethodImpl(MethodImplOptions.NoInlining)] void OnEnable() { if (menuMusic) playing = audioSources.Play(menuMusic!, new Il2CppSystem.Nullable<Vector3>()); }
        [MethodImpl(MethodImplOptions.NoInlining)] void OnDisable() => playing.Stop();
    }
}
