/*
 * Guards game start on the server: UpdateInit and StartGame each attach the session to the game
 * state. When the session cannot start, the start is refused, and UpdateInit also clears
 * startGame; otherwise the session is frozen first.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System.Text.Json;
using DiceKingdoms.Game;
using MLAPI;
using UnityEngine;

namespace DiceKingdoms.DisasterControl;

[HarmonyPatch(typeof(GameState), "UpdateInit")]
internal static class StartGuardPatch
{
    static bool Prefix(GameState __instance)
    {
        Plugin.Session.Attach(__instance);
        // Applies only on the server before the game starts, once a start is requested or islands
        // exist.
        if (__instance.IsServer && !__instance.GameStarted && (__instance.startGame || __instance.islandsSpawned))
        {
            if (!Plugin.Session.CanStart) { __instance.startGame = false; return false; }
            Plugin.Session.Freeze();
        }
        return true;
    }
}

[HarmonyPatch(typeof(GameState), "StartGame")]
internal static class FreezePatch
{
    static bool Prefix(GameState __instance)
    {
        Plugin.Session.Attach(__instance);
        if (__instance.IsServer && !Plugin.Session.CanStart) return false;
        // StartGame runs only if Freeze returns true.
        return Plugin.Session.Freeze();
    }
}
