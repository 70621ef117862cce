/*
 * Reads the game's disaster table and derives from it the sorted, distinct identifiers of every
 * non-starvation disaster, the lowest non-negative and the highest threshold among them, and a
 * text signature of the table's tuning values. Discover stores the table, hands the identifiers to
 * the settings and logs the signature with the threshold span; the selection patches read First
 * and Last from here.
 */
using System;
using System.Linq;
using DiceKingdoms.Game;
using UnityEngine;

namespace DiceKingdoms.DisasterControl;

public static class Catalog
{
    internal static Disasters? Data;
    public static string[] Ids { get; private set; } = Array.Empty<string>();
    public static string Signature { get; private set; } = "";
    public static int First { get; private set; }
    public static int Last { get; private set; }
    public static string Id(Disaster disaster) => disaster.GetIl2CppType().FullName!;
    public static bool Starvation(Disaster d) => d.TryCast<Starvation>() != null;

    internal static void Discover(Disasters data)
    {
        // A repeat call with the same native object returns early once identifiers exist; a
        // different object, or an earlier read that produced no identifiers, causes a fresh read.
        if (Data != null && Data.Pointer == data.Pointer && Ids.Length > 0) return;
        var read = data.Values?.ToArray()?.Where(d => d != null).ToArray();
        // A null or empty table leaves every property as it was, so First and Last keep their
        // earlier values, zero at start.
        if (read == null || read.Length == 0) return;
        Data = data;
        var all = read.Where(d => !Starvation(d)).ToArray();
        Ids = all.Select(Id).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();
        // Example: thresholds -1, 10 and 25 give First 10 and Last 25, logged as an inclusive
        // period of 16.
        First = all.Where(d => d.threshold >= 0).Min(d => d.threshold);
        Last = all.Max(d => d.threshold);
        // Unlike the identifiers, the signature also covers starvation entries, in the table's own
        // order.
        Signature = Plugin.GameFingerprint + "|" + string.Join(";", read.Select(d => $"{Id(d)}:{d.threshold}:{d.affectedOthers}")) +
            $"|radius={data.meteorite.radius}|castle={data.meteorite.minimumCastleTiles},{data.meteorite.meteoriteTilesToFullyAllowHitCastle}" +
            $"|disease={data.disease.percentageAffected}|revolt={data.revolt.percentageLost}|plague={data.plague.percentageAffected}" +
            $"|pirates={data.pirates.percentageLost}:{string.Join(",", data.pirates.losableResources)}" +
            $"|robbers={string.Join(",", data.robbers.losableResources)}" +
            $"|lightning={data.lightning.nbTile}|thunderstorm={data.thunderstorm.nbTile}" +
            $"|tsunami={data.tsunami.radius},{data.tsunami.startDistance},{data.tsunami.startToImpactDurationMilliseconds}";
        Plugin.Settings.Discover(Ids);
        Plugin.Instance.Log.LogInfo($"Native disaster scale: {Signature}; inclusive period={Last - First + 1}");
    }
}
