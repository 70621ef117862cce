/*
 * Harmony patches that apply the active session's rules to disaster selection and display.
 * Disasters.Init and RandomOccurrences both pass the table to Catalog. While RandomOccurrences
 * runs with modified rules, a thread-static flag makes Statistics.Storage report a skull count
 * remapped by SkullRules.Map, and its result drops disabled disasters. DisastersPhase.Disaster
 * receives the same remapped count and has disabled picks cleared. MultiMeteor is overridden per
 * excess mode, and the gauge dims icons of disabled disasters, restoring the old colours on its
 * next update.
 */
using HarmonyLib;
using DiceKingdoms.Game;
using System;
using System.Linq;

namespace DiceKingdoms.DisasterControl;
[HarmonyPatch(typeof(Disasters), nameof(Disasters.Init))]
internal static class CatalogPatch
{
    private static void Postfix(Disasters __instance)
    {
        // A failure while reading marks the plugin unhealthy and is logged instead of escaping
        // into the game's Init.
        try { Catalog.Discover(__instance); }
        catch (Exception e) { Plugin.Healthy = false; Plugin.Error(e); }
    }
}

[HarmonyPatch(typeof(DisastersPhase), nameof(DisastersPhase.RandomOccurrences))]
internal static class OccurrencesPatch
{
    [ThreadStatic] internal static bool Selecting;

    static void Prefix(DisastersPhase __instance, out bool __state)
    {
        // The previous flag goes into __state so the finalizer can restore it even for nested
        // calls.
        Catalog.Discover(__instance.disasters); __state = Selecting;
        Selecting = Plugin.Session.Active.Modified;
    }
    static void Postfix(ref Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<DisasterOccurrence>? __result)
    {
        if (!Plugin.Session.Active.Modified || __result == null) return;
        // Null entries and starvation are always kept; other occurrences survive only when their
        // disaster identifier is enabled.
        __result = new(__result.Where(o => o == null || Catalog.Starvation(o.Disaster)
            || Plugin.Session.Active.Enabled(Catalog.Id(o.Disaster))).ToArray());
    }
    /// <summary>
    /// The finalizer runs whether or not the original method threw, restores the flag and passes
    /// any exception on unchanged.
    /// </summary>
    static Exception? Finalizer(Exception? __exception, bool __state) { Selecting = __state; return __exception; }
}

[HarmonyPatch(typeof(Statistics), "get_Storage")]
internal static class SelectionStoragePatch
{
    static void Postfix(ref ResourceStorage __result)
    {
        if (!OccurrencesPatch.Selecting) return;
        // The remap happens only inside RandomOccurrences on this thread; the mapped count is
        // placed in a new storage value with the original capacity.
        var stored = __result.stored; stored.disaster = SkullRules.Map(stored.disaster, Catalog.First, Catalog.Last, Plugin.Session.Active);
        __result = new(stored, __result.capacity);
    }
}

[HarmonyPatch(typeof(LobbySettings), nameof(LobbySettings.MultiMeteor), MethodType.Getter)]
internal static class MultiMeteorPatch
{
    static void Postfix(ref bool __result)
    {
        var r = Plugin.Session.Active;
        if (!r.Modified) return;
        // Any excess mode other than Vanilla turns multi-meteor off. ForceMultiMeteor only applies
        // under Vanilla.
        if (r.Excess != ExcessSkullMode.Vanilla) __result = false;
        else if (r.ForceMultiMeteor) __result = true;
    }
}

[HarmonyPatch(typeof(DisastersPhase), nameof(DisastersPhase.Disaster))]
internal static class SelectionPatch
{
    static void Prefix(ref int __0)
    {
        if (Plugin.Session.Active.Modified) __0 = SkullRules.Map(__0, Catalog.First, Catalog.Last, Plugin.Session.Active);
    }
    static void Postfix(ref Disaster? __result, ref int __1)
    {
        // This check runs even when the rules are unmodified; a disabled pick clears both the
        // result and the second argument to zero.
        if (__result != null && !Catalog.Starvation(__result) && !Plugin.Session.Active.Enabled(Catalog.Id(__result)))
        { __result = null; __1 = 0; }
    }
}

[HarmonyPatch(typeof(Interface.DisasterGauge), "set_Value")]
internal static class GaugePatch
{
    sealed record Tint(Interface.DisasterGauge Gauge, System.Collections.Generic.List<(UnityEngine.UI.Image Image, UnityEngine.Color Color)> Colors);
    static readonly System.Collections.Generic.Dictionary<nint, Tint> tints = new();

    static void Postfix(Interface.DisasterGauge __instance)
    {
        // Puts back the colours of the last tint first, so each set dims from the original colour.
        if (tints.Remove(__instance.Pointer, out var last)) foreach (var (image, color) in last.Colors) image.color = color;
        // The restore above comes before this return, so clearing the disabled list also brings
        // back the original colours.
        if (Plugin.Session.Active.Disabled.Length == 0 || __instance.icons == null || __instance.thresholds == null || __instance.disasters == null) return;
        var changed = new System.Collections.Generic.List<(UnityEngine.UI.Image, UnityEngine.Color)>();
        var values = __instance.disasters.Values.ToArray();
        for (int i = 0; i < System.Math.Min(__instance.icons.Count, __instance.thresholds.Count); i++)
        {
            // Icons are matched to disasters by threshold: the first non-starvation entry whose
            // threshold equals this slot's.
            var disaster = values.FirstOrDefault(d => !Catalog.Starvation(d) && d.threshold == __instance.thresholds[i]);
            if (disaster == null || Plugin.Session.Active.Enabled(Catalog.Id(disaster))) continue;
            var icon = __instance.icons[i]; var image = icon.disasterImage; var color = image.color;
            // Example: colour (1, 0.8, 0.5, 1) becomes (0.35, 0.28, 0.175, 0.6).
            changed.Add((image, color)); image.color = new(color.r * .35f, color.g * .35f, color.b * .35f, color.a * .6f);
            icon.Selected = false; icon.Multiplier = 0;
        }
        if (changed.Count > 0) tints[__instance.Pointer] = new(__instance, changed);
    }

    static Exception? Finalizer(Exception? __exception)
    {
        // Entries whose gauge now compares equal to null are dropped so the dictionary does not
        // keep them.
        foreach (var e in tints.Where(p => p.Value.Gauge == null).ToArray().Select(p => p.Key).ToArray()) tints.Remove(e);
        return __exception;
    }
}
