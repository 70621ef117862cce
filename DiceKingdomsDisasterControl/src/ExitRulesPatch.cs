/*
 * After the game state's Exit runs, a Harmony postfix detaches that game state from the plugin's
 * rule session.
 */
using DiceKingdoms.Game;
using HarmonyLib;

namespace DiceKingdoms.DisasterControl;

[HarmonyPatch(typeof(GameState), nameof(GameState.Exit))]
static class ExitRulesPatch { static void Postfix(GameState __instance) => Plugin.Session.Detach(__instance); }
