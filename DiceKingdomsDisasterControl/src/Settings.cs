/*
 * Keeps BepInEx config entries and the Local rules snapshot in sync in both directions. Edits made
 * outside the class raise SettingChanged, and Read rebuilds a Rules object from them. Set writes a
 * Rules object back into every entry, saves once and raises Changed. The writing flag stops Set's
 * own writes from re-entering Read. Per-disaster entries exist only after Discover binds them.
 * Serialize and Parse convert rules to and from JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using System.Text.Json;

namespace DiceKingdoms.DisasterControl;

sealed class Settings
{
    readonly ConfigFile file;
    readonly ConfigEntry<Preset> preset;
    readonly ConfigEntry<MeteorTargeting> targeting;
    readonly ConfigEntry<ExcessSkullMode> excess;
    readonly ConfigEntry<bool> reroll;
    readonly ConfigEntry<bool> multi;
    readonly ConfigEntry<int> disease;
    readonly ConfigEntry<int> revolt;
    readonly ConfigEntry<int> limit;
    /// <summary>
    /// One entry per disaster id found at runtime, each enabled by default. Ids are compared
    /// ordinally.
    /// </summary>
    readonly Dictionary<string, ConfigEntry<bool>> disasters = new(StringComparer.Ordinal);
    /// <summary>
    /// True while this class writes entries itself, so the SettingChanged events those writes raise
    /// do not recurse into Read.
    /// </summary>
    bool writing;
    public ConfigEntry<string> Language { get; }
    /// <summary>
    /// Holds the default Rules until Discover or a setting change calls Set.
    /// </summary>
    public Rules Local { get; private set; } = new();
    public event Action? Changed;
    public Settings(ConfigFile file)
    {
        this.file = file;
        preset = file.Bind("Rules", "Preset", Preset.Vanilla, "Vanilla on first installation. Manual edits select Custom. Peaceful disables all skull disasters; starvation stays original.");
        targeting = file.Bind("Rules", "MeteorTargeting", MeteorTargeting.VanillaTargeting, "Choose original targeting, full castle footprint protection, or protection with a wider margin.");
        excess = file.Bind("Rules", "ExcessSkullMode", ExcessSkullMode.Vanilla, "SingleMeteor and NoExcessMeteors retain the first meteor; CyclicDisasters repeats the real threshold range.");
        reroll = file.Bind("Rules", "AllowSkullReroll", false, "Unlock skull dice selection. The native reroll action, cost and face probabilities are preserved.");
        multi = file.Bind("Rules", "ForceMultiMeteor", false, "Force native Multi-Meteor when excess mode is Vanilla. Retained when Chaos becomes Custom.");
        disease = file.Bind("Rules", "DiseaseIntensityPercent", 100, new ConfigDescription("Scale the original Disease percentage. Applies to Disease, not the separate Plague event.", new AcceptableValueRange<int>(0, 200)));
        revolt = file.Bind("Rules", "RevoltIntensityPercent", 100, new ConfigDescription("Scale the original Revolt loss, capped at 100% actual loss.", new AcceptableValueRange<int>(0, 200)));
        limit = file.Bind("Rules", "MeteorLimit", 16, new ConfigDescription("Safety limit for modified Vanilla/Chaos rules; ignored by completely Vanilla rules.", new AcceptableValueRange<int>(1, 32)));
        Language = file.Bind("Interface", "Language", "en", "Panel language: en or ru. Does not alter game translations.");
        // A Language change leaves the rules alone. A preset change re-reads through the preset.
        // Any other edit builds Custom rules, so changing DiseaseIntensityPercent to 150 gives
        // Preset Custom with DiseasePercent 150.
        file.SettingChanged += (_, e) => { if (!writing && !ReferenceEquals(e.ChangedSetting, Language)) Read(ReferenceEquals(e.ChangedSetting, preset)); };
    }
    public void Discover(IEnumerable<string> ids)
    {
        writing = true;
        try
        { foreach (var id in ids) if (!disasters.ContainsKey(id)) disasters.Add(id, file.Bind("Disasters", id, true, "Enable " + id + ". Starvation is independent and is never disabled.")); }
        finally { writing = false; }
        // Reapplies the stored preset. Unless it is Custom, this overwrites the new disaster
        // entries with that preset's choices.
        Read(true);
    }
    void Read(bool usePreset)
    {
        // A preset value outside the enum, such as one edited by hand, falls back to default
        // rules.
        if (!Enum.IsDefined(preset.Value)) { Set(new Rules()); return; }
        if (usePreset && preset.Value != Preset.Custom) { Set(Rules.For(preset.Value, disasters.Keys)); return; }
        // Undefined enum values fall back to vanilla. Numbers are clamped to the config ranges, so
        // a MeteorLimit of 0 becomes 1 and 50 becomes 32. Disabled ids are sorted so the same
        // selection always gives the same array.
        Set(new Rules
        { Preset = Preset.Custom,
          Targeting = Enum.IsDefined(targeting.Value) ? targeting.Value : MeteorTargeting.VanillaTargeting,
          Excess = Enum.IsDefined(excess.Value) ? excess.Value : ExcessSkullMode.Vanilla, AllowSkullReroll = reroll.Value, ForceMultiMeteor = multi.Value,
          DiseasePercent = Math.Clamp(disease.Value, 0, 200), RevoltPercent = Math.Clamp(revolt.Value, 0, 200), MeteorLimit = Math.Clamp(limit.Value, 1, 32),
          Disabled = disasters.Where(e => !e.Value.Value).Select(e => e.Key).OrderBy(x => x, StringComparer.Ordinal).ToArray() });
    }
    public void Set(Rules rules)
    {
        // Throws before touching any entry, so invalid rules leave both the config and Local
        // unchanged.
        if (!rules.Valid) throw new ArgumentException("Invalid disaster rules");
        // Auto-save is turned off so that the many entry writes lead to a single Save. The finally
        // block restores it even if a write throws.
        writing = true; var old = file.SaveOnConfigSet; file.SaveOnConfigSet = false;
        try
        {
            Local = rules; preset.Value = rules.Preset; targeting.Value = rules.Targeting; excess.Value = rules.Excess;
            reroll.Value = rules.AllowSkullReroll; multi.Value = rules.ForceMultiMeteor; disease.Value = rules.DiseasePercent;
            revolt.Value = rules.RevoltPercent; limit.Value = rules.MeteorLimit;
            // Each disaster entry takes the enabled state that the rules give for its id.
            foreach (var e in disasters) e.Value.Value = rules.Enabled(e.Key);
            file.Save();
        }
        finally { file.SaveOnConfigSet = old; writing = false; }
        // Raised after writing is cleared, so handlers that change settings go through Read as
        // usual.
        Changed?.Invoke();
    }
    public static string Serialize(Rules r) => JsonSerializer.Serialize(r);
    /// <summary>
    /// Throws ArgumentException for text over 12000 characters before deserializing, for a null
    /// result and for invalid rules.
    /// </summary>
    public static Rules Parse(string json) { if (json.Length > 12000) throw new ArgumentException("Rules message too large"); var r = JsonSerializer.Deserialize<Rules>(json) ?? throw new ArgumentException("Missing rules"); return r.Valid ? r : throw new ArgumentException("Invalid rules"); }
}
