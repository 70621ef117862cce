/*
 * Serves as the BepInEx entry point for the plugin. Load creates the config-backed settings and
 * the rule session, then computes a game fingerprint and applies every Harmony patch in this
 * assembly. Healthy is set only when both steps succeed. The control panel component is added in
 * either case, so a failed start still shows its error status. Error logs each distinct exception
 * only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using DiceKingdoms.Meta;
using UnityEngine;
using UnityEngine.Events;

namespace DiceKingdoms.DisasterControl;

[BepInPlugin(Id, "Disaster Control", Version)]
[BepInProcess("Dice-Kingdoms.exe")]
public sealed class Plugin : BasePlugin
{
    public const string Id = "io.github.garbetix.dicekingdoms.disastercontrol";
    public const string Version = "0.9.1";
    internal static Plugin Instance = null!;
    /// <summary>
    /// This stays false when hashing or patching threw, and ControlPanel then shows the error
    /// status.
    /// </summary>
    internal static bool Healthy;
    internal static Settings Settings = null!;
    public static RuleSession Session { get; private set; } = null!;
    /// <summary>
    /// The fingerprint has the form "appVersion/unityVersion/HEX", where HEX is the SHA-256 of
    /// GameAssembly.dll.
    /// </summary>
    internal static string GameFingerprint = "";
    private readonly HashSet<string> errors = [];

    public override void Load()
    {
        Instance = this;
        Settings = new(Config);
        Session = new RuleSession();
        try
        {
            using (var stream = File.OpenRead(Path.Combine(Paths.GameRootPath, "GameAssembly.dll")))
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                GameFingerprint = Application.version + "/" + Application.unityVersion + "/" + Convert.ToHexString(hash.ComputeHash(stream));
                // Patching runs after the hash, inside the same try block, so a failure in either
                // step leaves Healthy false.
                new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
                Healthy = true;
            }
        }
        catch (Exception exception) { Error(exception); Log.LogError("Required hooks unavailable. Modified rules are blocked."); }
        AddComponent<ControlPanel>();
        Log.LogInfo($"Disaster Control {Version}; default Vanilla; native seeded disaster execution retained.");
    }
    /// <summary>
    /// Errors are deduplicated by type name concatenated with message. The method relies on Load
    /// having set Instance first.
    /// </summary>
    internal static void Error(Exception e) { if (Instance.errors.Add(e.GetType().Name + e.Message)) Instance.Log.LogError(e); }
}
