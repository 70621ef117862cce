/*
 * Replaces and reroutes Dice Kingdoms music and sound effects as a BepInEx IL2CPP plugin. Load
 * binds the settings, registers AudioFileHandler with IL2CPP, adds an AudioRuntime component, and
 * attaches Harmony prefixes and postfixes to music, menu, sound-pool, resource, placement, unit
 * and building methods. Every hook forwards to the shared static Runtime and catches its own
 * exceptions, passing them to Plugin.Instance.Error so they do not escape into the game method.
 * Load must finish before hooks fire, because the hooks read Instance, Runtime and the config
 * entries. Unload clears Runtime before unpatching, so a hook that still runs falls back to the
 * game's own behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceKingdoms.Interface.AudioSources;
using DiceKingdoms.Interface.Particles;
using DiceKingdoms.Meta;

namespace DiceKingdoms.VillageAudioOverhaul
{
    [BepInPlugin(Id, "Village Audio Overhaul", "1.1.0")]
    [BepInProcess("Dice-Kingdoms.exe")]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Also used as the Harmony ID, so UnpatchSelf in Unload removes only the patches made
        /// under this ID.
        /// </summary>
        public const string Id = "example.audiomodder.dicekingdoms.villageaudio";
        /// <summary>
        /// Assigned first in Load because every hook's catch block calls Plugin.Instance.Error.
        /// </summary>
        internal static Plugin Instance = null!;
        internal static AudioRuntime? Runtime;
        internal static ConfigEntry<bool> MusicEnabled = null!, SfxEnabled = null!, Dynamic = null!, Fade = null!, DebugLog = null!;
        internal static ConfigEntry<float> MusicVolume = null!, SfxVolume = null!, FadeSeconds = null!;
        /// <summary>
        /// Set by the SettingChanged handler whenever any bound entry changes. It is volatile so
        /// that readers see the write without a cached copy.
        /// </summary>
        internal static volatile bool Dirty;
        internal static string Folder = "";
        private Harmony? harmony;
        /// <summary>
        /// Holds the keys of errors already logged, so each distinct exception type and message
        /// pair is warned about only once.
        /// </summary>
        private readonly HashSet<string> errors = new();
        private AudioRuntime? component;

        public override void Load()
        {
            Instance = this;
            // This is the directory holding the plugin assembly.
            Folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            MusicEnabled = Config.Bind("General", "EnableMusicReplacement", true, "Replace music when a valid local track exists.");
            SfxEnabled = Config.Bind("General", "EnableSFXReplacement", true, "Replace only mapped effects with valid local files.");
            Dynamic = Config.Bind("General", "EnableDynamicMusic", true, "Select music by the actual game phase. When false use the menu playlist throughout a match.");
            Fade = Config.Bind("Music", "EnableCrossfade", true, "Use the game's existing transition and pooled sources.");
            // The AcceptableValueRange confines the stored value to 0.05 to 10 seconds, and the
            // volume entries below to 0 to 1.
            FadeSeconds = Config.Bind("Music", "CrossfadeSeconds", 1.5f, new ConfigDescription("Transition duration in seconds.", new AcceptableValueRange<float>(0.05f, 10f)));
            MusicVolume = Config.Bind("Volume", "MusicVolume", 0.75f, new ConfigDescription("Music multiplier; also respects the game's Music and Master mixer settings.", new AcceptableValueRange<float>(0, 1)));
            SfxVolume = Config.Bind("Volume", "SFXVolume", 0.85f, new ConfigDescription("Effect multiplier; also respects the game's mixer settings.", new AcceptableValueRange<float>(0, 1)));
            DebugLog = Config.Bind("Diagnostics", "DebugLogging", false, "Log first-seen sound IDs and phase changes.");
            Config.SettingChanged += delegate { Dirty = true; };
            // Registered with IL2CPP so the runtime can create instances of this managed type.
            ClassInjector.RegisterTypeInIl2Cpp<AudioFileHandler>();
            component = AddComponent<AudioRuntime>();
            Runtime = component;
            harmony = new Harmony(Id);
            // Music.Transition gets both a prefix and a postfix. The duration the prefix saves in
            // its out __state is handed to the postfix so the game's value can be restored.
            Patch(typeof(Music), "get_Track", nameof(Hooks.Track), false);
            Patch(typeof(Music), "Transition", nameof(Hooks.TransitionPrefix), true);
            Patch(typeof(Music), "Transition", nameof(Hooks.TransitionPostfix), false);
            Patch(typeof(Music), "OnEnable", nameof(Hooks.MusicEnable), true);
            Patch(typeof(Music), "OnDisable", nameof(Hooks.MusicDisable), false);
            // The menu is registered from both Awake and OnEnable, so RegisterMenu may see the
            // same instance more than once.
            Patch(typeof(MainMenu), "Awake", nameof(Hooks.Menu), true);
            Patch(typeof(MainMenu), "OnEnable", nameof(Hooks.Menu), true);
            Patch(typeof(MainMenu), "OnDisable", nameof(Hooks.MenuDisable), false);
            Patch(typeof(AudioSources), "Play", nameof(Hooks.Play), true);
            Patch(typeof(AudioSources), "Play", nameof(Hooks.Played), false);
            Patch(typeof(ResourceStorageInterface), "Increment", nameof(Hooks.ResourceIncrement), false);
            Patch(typeof(ResourceParticle), "OnEnd", nameof(Hooks.ResourceParticle), true);
            Patch(typeof(BuildingPlacer), "Place", nameof(Hooks.Placement), true);
            Patch(typeof(BuildingBulkPlacer), "Place", nameof(Hooks.BulkPlacement), true);
            Patch(typeof(UnitVisual), "OnDie", nameof(Hooks.UnitDeath), true);
            Patch(typeof(BuildingVisual), "SetHealth", nameof(Hooks.BuildingHealth), false);
            Patch(typeof(BuildingVisual), "OnDisable", nameof(Hooks.BuildingDisabled), false);
            Patch(typeof(AudioSources.AllocatedSource), "set_Pitch", nameof(Hooks.CollectorPitch), true);
            Log.LogInfo("Village Audio Overhaul 1.1.0: resource/type-specific native SFX routing; disasters preserve calm music.");
        }
        private void Patch(Type type, string method, string handler, bool prefix)
        {
            // A missing game method throws here, which aborts the remaining patches in Load.
            MethodInfo original = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.FullName, method);
            var h = new HarmonyMethod(typeof(Hooks), handler);
            // The prefix flag decides whether the handler fills the prefix slot or the postfix
            // slot.
            harmony!.Patch(original, prefix ? h : null, prefix ? null : h);
            Log.LogInfo($"Hooked {type.Name}.{method}");
        }
        internal void Error(Exception ex)
        {
            // Two NullReferenceExceptions with the same message give the same key and log once.
            // With DebugLog on, that first occurrence is logged with its full stack trace.
            string key = ex.GetType().Name + ": " + ex.Message;
            if (errors.Add(key)) Log.LogWarning(DebugLog.Value ? ex.ToString() : key);
        }
        internal void Debug(string message) { if (DebugLog.Value) Log.LogInfo(message); }
        public override bool Unload()
        {
            // Runtime is shut down and nulled before unpatching, so any hook still called sees
            // null and does nothing.
            Runtime?.Shutdown(); Runtime = null;
            harmony?.UnpatchSelf();
            if (component != null) UnityEngine.Object.Destroy(component);
            return true;
        }
    }

    internal static class Hooks
    {
        /// <summary>
        /// Postfix on the Track getter: it replaces the Sound the game returned with Runtime's
        /// choice, passing the original in so Runtime can keep it.
        /// </summary>
        internal static void Track(Music __instance, ref Sound? __result)
        { try { if (Plugin.Runtime != null) __result = Plugin.Runtime.Track(__instance, __result); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        internal static void Menu(MainMenu __instance) { try { Plugin.Runtime?.RegisterMenu(__instance); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        internal static void MusicEnable(Music __instance) { try { Plugin.Runtime?.RegisterMusic(__instance); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        internal static void MusicDisable(Music __instance) { try { Plugin.Runtime?.ForgetMusic(__instance); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        internal static void MenuDisable(MainMenu __instance) { try { Plugin.Runtime?.DisableMenu(__instance); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        /// <summary>
        /// Prefix on AudioSources.Play. Returning false skips the game's Play and makes it return
        /// the noop source. Because sound is passed by ref, RouteContextSound can swap in a
        /// different Sound for the original to play. If an exception occurs, it returns true and
        /// the game plays the sound unchanged.
        /// </summary>
        internal static bool Play(ref Sound sound, ref AudioSources.AllocatedSource __result)
        {
            try
            {
                Plugin.Runtime?.PreparePlay(sound);
                if (Plugin.Runtime != null && !Plugin.Runtime.RouteContextSound(ref sound)) { __result = AudioSources.AllocatedSource.noop; return false; }
            }
            catch (Exception ex) { Plugin.Instance.Error(ex); }
            return true;
        }
        /// <summary>
        /// Postfix that records only positive increments, so spending or zero changes are ignored.
        /// </summary>
        internal static void ResourceIncrement(ResourceStorageInterface __instance, int amount) { try { if (amount > 0) Plugin.Runtime?.RecordResource(__instance.resource); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        /// <summary>
        /// Only particles for the local player count, and XP particles are excluded.
        /// </summary>
        internal static void ResourceParticle(ResourceParticle __instance) { try { if (__instance.isForLocalPlayer && __instance.resource != Resource.XP) Plugin.Runtime?.RecordResource(__instance.resource); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        internal static void Placement(BuildingPlacer __instance) { try { if (__instance.CurrentBuildingType != null) Plugin.Runtime?.RecordBuilding(__instance.CurrentBuildingType.name.ToString()); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        internal static void BulkPlacement(BuildingBulkPlacer __instance) { try { if (__instance.CurrentBuildingType != null) Plugin.Runtime?.RecordBuilding(__instance.CurrentBuildingType.name.ToString()); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        /// <summary>
        /// The unit type is passed as its ToString name.
        /// </summary>
        internal static void UnitDeath(UnitVisual __instance) { try { Plugin.Runtime?.RecordUnit(__instance.unitType.ToString()); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        internal static void BuildingHealth(BuildingVisual __instance, float health) { try { Plugin.Runtime?.ObserveBuildingHealth(__instance, health); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        internal static void BuildingDisabled(BuildingVisual __instance) { try { Plugin.Runtime?.ForgetBuildingVisual(__instance); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        /// <summary>
        /// Prefix on the pitch setter. For the two named replacement clips it forces the incoming
        /// value to 1, so the game's pitch changes never alter them. The clip names must match
        /// exactly.
        /// </summary>
        internal static void CollectorPitch(AudioSources.AllocatedSource __instance, ref float value)
        {
            try
            {
                // A Ready check of != true also covers a null Runtime.
                if (Plugin.Runtime?.Ready != true || !Plugin.SfxEnabled.Value) return;
                AudioSource? source = __instance?.pooledSource?.audioSource;
                if (source == null || source.clip == null) return;
                string clip = source.clip.name;
                if (clip == "VillageAudio/coins_collect_01.ogg" || clip == "VillageAudio/elixir_collect_02.ogg") value = 1f;
            }
            catch (Exception ex) { Plugin.Instance.Error(ex); }
        }
        /// <summary>
        /// Postfix that gets the source Play allocated, so Runtime can keep hold of sources it
        /// needs.
        /// </summary>
        internal static void Played(AudioSources __instance, Sound sound, AudioSources.AllocatedSource __result) { try { Plugin.Runtime?.CaptureMenuSource(__instance, sound, __result); } catch (Exception ex) { Plugin.Instance.Error(ex); } }
        /// <summary>
        /// Saves the game's transitionDuration before anything changes. It only alters the
        /// transition when the incoming track or the current track belongs to Runtime.
        /// </summary>
        internal static void TransitionPrefix(Music __instance, Sound track, out float __state)
        {
            __state = __instance.transitionDuration;
            if (Plugin.Runtime?.Ready != true || !Plugin.MusicEnabled.Value || (!Plugin.Runtime.OwnsSound(track) && !Plugin.Runtime.OwnsSound(__instance.currentTrack))) return;
            if (Plugin.Fade.Value) __instance.transitionDuration = Plugin.FadeSeconds.Value;
            else
            {
                // Without crossfade, the current source and every dying source stop at once, and
                // the dying list is emptied, so only the new track is left. The duration is then
                // set to 0.001 seconds.
                __instance.currentSource.Stop();
                var dying = __instance.dyingSources;
                for (int i = 0; dying != null && i < dying.Count; i++) dying[i].Stop();
                dying?.Clear();
                __instance.transitionDuration = 0.001f;
            }
        }
        internal static void TransitionPostfix(Music __instance, Sound track, float __state)
        {
            Plugin.Runtime?.Played(__instance, track);
            // Runs after the transition has started. For an owned track the duration becomes
            // FadeSeconds (for example 1.5) when fading, or 0.001 without. Otherwise it becomes
            // Runtime's OriginalDuration, or __state when Runtime is null or returns null.
            __instance.transitionDuration = Plugin.Runtime?.Ready == true && Plugin.MusicEnabled.Value && Plugin.Runtime.OwnsSound(track) ? (Plugin.Fade.Value ? Plugin.FadeSeconds.Value : 0.001f) : Plugin.Runtime?.OriginalDuration(__instance) ?? __state;
        }
    }
}
