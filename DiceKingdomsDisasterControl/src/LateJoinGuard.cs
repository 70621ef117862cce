/*
 * A Harmony prefix on connection approval turns joins away while the local session is host and has
 * late-join rejection enabled. Otherwise the game's approval logic runs unchanged.
 */
using HarmonyLib;
using MLAPI;

namespace DiceKingdoms.DisasterControl;

/// <summary>
/// Rejection answers the approval callback with both boolean arguments false and empty nullables,
/// then returns false so the original approval never runs.
/// </summary>
[HarmonyPatch(typeof(NetworkingManager), nameof(NetworkingManager.InvokeConnectionApproval))]
static class LateJoinGuard { static bool Prefix(NetworkingManager.ConnectionApprovedDelegate __2) { if (!Plugin.Session.IsHost || !Plugin.Session.RejectLateJoin) return true; __2.Invoke(false, new Il2CppSystem.Nullable<ulong>(), false, new Il2CppSystem.Nullable<UnityEngine.Vector3>(), new Il2CppSystem.Nullable<UnityEngine.Quaternion>()); return false; } }
