/*
 * A Harmony prefix takes named messages sent on the rule channel and hands their second id and
 * stream to the rule session. Every other message reaches the game's handler unchanged.
 */
using HarmonyLib;
using Il2CppSystem.IO;
using MLAPI;
using MLAPI.Messaging;

namespace DiceKingdoms.DisasterControl;

[HarmonyPatch(typeof(CustomMessagingManager), nameof(CustomMessagingManager.InvokeNamedMessage))]
static class RuleMessagePatch { static bool Prefix(ulong __0, ulong __1, Stream __2) { if (__0 != NetworkedBehaviour.HashMethodName(RuleSession.Channel)) return true; Plugin.Session.Receive(__1, __2); return false; } }
