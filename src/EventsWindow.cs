/*
 * Draws a fixed-size, draggable IMGUI panel that shows the director's state, the visible events,
 * intensity and compensation, and a collapsible diagnostics section. Draw runs on each GUI pass:
 * it builds styles on first use, scales the GUI down on small screens and hands DrawContents to
 * GUI.Window. The panel position is stored as 0..1 fractions in PanelX/PanelY and turned into
 * pixels only while positioned is false. The diagnostics buttons act through plugin.Audit,
 * plugin.Director and plugin.ForceNext. Dispose destroys the font and textures that CreateStyles
 * made.
 */
using System;
using UnityEngine;

namespace HostEventsChat;

internal sealed class EventsWindow : IDisposable
{
    readonly Plugin plugin;
    Rect bounds;
    /// <summary>
    /// Stays false until the first Draw turns the saved fractions into bounds; the reset button
    /// clears it so the fractions are applied again.
    /// </summary>
    bool positioned;
    /// <summary>
    /// Set while a drag has shifted the window and cleared once the position is saved, so the
    /// config is written once per drag, on release.
    /// </summary>
    bool moved;
    bool diagnostics;
    Vector2 scroll;
    /// <summary>
    /// Index into EventCatalog.All; the arrow buttons wrap it in both directions.
    /// </summary>
    int testIndex;
    Font font;
    Texture2D pixel;
    GUIStyle window, title, body, muted, badge, button, eventTitle;
    readonly Color orange = new(1f, .49f, .12f), pale = new(1f, .78f, .52f), dim = new(.64f, .52f, .39f);
    /// <summary>
    /// The sizes are in unscaled GUI units.
    /// </summary>
    const float Width = 352f, Height = 430f, Margin = 18f;

    public EventsWindow(Plugin owner) { plugin = owner; }
    string T(string ru, string en) => plugin.T(ru, en);
    string L(string value) => Localization.Text(value, plugin.Language.Value);

    public void Draw()
    {
        // A null pixel marks the first draw, when styles and textures do not exist yet.
        if (pixel == null) CreateStyles();
        // These globals are restored in finally so later GUI code is unaffected, even if drawing
        // throws.
        Matrix4x4 oldMatrix = GUI.matrix; int oldDepth = GUI.depth; Color oldColor = GUI.color;
        // Scale shrinks only, so the logical canvas is at least 850x550. For example, 640x480
        // gives min(.753, .873) = .753 and a logical width of 850, while 1920x1080 keeps scale 1.
        float scale = Mathf.Min(1f, Mathf.Min(Screen.width / 850f, Screen.height / 550f));
        float width = Screen.width / scale, height = Screen.height / scale;
        try
        {
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            GUI.depth = -110; GUI.color = Color.white;
            if (!positioned)
            {
                // The fraction spreads over the free range. At a logical width of 1280 with PanelX
                // 1: 18 + (1280 - 352 - 36) = 910, so the right edge sits 18 from the screen edge.
                bounds = new Rect(Margin + plugin.PanelX.Value * Mathf.Max(0f, width - Width - 2 * Margin), Margin + plugin.PanelY.Value * Mathf.Max(0f, height - Height - 2 * Margin), Width, Height);
                positioned = true;
            }
            // Clamping on every frame pulls the panel back inside the margins after a resolution
            // change; Max keeps the clamp range valid.
            bounds.x = Mathf.Clamp(bounds.x, Margin, Mathf.Max(Margin, width - Width - Margin));
            bounds.y = Mathf.Clamp(bounds.y, Margin, Mathf.Max(Margin, height - Height - Margin));
            Rect before = bounds;
            // GUI.Window returns the rect as changed by dragging; the id must not collide with any
            // other window id.
            bounds = GUI.Window(0x48455654, bounds, DrawContents, "", window);
            // The tolerance ignores float noise, so only a real drag counts as a move.
            if (Mathf.Abs(before.x - bounds.x) > .1f || Mathf.Abs(before.y - bounds.y) > .1f) moved = true;
            // rawType still reports the release after the window has consumed the event.
            if (moved && Event.current.rawType == EventType.MouseUp)
            {
                bounds.x = Mathf.Clamp(bounds.x, Margin, Mathf.Max(Margin, width - Width - Margin));
                bounds.y = Mathf.Clamp(bounds.y, Margin, Mathf.Max(Margin, height - Height - Margin));
                // This is the inverse of the mapping used for the first placement; Max(1f) guards
                // the division.
                plugin.PanelX.Value = Mathf.Clamp01((bounds.x - Margin) / Mathf.Max(1f, width - Width - 2 * Margin));
                plugin.PanelY.Value = Mathf.Clamp01((bounds.y - Margin) / Mathf.Max(1f, height - Height - 2 * Margin));
                moved = false;
            }
        }
        finally { GUI.matrix = oldMatrix; GUI.depth = oldDepth; GUI.color = oldColor; }
    }

    void DrawContents(int id)
    {
        // Drop shadow offset by 4,5, painted before the body so the body covers most of it.
        Fill(new Rect(4f, 5f, Width, Height), new Color(0f, 0f, 0f, .40f));
        Fill(new Rect(0f, 0f, Width, Height), new Color(.035f, .022f, .012f, .98f));
        Fill(new Rect(0f, 0f, Width, 2f), orange);
        Fill(new Rect(0f, 0f, 2f, Height), orange);
        Fill(new Rect(351f, 0f, 1f, Height), new Color(.45f, .23f, .08f));
        Fill(new Rect(0f, 429f, Width, 1f), new Color(.45f, .23f, .08f));
        Fill(new Rect(2f, 2f, 349f, 57f), new Color(.15f, .065f, .018f));
        GUI.Label(new Rect(15f, 9f, 230f, 25f), T("СОБЫТИЯ", "EVENTS"), title);
        GUI.Label(new Rect(16f, 35f, 240f, 16f), "LETHAL SHIFT / 0.5.0", muted);
        // The capitalised code shows the current language; a click flips the config value, which T
        // and L read on the next pass.
        if (GUI.Button(new Rect(273f, 17f, 63f, 26f), plugin.Language.Value == ModLanguage.Russian ? "RU / en" : "ru / EN", button))
            plugin.Language.Value = plugin.Language.Value == ModLanguage.Russian ? ModLanguage.English : ModLanguage.Russian;
        Fill(new Rect(14f, 59f, 324f, 1f), new Color(.40f, .19f, .055f));
        // The scroll area spans y 70..399 and leaves room for the fixed footer drawn after it.
        GUILayout.BeginArea(new Rect(15f, 70f, 322f, 329f));
        scroll = GUILayout.BeginScrollView(scroll, GUIStyle.none, GUI.skin.verticalScrollbar);
        EventDirector director = plugin.Director;
        GUILayout.Label(L(director.State).ToUpperInvariant(), badge);
        GUILayout.Space(6f);
        if (GUILayout.Button(T("ПРОВЕРИТЬ ВСЕ ИВЕНТЫ", "CHECK ALL EVENTS"), button)) plugin.Audit.CheckAll();
        if (plugin.Audit.Summary.Length > 0) GUILayout.Label(plugin.Audit.Summary, muted);

        if (director.Active.Count > 0)
        {
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Days is shown one-based.
            GUILayout.Label(T($"ДЕНЬ {director.Days + 1}", $"DAY {director.Days + 1}"), muted);
            GUILayout.FlexibleSpace();
            GUILayout.Label(T($"НАКАЛ {director.Intensity:P0}", $"INTENSITY {director.Intensity:P0}"), muted);
            GUILayout.EndHorizontal();
            Rect strip = GUILayoutUtility.GetRect(1f, 4f, GUILayout.ExpandWidth(true));
            Fill(strip, new Color(.20f, .12f, .05f));
            // The orange fill is proportional to Intensity: 0.35 fills 35% of the strip and shows
            // as 35% through P0.
            Fill(new Rect(strip.x, strip.y, strip.width * (float)director.Intensity, strip.height), orange);
        }

        GUILayout.Space(12f);
        if (director.Active.Count == 0)
        {
            GUILayout.Label(T("ОЖИДАНИЕ СИГНАЛА", "AWAITING SIGNAL"), eventTitle);
            GUILayout.Space(7f);
            GUILayout.Label(T("Список обновится при высадке на луну. На Компании события не запускаются.", "The list updates when you land on a moon. No events at the Company."), body);
        }
        if (director.SummaryHidden) GUILayout.Label(T("СВОДКА НЕДОСТУПНА", "BRIEFING UNAVAILABLE"), eventTitle);
        foreach (ActiveEvent active in director.VisibleEvents)
        {
            bool bad = active.Definition.Harmful;
            // The addon label wins over the hazard/benefit label.
            GUILayout.Label(active.Definition.IsAddon ? T("[~] ДОПОЛНЕНИЕ", "[~] ADDON") : T(bad ? "[!] ОПАСНОСТЬ" : "[+] ПРЕИМУЩЕСТВО", bad ? "[!] HAZARD" : "[+] BENEFIT"), muted);
            GUILayout.Label(Localization.Name(active.Definition, plugin.Language.Value), eventTitle);
            GUILayout.Space(3f);
            GUILayout.Label(Localization.Description(active.Definition, plugin.Language.Value), body);
            GUILayout.Space(4f);
            GUILayout.Label("> " + L(active.Status), muted);
            Separator();
        }
        // Compensation shows only when Risk is positive and the briefing is not hidden.
        if (director.Risk > 0 && !director.SummaryHidden)
        {
            GUILayout.Label(T($"КОМПЕНСАЦИЯ / ЛОМ +{director.Compensation:P0}", $"COMPENSATION / SCRAP +{director.Compensation:P0}"), badge);
            GUILayout.Space(8f);
        }

        GUILayout.Space(12f);
        if (GUILayout.Button(T(diagnostics ? "[-] ДИАГНОСТИКА" : "[+] ДИАГНОСТИКА", diagnostics ? "[-] DIAGNOSTICS" : "[+] DIAGNOSTICS"), button)) diagnostics = !diagnostics;
        if (diagnostics)
        {
            GUILayout.Space(8f);
            if (GUILayout.Button(T(plugin.Audit.Sequence ? "ОСТАНОВИТЬ ПРОГОН" : "ПРОГОН ПО ВЫСАДКАМ", plugin.Audit.Sequence ? "STOP TEST RUN" : "TEST OVER LANDINGS"), button))
            {
                // One button both starts and stops the run, and its label follows Sequence.
                if (plugin.Audit.Sequence) plugin.Audit.StopSequence(); else plugin.Audit.StartSequence();
            }
            GUILayout.Label(T("1 ивент / высадка. Отчёт: HostEvents-audit.txt\nВидимость у гостей проверяется отдельно.", "1 event / landing. Report: HostEvents-audit.txt\nGuest visibility needs a separate test."), muted);
            GUILayout.Label(L(director.Verification), muted);
            if (director.Active.Count > 0)
                GUILayout.Label(T($"Генерация: лом {(director.ScrapGenerationSeen ? "OK" : "—")} / ловушки {(director.HazardGenerationSeen ? "OK" : "—")}\nСпавнов замечено: {director.ObservedEnemySpawns}", $"Generation: scrap {(director.ScrapGenerationSeen ? "OK" : "—")} / traps {(director.HazardGenerationSeen ? "OK" : "—")}\nObserved spawns: {director.ObservedEnemySpawns}"), muted);
            if (GUILayout.Button(T("ПРОВЕРИТЬ ПАРАМЕТРЫ", "CHECK PARAMETERS"), button)) director.Verify("manual");
            GUILayout.Space(10f);
            GUILayout.Label(T("ТЕСТ / СЛЕДУЮЩАЯ ВЫСАДКА", "TEST / NEXT LANDING"), muted);
            GUILayout.BeginHorizontal();
            // Adding Length - 1 instead of subtracting keeps the modulo non-negative: with 12
            // entries, index 0 goes to (0 + 11) % 12 = 11.
            if (GUILayout.Button("<", button, GUILayout.Width(29f))) testIndex = (testIndex + EventCatalog.All.Length - 1) % EventCatalog.All.Length;
            GUILayout.Label(Localization.Name(EventCatalog.All[testIndex], plugin.Language.Value), body, GUILayout.MinHeight(29f));
            if (GUILayout.Button(">", button, GUILayout.Width(29f))) testIndex = (testIndex + 1) % EventCatalog.All.Length;
            GUILayout.EndHorizontal();
            if (GUILayout.Button(T("НАЗНАЧИТЬ СОБЫТИЕ", "QUEUE EVENT"), button))
            {
                // A non-empty ForceNext means a test event is queued; the empty string set by the
                // cancel button means none.
                plugin.ForceNext.Value = EventCatalog.All[testIndex].Id;
                plugin.LogInfo("TEST_QUEUED " + plugin.ForceNext.Value);
            }
            if (plugin.ForceNext.Value.Length > 0)
            {
                GUILayout.Label(T("Назначено: ", "Queued: ") + plugin.ForceNext.Value, muted);
                if (GUILayout.Button(T("ОТМЕНИТЬ ТЕСТ", "CANCEL TEST"), button)) plugin.ForceNext.Value = "";
            }
            GUILayout.Space(8f);
            // The fractions (1, 0) put the panel in the top-right corner; clearing positioned
            // makes the next Draw recompute bounds from them.
            if (GUILayout.Button(T("ВЕРНУТЬ В ПРАВЫЙ УГОЛ", "RESET WINDOW POSITION"), button)) { plugin.PanelX.Value = 1f; plugin.PanelY.Value = 0f; positioned = false; }
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        // The footer is drawn outside the scroll area, so it stays put while the content scrolls.
        Fill(new Rect(14f, 405f, 324f, 1f), new Color(.28f, .14f, .05f));
        GUI.Label(new Rect(16f, 409f, 324f, Margin), T(":: ПЕРЕТАЩИ ЗА ЗАГОЛОВОК", ":: DRAG THE HEADER TO MOVE"), muted);
        // Only the header band left of the language button drags the window, so that button still
        // takes clicks. DragWindow runs last so earlier controls get events first.
        GUI.DragWindow(new Rect(0f, 0f, 265f, 58f));
    }

    void Separator()
    {
        GUILayout.Space(8f);
        // A one-pixel rect stretched across the layout width acts as the divider line.
        Rect line = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
        Fill(line, new Color(.28f, .14f, .05f));
        GUILayout.Space(10f);
    }
    /// <summary>
    /// Tints the shared white pixel through GUI.color and restores the previous colour afterwards.
    /// </summary>
    void Fill(Rect area, Color color) { Color oldColor = GUI.color; GUI.color = color; GUI.DrawTexture(area, pixel); GUI.color = oldColor; }

    GUIStyle Text(int size, Color color, bool bold = false)
    {
        // Zero padding and margins keep the hand-placed coordinates exact, wrapping lets long
        // descriptions flow, and turning off richText prints tag-like text literally.
        return new GUIStyle
        {
            font = font,
            fontSize = size,
            fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
            wordWrap = true,
            richText = false,
            padding = new RectOffset(),
            margin = new RectOffset(),
            alignment = TextAnchor.UpperLeft,
            normal = { textColor = color }
        };
    }

    void CreateStyles()
    {
        pixel = new Texture2D(1, 1);
        pixel.SetPixel(0, 0, Color.white);
        pixel.Apply();
        pixel.hideFlags = HideFlags.HideAndDontSave;

        // The font falls back through this list to whichever face the OS has.
        font = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Courier New", "Arial" }, 14);
        window = new GUIStyle { padding = new RectOffset(), margin = new RectOffset() };
        title = Text(23, orange, true);
        body = Text(13, pale);
        muted = Text(11, dim);
        badge = Text(11, orange);
        eventTitle = Text(16, orange, true);
        // The button copies the orange text style, then adds centring, padding and state
        // backgrounds.
        button = new GUIStyle(Text(12, orange)) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(9, 9, 7, 7), margin = new RectOffset(0, 0, 3, 3) };
        button.normal.background = MakeTexture(new Color(.19f, .085f, .025f));
        button.hover.background = MakeTexture(new Color(.37f, .16f, .035f));
        button.hover.textColor = new Color(1f, .86f, .66f);
        button.active.background = MakeTexture(orange);
        button.active.textColor = Color.black;
    }

    /// <summary>
    /// HideAndDontSave keeps the texture out of the scene and out of unloads, so it lives until it
    /// is destroyed by hand.
    /// </summary>
    Texture2D MakeTexture(Color color)
    {
        Texture2D texture = new(1, 1);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    /// <summary>
    /// Releases the font and textures made in CreateStyles; the null checks cover a window that was
    /// never drawn.
    /// </summary>
    public void Dispose()
    {
        if (pixel != null) UnityEngine.Object.Destroy(pixel);
        if (font != null) UnityEngine.Object.Destroy(font);
        if (button != null) { UnityEngine.Object.Destroy(button.normal.background); UnityEngine.Object.Destroy(button.hover.background); UnityEngine.Object.Destroy(button.active.background); }
    }
}
