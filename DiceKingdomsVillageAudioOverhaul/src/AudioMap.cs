/*
 * Loads a JSON map from audio keys to file lists and event names, and turns a key into the audio
 * files that exist under a root folder. Files looks a key up in one of the list sections or falls
 * back to files named after the key. SafeFile screens every candidate, so only supported audio
 * files inside the root come back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DiceKingdoms.VillageAudioOverhaul;

public sealed class AudioMap {
    public Dictionary<string, string[]> Music { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string[]> Sfx { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ClipEvents { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ResourceEvents { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> BuildingEvents { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static AudioMap Read(string path) {
        // A missing file yields an empty map, while a file holding JSON null, or any section set
        // to null, is rejected.
        var map = File.Exists(path)
            ? JsonSerializer.Deserialize<AudioMap>(File.ReadAllText(path), new JsonSerializerOptions {
                PropertyNameCaseInsensitive = true,
                ReadCommentHandling = JsonCommentHandling.Skip
            })
            : new AudioMap();
        if (map == null) throw new InvalidDataException("Empty audio map");
        if (map.Music == null || map.Sfx == null || map.ClipEvents == null || map.ResourceEvents == null || map.BuildingEvents == null)
            throw new InvalidDataException("Map sections cannot be null");
        // Deserialized sections use the default case-sensitive comparer, so each is copied into a
        // case-insensitive one; keys differing only in case make this copy throw.
        map.Music = new(map.Music, StringComparer.OrdinalIgnoreCase);
        map.Sfx = new(map.Sfx, StringComparer.OrdinalIgnoreCase);
        map.ClipEvents = new(map.ClipEvents, StringComparer.OrdinalIgnoreCase);
        map.ResourceEvents = new(map.ResourceEvents, StringComparer.OrdinalIgnoreCase);
        map.BuildingEvents = new(map.BuildingEvents, StringComparer.OrdinalIgnoreCase);
        return map;
    }

    public static string? SafeFile(string root, string relative) {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) return null;
        // The trailing separator keeps a sibling folder such as "audio2" from passing the prefix
        // test for root "audio"; "../x.ogg" fails it too.
        var rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(rootPath, relative));
        if (!path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) return null;
        // Walks from the file up through each parent inside the root and refuses the path if any
        // existing entry on the way is a reparse point such as a link or junction.
        for (FileSystemInfo? item = new FileInfo(path); item != null && item.FullName.Length >= rootPath.Length; item = item is FileInfo f ? f.Directory : ((DirectoryInfo)item).Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) return null;
        return Supported(path) ? path : null;
    }

    public static bool Supported(string path) {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".wav" or ".ogg" or ".mp3";
    }

    public static IEnumerable<string> Files(string root, string key, Dictionary<string, string[]> entries) {
        // A listed key uses only its listed paths, in list order with duplicates dropped; an empty
        // or null list returns nothing and skips the fallback.
        if (entries.TryGetValue(key, out var paths)) {
            return (paths ?? Array.Empty<string>())
                .Select(p => SafeFile(root, p))
                .Where(p => p != null && File.Exists(p))
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }
        var result = new List<string>();
        foreach (var extension in new[] { ".ogg", ".wav", ".mp3" }) {
            var file = SafeFile(root, key + extension);
            if (file != null && File.Exists(file)) result.Add(file);
        }
        // The placeholder name only gives the folder path an extension SafeFile accepts, so the
        // folder named after the key gets the same root and link checks.
        var folder = SafeFile(root, key + "/placeholder.ogg");
        if (folder != null && Directory.Exists(Path.GetDirectoryName(folder)!))
            result.AddRange(Directory.EnumerateFiles(Path.GetDirectoryName(folder)!)
                .Where(Supported)
                .Select(p => SafeFile(root, Path.GetRelativePath(root, p)))
                .Where(p => p != null)
                .Cast<string>());
        return result.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
    }
}
