/*
 * Adds a "Disaster Control" tab to the game's settings-sets window and fills it with one row per
 * rule, where each row's button cycles or toggles a value in the session's draft rules. Update
 * ticks the session every frame and looks for the window at most once a second until one exists.
 * Build then either rebinds to a tab it added earlier or clones a tab title and builds a scrolling
 * pane. While the tab is open, Update refreshes the status line and rebuilds every row whenever
 * the draft's serialized form plus the language flag no longer matches the cached `rendered`
 * string. Clearing that cache forces a rebuild. All visible text switches between English and
 * Russian through the Language setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DiceKingdoms.DisasterControl;

public sealed class ControlPanel : MonoBehaviour
{
    private GameObject panel = null!;
    private SettingSetsInterface window = null!;
    private TabArea tabs = null!;
    private int tabIndex;
    private BaseButton buttonTemplate = null!;
    private RectTransform content = null!;
    private TextMeshProUGUI status = null!;
    private TMP_FontAsset font = null!;
    private float next;
    /// <summary>
    /// Key from the last Render: the serialized draft followed by the language flag. An empty
    /// string never matches, so it forces the next Update that runs with the tab open to rebuild.
    /// </summary>
    private string rendered = "";
    /// <summary>
    /// Buttons made by the current Render. They are made non-interactable before the next rebuild,
    /// so rows that are about to be destroyed stop taking clicks.
    /// </summary>
    private readonly List<Button> editors = [];

    public ControlPanel(nint pointer) : base(pointer) { }

    /// <summary>
    /// Any Language value other than "ru" (case ignored) means English.
    /// </summary>
    private bool Ru => Plugin.Settings.Language.Value.Equals("ru", System.StringComparison.OrdinalIgnoreCase);

    private string L(string en, string ru) => Ru ? ru : en;
    /// <summary>
    /// Count of rows built by the last Render. Row increments it, and Render resets it to zero
    /// first.
    /// </summary>
    public int RuleRows { get; private set; }
    public bool Opened => panel != null && panel.activeInHierarchy;

    /// <summary>
    /// Russian status text picked from the plugin and session flags in priority order. A failed
    /// start comes first, then editable-and-frozen (split by Pending), frozen alone, out of scope,
    /// and finally host versus non-host. English uses Session.Status directly.
    /// </summary>
    private string TranslateStatus()
    {
        if (!Plugin.Healthy) return "Ошибка мода: перезапусти игру. Изменённые правила заблокированы.";
        if (Plugin.Session.CanEdit && Plugin.Session.Frozen)
            return Plugin.Session.Pending ? "Изменения ожидают начала следующего сбора урожая."
                : "Одиночная игра: изменения применятся со следующего сбора урожая.";
        if (Plugin.Session.Frozen) return "Сетевая игра: правила заблокированы до конца матча.";
        if (!Plugin.Session.InScope) return "Открой одиночное или пользовательское лобби.";
        return !Plugin.Session.IsHost ? "Правила хоста; только просмотр."
            : "Для старта все участники должны подтвердить правила и версию мода.";
    }

    /// <summary>
    /// Ticks the session every frame, finds and builds the game's settings window (at most once a
    /// second, again after it was destroyed), and keeps the open tab's status and rows current.
    /// </summary>
    public void Update()
    {
        // Exceptions go to Plugin.Error, which logs each distinct type-and-message pair only once.
        // A failure that repeats every frame therefore writes one log entry.
        try
        {
            var now = Time.realtimeSinceStartup;
            Plugin.Session.Tick(now);
            // Unity's equality makes a destroyed window compare equal to null, so a replacement
            // window is found and built on again.
            if (window == null)
            {
                // `next` is moved one second ahead on each search, so FindObjectsOfTypeAll runs at
                // most once per second while no window is bound.
                if (now < next) return;
                next = now + 1;
                var found = Resources.FindObjectsOfTypeAll<SettingSetsInterface>().FirstOrDefault();
                if (found == null) return;
                Build(found);
            }
            if (!Opened) return;
            status.text = Ru ? TranslateStatus() : Plugin.Session.Status;
            // Appending the bool adds "True" or "False" to the key, so a language switch also
            // triggers a rebuild when the rules are unchanged.
            if (Settings.Serialize(Plugin.Session.Draft) + Ru != rendered) Render();
        }
        catch (Exception exception) { Plugin.Error(exception); }
    }

    /// <summary>
    /// Does nothing until Build has bound the window. Opening selects this tab's index and renders
    /// at once rather than waiting for Update.
    /// </summary>
    public void SetOpen(bool value)
    {
        if (panel == null || window == null || tabs == null) return;
        if (value) { window.Open(); tabs.SelectTab(tabIndex); Render(); }
        else window.Close();
    }

    /// <summary>
    /// Binds to the found window and borrows a font and the close button as templates. It then
    /// either rebinds to the existing tab or creates the title, status text and scrolling rule
    /// list.
    /// </summary>
    private void Build(SettingSetsInterface settings)
    {
        window = settings;
        // The font comes from the first Label that has a visual and may be null; Text only applies
        // it when it is set.
        font = Resources.FindObjectsOfTypeAll<Label>().FirstOrDefault(l => l.visual != null)?.visual.font!;
        buttonTemplate = settings.closeButton;
        tabs = settings.GetComponentInChildren<TabArea>(true);
        // "DisasterControl.Panel" is the name this method gives its own pane. Finding it means the
        // tab already exists, and its objects are reused instead of adding a second tab.
        var existing = Array.FindIndex(tabs.tabs.ToArray(), t => t.content.name == "DisasterControl.Panel");
        if (existing >= 0)
        {
            tabIndex = existing;
            panel = tabs.tabs[existing].content.gameObject;
            // These paths must match the names created below: Viewport/Rules for the list, and the
            // status object, which is the pane's first child named "Text".
            content = panel.transform.Find("Viewport/Rules").Cast<RectTransform>();
            status = panel.transform.Find("Text").GetComponent<TextMeshProUGUI>();
            rendered = "";
            return;
        }
        var sample = tabs.tabs[0];
        var button = Object.Instantiate(sample.title, sample.title.transform.parent);
        button.name = "DisasterControl.Title";
        // Label and localizer components on the cloned title are disabled so they cannot overwrite
        // the caption set next.
        foreach (var behaviour in button.GetComponentsInChildren<Behaviour>(true))
            if (behaviour.TryCast<Label>() != null || behaviour.GetIl2CppType().Name.Contains("Localizer"))
                behaviour.enabled = false;
        var captionText = button.GetComponentInChildren<TextMeshProUGUI>(true);
        captionText.text = "Disaster Control"; captionText.fontSize = 21; captionText.enableAutoSizing = true; captionText.fontSizeMin = 15;
        button.Selected = false;
        var pane = Rect("DisasterControl.Panel", sample.content.parent, 0, 0);
        // Stretches the pane over its whole parent with zero margins.
        pane.anchorMin = Vector2.zero; pane.anchorMax = Vector2.one; pane.offsetMax = pane.offsetMin = Vector2.zero;
        panel = pane.gameObject;
        status = Text(panel.transform, "", 18, 700, 78); Position(status.rectTransform, 25, -8);
        var viewport = Rect("Viewport", panel.transform, 700, 590); viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
        // The inset of 25 on each side, 15 at the bottom and 90 at the top leaves room for the
        // 78-high status text above the list.
        viewport.offsetMin = new Vector2(25, 15); viewport.offsetMax = new Vector2(-25, -90); viewport.gameObject.AddComponent<RectMask2D>();
        // The list is anchored and pivoted at the top-left. Its height of 2000 is only initial,
        // because Render resizes it to fit its rows.
        content = Rect("Rules", viewport, 700, 2000); content.pivot = new(0, 1); content.anchorMin = content.anchorMax = new(0, 1);
        content.anchoredPosition = Vector2.zero;
        var scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = content;
        scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped;
        // A nearly transparent Image gives the viewport a graphic that raycasts can hit, so wheel
        // and drag events reach the ScrollRect.
        scroll.scrollSensitivity = 35; viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .01f);
        panel.SetActive(false);
        // The new tab takes the index after the last existing tab. The title button is mapped to
        // that same index in titleIndex.
        tabIndex = tabs.tabs.Length;
        tabs.tabs = tabs.tabs.ToArray().Append(new TabArea.TabDefinition { title = button, content = pane }).ToArray();
        tabs.titleIndex.Add(button.gameObject, tabIndex);
        rendered = "";
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void Edit(Func<Rules, Rules> edit)
    {
        // Every manual edit relabels the preset as Custom. The cache is cleared only when
        // Session.Set reports a change.
        if (Plugin.Session.Set(edit(Plugin.Session.Draft) with { Preset = Preset.Custom })) rendered = "";
    }

    private void Render()
    {
        if (content == null) return;
        // Old buttons are disabled before the list is cleared, matching the editors field's
        // purpose.
        foreach (var button in editors) if (button != null) button.interactable = false; editors.Clear();
        // Children are removed from last to first. Each is deactivated first because
        // Object.Destroy takes effect only at the end of the frame, and old rows would otherwise
        // stay visible alongside the new ones.
        for (var index = content.childCount - 1; index >= 0; index--)
        {
            var child = content.GetChild(index);
            child.gameObject.SetActive(false);
            Object.Destroy(child.gameObject);
        }
        // Layout cursor in pixels down from the top. Each Row adds 136.
        var y = 8f;
        RuleRows = 0;
        var rules = Plugin.Session.Draft;
        var presetHint = rules.Preset == Preset.Chaos
            ? L("Chaos forces native Multi-Meteor on; 32 meteors maximum per island; Disease/Revolt 200%.", "Chaos включает Multi-Meteor: до 32 ударов на остров; Disease/Revolt 200%.")
            : L("Vanilla is the original game. Manual changes select Custom.", "Vanilla — оригинальная игра. Ручные изменения включают Custom.");
        Row(ref y, L("Preset", "Пресет"), rules.Preset.ToString(), presetHint, () =>
        {
            // Steps through the enum by numeric value and wraps to 0 after the last. Custom keeps
            // the current fields and only relabels them, while any other preset replaces the draft
            // with Rules.For.
            var nextPreset = (Preset)(((int)Plugin.Session.Draft.Preset + 1) % Enum.GetValues<Preset>().Length);
            Plugin.Session.Set(nextPreset == Preset.Custom ? Plugin.Session.Draft with { Preset = Preset.Custom } : Rules.For(nextPreset, Catalog.Ids));
            rendered = "";
        });
        // Targeting cycles through values 0, 1 and 2 with % 3. Excess on the next line cycles
        // through 0 to 3 with % 4.
        Row(ref y, L("Meteor targeting", "Попадания метеоритов"), TargetName(rules.Targeting), L("Protect Castle: exclude the full castle footprint plus impact radius. Safer: prefer 2 extra tiles of clearance. No safe land: skip this meteor.", "Защита учитывает всю площадь замка и радиус удара. Safer добавляет отступ 2 клетки. Нет безопасной земли — удар пропускается."), () => Edit(v => v with { Targeting = (MeteorTargeting)(((int)v.Targeting + 1) % 3) }));
        Row(ref y, L("Excess skulls", "Избыток черепов"), ExcessName(rules.Excess), L($"Cycle uses native thresholds {Catalog.First}–{Catalog.Last}. Single / NoExcess keep one threshold meteor; extra meteors are removed.", $"Цикл использует реальные пороги {Catalog.First}–{Catalog.Last}. Single / NoExcess сохраняют первый метеорит и убирают дополнительные."), () => Edit(v => v with { Excess = (ExcessSkullMode)(((int)v.Excess + 1) % 4) }));
        Row(ref y, L("Skull reroll", "Переброс черепов"), On(rules.AllowSkullReroll), L("Select skull dice normally. Each reroll spends a native attempt; research and face probabilities are unchanged.", "Выбирайте кубики с черепами. Переброс расходует штатную попытку с учётом исследований."), () => Edit(v => v with { AllowSkullReroll = !v.AllowSkullReroll }));
        Row(ref y, L("Force Multi-Meteor", "Несколько метеоритов"), On(rules.ForceMultiMeteor), L("Forces the lobby option with Vanilla excess skulls. Other excess modes allow at most one meteor.", "Включает Multi-Meteor при оригинальном режиме избытка. В остальных режимах остаётся не больше одного удара."), () => Edit(v => v with { ForceMultiMeteor = !v.ForceMultiMeteor }));
        // Steps by 25 from 0 to 200 and then back to 0. The Math.Min clamps values that are off
        // the grid, so 190 becomes 200.
        Row(ref y, L("Disease intensity", "Сила болезни"), rules.DiseasePercent + "%", L("Multiplier of the original Disease percentage. Separate Plague has its own toggle.", "Множитель штатной силы Disease. У Plague отдельный переключатель."), () => Edit(v => v with { DiseasePercent = v.DiseasePercent >= 200 ? 0 : Math.Min(200, v.DiseasePercent + 25) }));
        Row(ref y, L("Revolt intensity", "Сила восстания"), rules.RevoltPercent + "%", L("Multiplier of original military point loss; actual loss is capped at 100%.", "Множитель потери военной силы (мечи). Итоговая потеря не больше 100%."), () => Edit(v => v with { RevoltPercent = v.RevoltPercent >= 200 ? 0 : Math.Min(200, v.RevoltPercent + 25) }));
        // Doubles up to 32 and then restarts at 1: 1, 2, 4, 8, 16, 32, 1. A value of 20 jumps to
        // 32.
        Row(ref y, L("Meteor safety limit", "Лимит метеоритов"), rules.MeteorLimit.ToString(), L("Changing this value enables a bounded custom rule set. Balanced uses a cycle with at most one meteor per island.", "Изменение лимита включает свои правила. В Balanced цикл даёт не больше одного метеорита на остров."), () => Edit(v => v with { MeteorLimit = v.MeteorLimit >= 32 ? 1 : Math.Min(32, v.MeteorLimit * 2) }));
        foreach (var captured in Catalog.Ids)
        {
            // Disabling appends the id and sorts the list ordinally, so equal rule sets serialize
            // alike. Enabling removes every copy of the id.
            Row(ref y, DisasterName(captured), On(rules.Enabled(captured)), L("Disable the real event and its consequences for players and AI. Independent starvation stays original.", "Отключает событие и последствия для игроков и ИИ. Независимый голод сохраняется."), () => Edit(v => v with { Disabled = v.Enabled(captured) ? v.Disabled.Append(captured).OrderBy(x => x, StringComparer.Ordinal).ToArray() : v.Disabled.Where(x => x != captured).ToArray() }));
        }
        Row(ref y, L("Restore original rules", "Вернуть оригинальные правила"), "Vanilla", L("Reset every gameplay option to the unmodified game.", "Сброс всех параметров к оригинальной игре."), () => { Plugin.Session.Set(new Rules()); rendered = ""; });
        // The footer note is 70 high and is placed after the last row; y then moves down 80 to
        // make room for it.
        Position(Text(content, L("Custom matches require the same mod on every player. Joining/reconnecting after a custom match starts is currently blocked; create a new lobby. Scroll to see every disaster.", "Для своих правил мод нужен всем игрокам. Вход и переподключение после старта такого матча пока закрыты; создайте новое лобби. Прокрутите список всех катастроф."), 17, 680, 70).rectTransform, 15, -y);
        y += 80;
        var language = Rect("Language", content, 680, 45);
        Position(language, 15, -y);
        ButtonOn(language.gameObject, Ru ? "English" : "Русский", () => { Plugin.Settings.Language.Value = Ru ? "en" : "ru"; rendered = ""; });
        // The extra 65 covers the 45-high language button plus a margin, so scrolling reaches the
        // bottom.
        content.sizeDelta = new Vector2(700, y + 65);
        rendered = Settings.Serialize(rules) + Ru;
    }

    private string On(bool value) => L(value ? "Enabled" : "Disabled", value ? "Включено" : "Отключено");
    private string TargetName(MeteorTargeting value) => !Ru ? value.ToString()
        : value switch { MeteorTargeting.ProtectCastle => "Защита замка", MeteorTargeting.SaferTargeting => "Усиленный отступ", _ => "Оригинальные" };
    private string ExcessName(ExcessSkullMode value) => !Ru ? value.ToString()
        : value switch { ExcessSkullMode.SingleMeteor => "Один метеорит", ExcessSkullMode.CyclicDisasters => "По кругу", ExcessSkullMode.NoExcessMeteors => "Без лишних ударов", _ => "Оригинальные" };
    /// <summary>
    /// Uses the last dot-separated segment of the id. Names with no Russian entry are shown
    /// unchanged.
    /// </summary>
    private string DisasterName(string id)
    {
        var value = id.Split('.').Last();
        return Ru ? value switch { "Robbers" => "Грабители", "Disease" => "Болезнь", "Lightning" => "Молния", "Fire" => "Пожар", "Thunderstorm" => "Гроза", "Revolt" => "Восстание", "Tornado" => "Торнадо", "Plague" => "Чума", "Satanism" => "Сатанизм", "Pirates" => "Пираты", "Tsunami" => "Цунами", "Meteorite" => "Метеорит", _ => value } : value;
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void Row(ref float y, string label, string value, string hint, Action click)
    {
        var row = Rect(label, content, 700, 128); Position(row, 15, -y);
        Position(Text(row, label, 23, 380, 34).rectTransform, 0, 0);
        var valueRectangle = Rect("Value", row, 285, 40); Position(valueRectangle, 395, 0);
        editors.Add(ButtonOn(valueRectangle.gameObject, value, click));
        var helpText = Text(row, hint, 17, 680, 62); helpText.color = new Color(.7f, .75f, .8f); Position(helpText.rectTransform, 0, -43);
        y += 136; RuleRows++;
    }

    private static RectTransform Rect(string name, Transform parent, float width, float height)
    { var result = new GameObject(name).AddComponent<RectTransform>(); result.SetParent(parent, false); result.sizeDelta = new Vector2(width, height); return result; }
    /// <summary>
    /// Anchors and pivots at the top-left. Positive y moves upward, which is why callers pass -y to
    /// go down.
    /// </summary>
    private static void Position(RectTransform r, float x, float y) { r.anchorMin = r.anchorMax = new(0, 1); r.pivot = new(0, 1); r.anchoredPosition = new(x, y); }
    /// <summary>
    /// raycastTarget is off so the text never blocks clicks meant for the buttons beneath it.
    /// </summary>
    private TextMeshProUGUI Text(Transform parent, string text, int size, float width, float height)
    { var result = Rect("Text", parent, width, height).gameObject.AddComponent<TextMeshProUGUI>(); if (font != null) result.font = font; result.text = text; result.fontSize = size; result.color = new(.95f, .9f, .77f); result.enableWordWrapping = true; result.raycastTarget = false; return result; }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private Button ButtonOn(GameObject go, string caption, Action action)
    {
        var result = Object.Instantiate(buttonTemplate, go.transform);
        result.onClick = null;
        var r = result.transform.Cast<RectTransform>();
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
        var layoutElement = result.GetComponent<LayoutElement>();
        // Ignoring layout keeps a parent layout group from overriding the stretched anchors.
        if (layoutElement != null) layoutElement.ignoreLayout = true;
        foreach (var behaviour in result.GetComponentsInChildren<Behaviour>(true))
            if (behaviour.TryCast<Label>() != null || behaviour.GetIl2CppType().Name.Contains("Localizer"))
                behaviour.enabled = false;
        var captionText = result.GetComponentInChildren<TextMeshProUGUI>(true);
        captionText.text = caption; captionText.fontSize = 21; captionText.enableAutoSizing = true; captionText.fontSizeMin = 14;
        var button = result.unityButton;
        button.onClick = new();
        button.onClick.AddListener(new Action(() => { try { action(); } catch (Exception exception) { Plugin.Error(exception); } }));
        return button;
    }
}
