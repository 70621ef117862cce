/*
 * After every turn phase change, a Harmony postfix tells the plugin's rule session that a phase
 * boundary was reached.
 */
using DiceKingdoms.Game;
using HarmonyLib;

namespace DiceKingdoms.DisasterControl;

[HarmonyPatch(typeof(GameState), nameof(GameState.ChangeTurnPhase))]
static class SoloBoundaryPatch { static void Postfix() => Plugin.Session.PhaseBoundary(); }
