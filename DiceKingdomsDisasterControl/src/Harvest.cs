/*
 * Patches the harvest screen and disaster execution. With AllowSkullReroll on, the gauge shows
 * yielded plus stored skulls, dice that rolled no skulls leave the harvested set,
 * HarvestData.Yield reports no skulls during InputSelect, and selected dice lose their hover
 * cursor. MeteorPatch may move the meteor impact after its coroutine chooses one, according to the
 * targeting mode. IntensityPatch applies intensity first, then replaces a disabled disaster's
 * execution with an empty sequence.
 */
using HarmonyLib;
using System.Linq;
using DiceKingdoms.Game;

namespace DiceKingdoms.DisasterControl;

[HarmonyPatch(typeof(Interface.HarvestInterface), "UpdateResources")]
internal static class SkullAccountingPatch
{
    static void Postfix(Interface.HarvestInterface __instance)
    {
        if (!Plugin.Session.Active.AllowSkullReroll || __instance.Data == null || __instance.disasterGauge == null) return;
        var data = __instance.Data;
        // The sum is taken in long so it cannot overflow; example: int.MaxValue plus 5 stored
        // skulls is clamped to int.MaxValue.
        var raw = (long)data.TotalYields.disaster + data.Island.statistics.Storage.stored.disaster;
        __instance.disasterGauge.Value = (int)System.Math.Clamp(raw, 0L, int.MaxValue);
        // The struct is read, changed and written back so the yielded skulls count as already
        // collected.
        var collected = __instance.alreadyCollected; collected.disaster = data.TotalYields.disaster; __instance.alreadyCollected = collected;
    }
}

[HarmonyPatch(typeof(Interface.HarvestInterface), "OnRollResults")]
internal static class SkullCachePatch
{
    static void Postfix(Interface.HarvestInterface __instance, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.ValueTuple<Building.Id, ResourceAmount>> __0)
    {
        if (!Plugin.Session.Active.AllowSkullReroll || __instance.harvestedSkulls == null || __instance.dices == null) return;
        // A die whose roll gave zero skulls is removed from the harvested skulls so it can be
        // chosen again.
        foreach (var y in __0) if (y.Item2.disaster == 0 && __instance.dices.TryGetValue(y.Item1, out var d)) __instance.harvestedSkulls.Remove(d);
    }
}

[HarmonyPatch]
internal static class MeteorPatch
{
    /// <summary>
    /// Targets MoveNext of Meteorite's nested type named _Execute_d__4; Single throws unless
    /// exactly one such type exists.
    /// </summary>
    static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Meteorite).GetNestedTypes().Single(t => t.Name == "_Execute_d__4"), "MoveNext");
    static void Postfix(Game.Meteorite._Execute_d__4 __instance, ref bool __result)
    {
        // Acts only after a MoveNext that returned true in state 1. Vanilla targeting is never
        // touched.
        if (!__result || __instance.__1__state != 1 || Plugin.Session.Active.Targeting == MeteorTargeting.VanillaTargeting) return;
        try {
            var grid = __instance._island_5__2.grid; int radius = __instance.__4__this.radius; var impact = __instance._impact_5__3;
            var castle = new System.Collections.Generic.List<Unity.Mathematics.int2>();
            // Every tile of every castle building is collected for the distance checks below.
            foreach (var b in grid.Buildings) if (b.type.TryCast<BuildingTypeCastle>() != null)
            {
                // The enumerator is cast to the IL2CPP IEnumerator to advance it and disposed in
                // the finally block.
                var positions = b.Positions().GetEnumerator(); var moving = positions.Cast<Il2CppSystem.Collections.IEnumerator>();
                try { while (moving.MoveNext()) castle.Add(positions.Current); }
                finally { positions.Cast<Il2CppSystem.IDisposable>().Dispose(); }
            }
            // A point is safe when no castle tile lies within r, compared by squared distance in
            // long; example: radius 3, castle at (5,5), point (7,7) gives 4+4=8, not above 9, so
            // it is unsafe.
            bool Safe(Unity.Mathematics.int2 by, long r) { foreach (var c in castle) { long xx = by.x - (long)c.x, yy=by.y-(long)c.y; if (xx*xx+yy*yy <= r*r) return false; } return true; }
            // ProtectCastle keeps the game's impact when it already clears the castle.
            if (Plugin.Session.Active.Targeting == MeteorTargeting.ProtectCastle && Safe(impact, radius)) return;
            var outer = new System.Collections.Generic.List<Unity.Mathematics.int2>(); var safer = new System.Collections.Generic.List<Unity.Mathematics.int2>();
            // Grids with a non-positive side or more than 1,048,576 tiles are rejected before the
            // full scan.
            if (grid.size.x <= 0 || grid.size.y <= 0 || (long)grid.size.x * grid.size.y > 1048576)
                throw new System.InvalidOperationException("Invalid meteor grid size");
            // Candidates are empty ground tiles outside the radius; SaferTargeting also gathers
            // those outside radius plus two.
            for (int y = 0; y < grid.size.y; y++) for (int x = 0; x < grid.size.x; x++) { var p = new Unity.Mathematics.int2(x,y); if (grid.Ground(p) != GroundTile.Empty || !Safe(p,radius)) continue; outer.Add(p); if (Plugin.Session.Active.Targeting == MeteorTargeting.SaferTargeting && Safe(p,radius+2L)) safer.Add(p); }
            if (safer.Count > 0) outer = safer;
            // With no candidate the coroutine is ended, so no impact follows.
            if (outer.Count == 0) { __instance.__1__state = -1; __result = false; return; }
            // Example: seed 10 with 4 candidates picks index 2.
            __instance._impact_5__3 = outer[(int)(__instance.occurrence.Seed % (uint)outer.Count)];
        } catch (System.Exception e) { __instance.__1__state = -1; __result = false; Plugin.Session.Fail(e); }
    }
}

[HarmonyPatch(typeof(DisasterOccurrence), nameof(DisasterOccurrence.Execute))]
internal static class IntensityPatch
{
    static bool Prefix(DisasterOccurrence __instance, ref Il2CppSystem.Collections.Generic.IEnumerable<int> __result)
    {
        Plugin.Session.ApplyIntensity();
        // Returning true lets the original Execute run.
        if (Catalog.Starvation(__instance.Disaster) || Plugin.Session.Active.Enabled(Catalog.Id(__instance.Disaster))) return true;
        // An empty int array stands in for the disaster's steps and the original is skipped.
        __result = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(0).Cast<Il2CppSystem.Collections.Generic.IEnumerable<int>>();
        return false;
    }
}

[HarmonyPatch(typeof(Interface.HarvestInterface), nameof(Interface.HarvestInterface.InputSelect))]
internal static class SkullSelectPatch
{
    [System.ThreadStatic] internal static bool Selecting;
    /// <summary>
    /// Saved into __state and restored in the finalizer, so the flag holds only during InputSelect.
    /// </summary>
    static void Prefix(out bool __state) { __state = Selecting; Selecting = Plugin.Session.Active.AllowSkullReroll; }
    static System.Exception? Finalizer(System.Exception? __exception, bool __state) { Selecting = __state; return __exception; }
}
[HarmonyPatch(typeof(HarvestData), nameof(HarvestData.Yield))]
internal static class SkullYieldPatch
{
    static void Postfix(ref ResourceAmount __result) { if (SkullSelectPatch.Selecting) __result.disaster = 0; }
}
[HarmonyPatch(typeof(Interface.HarvestInterface), nameof(Interface.HarvestInterface.UpdateDices))]
internal static class SkullHoverPatch
{
    static void Postfix(Interface.HarvestInterface __instance)
    {
        if (!Plugin.Session.Active.AllowSkullReroll || __instance.sortedDices == null) return;
        // Selected dice get no hover cursor; others keep it enabled.
        foreach (var dice in __instance.sortedDices) if (dice.dice != null && dice.dice.hooverCursor != null) dice.dice.hooverCursor.enabled = dice.state != Interface.HarvestInterface.BuildingDice.State.Selected;
    }
}
