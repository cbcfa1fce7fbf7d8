/*
 * Builds and draws a full-screen, host-only settings menu with Unity's immediate-mode GUI. OnGUI
 * runs on every GUI event. When the menu is closed or the player is not host, it only draws the
 * economy overlay. Otherwise it lazily builds a copied skin and a pointer texture, scales a fixed
 * 1440x850 logical layout to the screen, and hands the window to Draw. Draw lays out a header, a
 * scope row, a tab column and the current tab's content, then a footer that counts pending drafts
 * for the current scope. DrawPicker provides a shared, searchable, paged list for monsters and
 * valuables.
 */
using BepInEx;
using Torvora.Toolkit;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Torvora.Toolkit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Passes a texture and text colour to StateStyle for all eight GUIStyle states. Focused
        /// reuses the hover texture, and the four "on" states (used by selected toggles and
        /// buttons) all share the on texture and onText colour.
        /// </summary>
        void StyleStates(GUIStyle s, Texture2D normal, Texture2D hover, Texture2D active, Texture2D on, Color text, Color onText)
        {
            StateStyle(s.normal, normal, text);
            StateStyle(s.hover, hover, text);
            StateStyle(s.active, active, text);
            StateStyle(s.focused, hover, text);
            StateStyle(s.onNormal, on, onText);
            StateStyle(s.onHover, on, onText);
            StateStyle(s.onActive, on, onText);
            StateStyle(s.onFocused, on, onText);
        }

        /// <summary>
        /// Returns a new copy of basis, so the basis style itself is left unchanged. Text is
        /// word-wrapped and anchored middle-left, and bold only switches the font style.
        /// </summary>
        GUIStyle TextStyle(GUIStyle basis, int size, Color color, bool bold = false) =>
            new GUIStyle(basis) { fontSize = size, wordWrap = true, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, alignment = TextAnchor.MiddleLeft, normal = { textColor = color } };

        /// <summary>
        /// Built once and then cached. The early return keeps later calls cheap until
        /// ReleaseMenuSkin destroys the skin.
        /// </summary>
        void EnsureMenuSkin()
        {
            if (menuSkin != null) return;
            // Instantiating copies the active skin, so the restyling below never touches the
            // game's own skin. HideAndDontSave keeps the copy out of the scene and out of
            // automatic unloading, which is why it must be destroyed by hand.
            menuSkin = Instantiate(GUI.skin);
            menuSkin.hideFlags = HideFlags.HideAndDontSave;
            Texture2D main = Solid(new Color32(17, 21, 26, 255)), card = Solid(new Color32(28, 35, 43, 255)), button = Solid(new Color32(43, 54, 65, 255)), hover = Solid(new Color32(60, 73, 85, 255));
            Texture2D selected = Solid(new Color32(111, 70, 25, 255)), input = Solid(new Color32(11, 15, 20, 255));
            // buttonStyle refers to the copied skin's own button style, so these edits restyle it in
            // place. navNormal, tinyButton and selectedButton copy it further down, so it must be
            // fully set up before them.
            GUIStyle buttonStyle = menuSkin.button; buttonStyle.fontSize = 16; buttonStyle.fontStyle = FontStyle.Normal; buttonStyle.fixedHeight = 0f; buttonStyle.padding = new RectOffset(12, 12, 8, 8); buttonStyle.margin = new RectOffset(3, 3, 3, 3); buttonStyle.border = new RectOffset(0, 0, 0, 0);
            // Buttons keep one-line labels; the nav styles copied later turn wrapping back on.
            buttonStyle.wordWrap = false;
            // Pressing and the on state share the selected texture, and on-state text uses Accent.
            StyleStates(buttonStyle, button, hover, selected, selected, Ink, Accent);
            // Label is replaced with a restyled copy rather than edited in place. Every TextStyle
            // call below copies this new label and so starts from 16px Ink.
            menuSkin.label = TextStyle(menuSkin.label, 16, Ink); menuSkin.label.padding = new RectOffset(3, 3, 4, 4);
            menuSkin.box = new GUIStyle(menuSkin.box) { fontSize = 16, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 8, 8), border = new RectOffset(0, 0, 0, 0) };
            StyleStates(menuSkin.box, card, card, card, card, Ink, Ink);
            menuSkin.textField.fontSize = 17; menuSkin.textField.padding = new RectOffset(10, 10, 7, 7); menuSkin.textField.border = new RectOffset(0, 0, 0, 0); menuSkin.textField.fixedHeight = 0f;
            // Text fields use the input texture at rest and the button texture while hovered,
            // active or on.
            StyleStates(menuSkin.textField, input, button, button, button, Ink, Ink);
            menuSkin.settings.cursorColor = Accent; menuSkin.settings.selectionColor = new Color32(100, 75, 35, 255);
            menuSkin.toggle.fontSize = 17; menuSkin.toggle.normal.textColor = Ink; menuSkin.toggle.onNormal.textColor = Accent; menuSkin.toggle.hover.textColor = Ink; menuSkin.toggle.onHover.textColor = Accent; menuSkin.toggle.active.textColor = Ink; menuSkin.toggle.onActive.textColor = Accent;
            // The window style is a separate copy with zero border. It is used only by GUI.Window
            // in OnGUI.
            windowStyle = new GUIStyle(menuSkin.window) { padding = new RectOffset(22, 22, 18, 18), border = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
            StyleStates(windowStyle, main, main, main, main, Ink, Ink);
            titleStyle = TextStyle(menuSkin.label, 29, Accent, true); heading = TextStyle(menuSkin.label, 24, Ink, true); subtitle = TextStyle(menuSkin.label, 15, Muted);
            fieldLabel = TextStyle(menuSkin.label, 17, Ink, true); statusStyle = TextStyle(menuSkin.label, 15, Accent);
            cardStyle = new GUIStyle(menuSkin.box) { padding = new RectOffset(12, 12, 9, 9), margin = new RectOffset(0, 4, 3, 3) };
            sectionStyle = TextStyle(menuSkin.box, 17, Accent, true);
            // Copies buttonStyle after its states were set, so nav entries look like buttons but
            // wrap and align left.
            navNormal = new GUIStyle(buttonStyle) { alignment = TextAnchor.MiddleLeft, fontSize = 17, wordWrap = true };
            navActive = new GUIStyle(navNormal) { fontStyle = FontStyle.Bold };
            // Every state of the active nav entry, hover included, uses the selected texture, so
            // the current tab always looks pressed.
            StyleStates(navActive, selected, selected, selected, selected, Accent, Accent);
            tinyButton = new GUIStyle(buttonStyle) { fontSize = 14, padding = new RectOffset(7, 7, 6, 6) };
            selectedButton = new GUIStyle(buttonStyle) { fontStyle = FontStyle.Bold }; StyleStates(selectedButton, selected, selected, selected, selected, Accent, Accent);
        }

        /// <summary>
        /// Even-odd ray-casting test of whether a point lies inside the PointerShape polygon. Each
        /// pass pairs vertex i with the previous vertex j, starting with the last-to-first edge. An
        /// edge toggles the result when it straddles the horizontal line through y and crosses it
        /// to the right of x. The straddle check guarantees b.y != a.y before the division. Example
        /// with the square (0,0),(10,0),(10,10),(0,10) and the point (5,5): only the right edge
        /// crosses right of x=5, giving one toggle, so the point is inside.
        /// </summary>
        static bool PointerInside(float x, float y)
        {
            bool inside = false;
            for (int i = 0, j = PointerShape.Length - 1; i < PointerShape.Length; j = i++)
            {
                Vector2 a = PointerShape[i], b = PointerShape[j];
                if ((a.y > y) != (b.y > y) && x < (b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Rasterises PointerShape into a 28x32 RGBA texture without mipmaps. 896 is 28 times 32,
        /// one entry per pixel.
        /// </summary>
        void EnsureMenuPointer()
        {
            if (menuPointer != null) return;
            Texture2D texture = new Texture2D(28, 32, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[896];
            // A small outline preserves contrast against light or dark game textures.
            for (int y = 0; y < 32; y++) for (int x = 0; x < 28; x++)
            {
                // Samples pixel centres, so pixel (0,0) is tested at (0.5,0.5).
                float u = x + 0.5f, v = y + 0.5f;
                bool fill = PointerInside(u, v), dark = fill;
                // A pixel outside the shape still becomes outline if any neighbour one pixel away,
                // diagonals included, is inside. The loops stop at the first hit.
                for (int oy = -1; oy <= 1 && !dark; oy++) for (int ox = -1; ox <= 1 && !dark; ox++) dark = PointerInside(u + ox, v + oy);
                // Texture rows start at the bottom, while the shape's y grows downward as in GUI
                // coordinates, so rows are flipped. Example: y=0 writes row 31, the top of the
                // texture. Pixels that are neither fill nor outline stay fully transparent.
                pixels[(31 - y) * 28 + x] = fill ? new Color32(255, 176, 73, 255) : dark ? new Color32(12, 15, 19, 255) : new Color32(0, 0, 0, 0);
            }
            // Apply uploads the pixels. Without it the texture would draw with stale contents.
            texture.SetPixels32(pixels); texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp; texture.Apply(); texture.hideFlags = HideFlags.HideAndDontSave;
            // Tracking it in menuTextures lets ReleaseMenuSkin destroy it along with the skin.
            menuPointer = texture; menuTextures.Add(texture);
        }

        /// <summary>
        /// Draws only on Repaint events, and only while the menu is open and the application has
        /// focus. Draw calls this last, so the pointer lands above the window content.
        /// </summary>
        void DrawMenuPointer()
        {
            if (!open || !Application.isFocused || Event.current.type != EventType.Repaint) return;
            EnsureMenuPointer();
            Vector2 p = Event.current.mousePosition;
            // Forces a white tint so the texture draws in its own colours, then restores the
            // caller's colour.
            Color old = GUI.color; GUI.color = Color.white;
            GUI.DrawTexture(new Rect(p.x - 2, p.y - 1, 28, 32), menuPointer);
            GUI.color = old;
        }

        /// <summary>
        /// Destroys the cached skin and every tracked texture. Clearing the list and the pointer
        /// lets EnsureMenuPointer build a fresh texture next time.
        /// </summary>
        void ReleaseMenuSkin()
        {
            if (menuSkin != null) Destroy(menuSkin);
            foreach (Texture2D t in menuTextures) if (t != null) Destroy(t);
            menuTextures.Clear(); menuPointer = null;
        }

        void OnGUI()
        {
            // The closed or non-host path returns before any GUI state is saved or changed.
            if (!open || !Host()) { DrawEconomyOverlay(); return; }
            // Saves the global GUI state so the finally block can restore it even if drawing
            // throws. Other OnGUI code then keeps its own skin, matrix, colours and depth.
            GUISkin oldSkin = GUI.skin; Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color, oldBack = GUI.backgroundColor, oldContent = GUI.contentColor;
            int oldDepth = GUI.depth;
            try
            {
                EnsureMenuSkin();
                // A lower GUI.depth draws in front, so the menu sits above other GUI windows.
                GUI.depth = -10000;
                GUI.skin = menuSkin; GUI.backgroundColor = GUI.color = GUI.contentColor = Color.white;
                // Fits a 1440x850 logical canvas to the screen, never scaling below 0.45. Example
                // at 1920x1080: min(1.333, 1.271) gives 1.271, a logical size of about 1511x850.
                // Example at 640x360: min(0.444, 0.424) rises to 0.45, giving about 1422x800.
                float scale = Mathf.Max(.45f, Mathf.Min(Screen.width / 1440f, Screen.height / 850f));
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
                float logicalWidth = Screen.width / scale, logicalHeight = Screen.height / scale;
                // The window covers the whole logical screen, so layout widths below are in
                // logical pixels.
                window = new Rect(0f, 0f, logicalWidth, logicalHeight);
                // An opaque backdrop tinted from the white texture is drawn behind the window,
                // hiding the game view.
                GUI.color = new Color32(17, 21, 26, 255);
                GUI.DrawTexture(window, Texture2D.whiteTexture);
                GUI.color = Color.white;
                // The fixed id keeps the window's identity stable across frames. Draw receives
                // that id as its argument.
                GUI.Window(978341, window, Draw, "", windowStyle);
            }
            catch (Exception ex) { Error("Menu", ex); }
            finally { GUI.skin = oldSkin; GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.backgroundColor = oldBack; GUI.contentColor = oldContent; GUI.depth = oldDepth; }
        }

        /// <summary>
        /// Adds 9px of space, then a full-width section header.
        /// </summary>
        void Section(string name) { GUILayout.Space(9f); GUILayout.Label(name, sectionStyle, GUILayout.ExpandWidth(true)); }
        void Hint(string text) => GUILayout.Label(text, subtitle);
        /// <summary>
        /// Returns true on every click, even when the option is already chosen. Callers that reset
        /// state on a change must check for that themselves, as the scope row does.
        /// </summary>
        bool Choice(string text, bool chosen, params GUILayoutOption[] opts) => GUILayout.Button(text, chosen ? selectedButton : menuSkin.button, opts);

        /// <summary>
        /// Draws the window content. While an automated test runs, it shows only progress, a cancel
        /// button and the summary, then returns early.
        /// </summary>
        void Draw(int id)
        {
            if (qaBusy)
            {
                GUILayout.BeginVertical();
                GUILayout.Label("AUTOMATED TEST IN PROGRESS", titleStyle);
                Hint(PluginVersion.PublicName + " / v" + PluginVersion.Version);
                Hint(qaProgress);
                Hint("Do not leave the map or change the game settings during a live test. Cancel to restore your rules.");
                // Only raises the qaCancel flag; the test itself reacts to it elsewhere.
                if (GUILayout.Button("Cancel live test", GUILayout.Height(48f))) qaCancel = true;
                scroll = GUILayout.BeginScrollView(scroll);
                DrawQaSummary();
                GUILayout.EndScrollView();
                GUILayout.EndVertical();
                DrawMenuPointer();
                return;
            }
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label("TORVORA'S TOOLKIT", titleStyle);
            Hint(PluginVersion.PublicName + "  /  v" + PluginVersion.Version);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(GUILayout.Width(340f));
            GUILayout.Label("HOST  |  LEVEL " + levelNumber.ToString() + "  |  " + (modEnabled.Value ? "ENABLED" : "DISABLED"), statusStyle);
            GUILayout.BeginHorizontal();
            if (Choice("Simple", !Advanced, GUILayout.Height(35f))) advancedMode.Value = false;
            if (Choice("Advanced", Advanced, GUILayout.Height(35f))) advancedMode.Value = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            if (GUILayout.Button("Close  ×", GUILayout.Width(110f), GUILayout.Height(42f))) Close();
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal(cardStyle);
            GUILayout.Label("Apply settings to", fieldLabel, GUILayout.Width(156f));
            string[] scopes = new[] { "All runs", "This run", "This level", "Level number" };
            // Switching scope clears typed input and scrolls the content to the top. The scope !=
            // i guard keeps a click on the current scope from wiping them.
            for (int i = 0; i < scopes.Length; i++) if (Choice(scopes[i], scope == i, GUILayout.Height(37f)) && scope != i) { scope = i; inputText.Clear(); scroll = Vector2.zero; }
            GUILayout.EndHorizontal();
            if (scope == 3)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Saved rules for level " + selectedLevel.ToString(), fieldLabel);
                // The level selector is clamped to the range 1 to 10000 by Previous and Next.
                if (GUILayout.Button("Previous", GUILayout.Width(95f))) selectedLevel = Math.Max(1, selectedLevel - 1);
                if (GUILayout.Button("Next", GUILayout.Width(95f))) selectedLevel = Math.Min(10000, selectedLevel + 1);
                if (GUILayout.Button("Current level", GUILayout.Width(125f))) selectedLevel = levelNumber;
                GUILayout.EndHorizontal();
            }
            Hint(scope == 0 ? "Permanent settings shared by every run. Individual rules can override these settings." :
                scope == 1 ? "Temporary settings for this run only." : scope == 2 ? "Temporary settings for this map only." :
                "Permanent rules for this specific numbered level.");
            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
            GUILayout.BeginVertical(cardStyle, GUILayout.Width(218f), GUILayout.ExpandHeight(true));
            GUILayout.Label("SETTINGS", sectionStyle);
            navScroll = GUILayout.BeginScrollView(navScroll);
            // Tab 7 is hidden whenever developer tools are off. Tab 8 needs mutantAdapter, and tab
            // 6 needs Advanced mode, but each still shows while it is the current tab. A real tab
            // change resets both scroll positions and uiSnapshotAt.
            for (int i = 0; i < MenuTitles.Length; i++) { if (i == 7 && !developer.Value) continue; if (i == 8 && !mutantAdapter && tab != 8) continue; if (i == 6 && !Advanced && tab != 6) continue; if (GUILayout.Button(MenuTitles[i], tab == i ? navActive : navNormal, GUILayout.Height(41f)) && tab != i) { tab = i; scroll = Vector2.zero; pickerScroll = Vector2.zero; uiSnapshotAt = 0f; } }
            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();
            Hint(Advanced ? "All available controls" : "Everyday controls only");
            GUILayout.EndVertical();
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            GUILayout.Label(MenuTitles[tab], heading);
            Hint(MenuDescriptions[tab]);
            // Tabs 1 and 2 get a picker column. The extra Begin calls here must be matched by the
            // Ends after the scroll view.
            bool picker = tab == 1 || tab == 2;
            if (picker)
            {
                GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
                GUILayout.BeginVertical(cardStyle, GUILayout.Width(250f), GUILayout.ExpandHeight(true));
                DrawPicker(tab == 1, false);
                GUILayout.EndVertical();
                GUILayout.BeginVertical(GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            }
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
            switch (tab)
            {
                case 0: GeneralMenu(); break;
                case 1: MonsterMenu(); break;
                // An empty or "*" selection edits the rules for all valuables.
                case 2: Section(selectedLoot == "*" || selectedLoot == "" ? "All valuables" : selectedLoot); LootFields(string.IsNullOrEmpty(selectedLoot) ? "*" : selectedLoot); break;
                case 3: EscapeMenu(); break;
                case 4: Dashboard(); break;
                case 5: Profiles(); break;
                case 6: Diagnostics(); break;
                // Re-checks the flag because tab can still be 7 after developer tools are switched
                // off.
                case 7: if (developer.Value) Developer(); else Hint("Enable developer tools in Overview."); break;
                case 8: MutantMenu(); break;
            }
            GUILayout.EndScrollView();
            if (picker) { GUILayout.EndVertical(); GUILayout.EndHorizontal(); }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(5f);
            GUILayout.BeginHorizontal();
            // Draft keys are prefixed with the scope index and a colon. Example: scope 1 counts
            // keys starting "1:", and the colon stops it from matching "10:".
            int pending = drafts.Keys.Count(x => x.StartsWith(scope.ToString() + ":", StringComparison.Ordinal));
            GUILayout.Label((pending == 0 ? "No unapplied changes" : pending.ToString() + " pending change(s)") + (string.IsNullOrEmpty(message) ? "" : "   |   " + message), statusStyle);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Clears drafts for every scope, not just the one on screen.
            if (GUILayout.Button("Discard changes", GUILayout.Height(44f), GUILayout.Width(165f))) { drafts.Clear(); inputText.Clear(); message = "Unapplied changes discarded."; }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Apply next level", GUILayout.Height(44f), GUILayout.Width(190f))) Apply(true);
            // The button label says "Apply & save" for All runs and Level number, the two scopes
            // the hint describes as permanent.
            if (GUILayout.Button(scope == 0 || scope == 3 ? "Apply & save" : "Apply now", selectedButton, GUILayout.Height(44f), GUILayout.Width(190f))) Apply(false);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            DrawMenuPointer();
        }

        void GeneralMenu()
        {
            Section("Host authority");
            Hint(NetworkSummary());
            // Host authority notice; the network summary above it is rebuilt on every GUI pass.
            Hint("Only the host can open this menu or apply rules. Client-local settings never control the lobby.");
            Section("Mod controls");
            GUILayout.BeginHorizontal(cardStyle); GUILayout.Label("Toolkit", fieldLabel); GUILayout.FlexibleSpace();
            if (Choice("Enabled", modEnabled.Value, GUILayout.Width(120f))) modEnabled.Value = true;
            if (Choice("Disabled", !modEnabled.Value, GUILayout.Width(120f))) modEnabled.Value = false;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(cardStyle); GUILayout.Label("Developer tools", fieldLabel); GUILayout.FlexibleSpace();
            if (Choice("Show", developer.Value, GUILayout.Width(120f))) developer.Value = true;
            if (Choice("Hide", !developer.Value, GUILayout.Width(120f))) developer.Value = false;
            GUILayout.EndHorizontal();
            Hint("These two switches and the hotkey are saved immediately.");
            Section("Overall monster limits");
            Field("enemy", "*", "max active", 500);
            Field("enemy", "*", "max spawns", 10000);
            // Extra monster limits appear only in Advanced mode; switching to Simple hides the
            // controls without touching their values.
            if (Advanced) { Field("enemy", "*", "max assigned", 500); Field("enemy", "*", "count percent", 500); Field("enemy", "*", "count growth percent", 100); Field("enemy", "*", "allow", 1); }
            Field("enemy", "*", "replace excluded", 1);
            Section("Overall valuable limits");
            Field("loot", "*", "max count", 10000);
            Field("loot", "*", "replace excluded", 1);
            // Total-value bounds are Advanced-only; the hint warns that minimum targets are not
            // guaranteed.
            if (Advanced) { Field("loot", "*", "min total value", 100000000); Field("loot", "*", "max total value", 100000000); Hint("Hard caps may prevent the quota. Minimum targets use available native slots and are not guarantees."); }
            Section("Open menu with");
            GUILayout.BeginHorizontal();
            // Eight fixed hotkey choices; picking one writes hotkey.Value directly rather than
            // going through drafts.
            foreach (KeyCode key in new[] { KeyCode.F6, KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.KeypadPlus, KeyCode.Equals })
                if (Choice(key == KeyCode.KeypadPlus ? "Numpad +" : key == KeyCode.Equals ? "= / +" : key.ToString(), hotkey.Value == key, GUILayout.Height(36f))) hotkey.Value = key;
            GUILayout.EndHorizontal();
            Hint("F8 also controls ShaderEdit if that mod is installed.");
            Section("About Torvora's Toolkit");
            Hint(CopyrightNotice);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("project.example", GUILayout.Height(36f))) Application.OpenURL(ProjectWebsite);
            if (GUILayout.Button("author.example", GUILayout.Height(36f))) Application.OpenURL(AuthorWebsite);
            GUILayout.EndHorizontal();
        }

        void DrawPicker(bool enemies, bool compact)
        {
            // Copies the per-kind search, page and selection into locals. They are edited during
            // layout and written back at the end.
            SortedSet<string> all = enemies ? enemyNames : lootNames; string selected = enemies ? selectedEnemy : selectedLoot, q = enemies ? enemySearch : lootSearch; int page = enemies ? enemyPage : lootPage;
            GUILayout.Label(enemies ? "MONSTERS" : "VALUABLES", sectionStyle);
            Hint(all.Count.ToString() + " registered  |  Search by name");
            string newSearch = GUILayout.TextField(q, GUILayout.Height(36f));
            // A new search term restarts at the first page and resets the list scroll.
            if (newSearch != q) { q = newSearch; page = 0; pickerScroll = Vector2.zero; }
            if (GUILayout.Button(enemies ? "Global rules (all monsters)" : "All valuables", selected == "*" || selected == "" ? navActive : navNormal, GUILayout.Height(46f))) selected = "*";
            // An empty search matches every name, because IndexOf returns 0 for an empty string.
            // Blank or whitespace names are never listed.
            string[] filtered = all.Where(x => !string.IsNullOrWhiteSpace(x) && x.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            // Twelve names per page. Example: 25 matches gives last = 24 / 12 = 2, shown as "1 /
            // 3". With no matches, integer division truncates -1 / 12 to 0. A page left beyond the
            // end after the filter shrinks is pulled back to the last page.
            int last = Math.Max(0, (filtered.Length - 1) / 12); page = Math.Min(page, last);
            pickerScroll = GUILayout.BeginScrollView(pickerScroll, compact ? GUILayout.Height(180f) : GUILayout.ExpandHeight(true));
            foreach (string name in filtered.Skip(page * 12).Take(12)) if (GUILayout.Button(name, selected == name ? navActive : navNormal, GUILayout.MinHeight(36f))) selected = name;
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", GUILayout.Width(38f))) page = Math.Max(0, page - 1);
            GUILayout.Label((page + 1).ToString() + " / " + (last + 1).ToString());
            if (GUILayout.Button(">", GUILayout.Width(38f))) page = Math.Min(last, page + 1);
            GUILayout.EndHorizontal();
            // An empty selection is stored as "*", meaning the global entry.
            string key = string.IsNullOrEmpty(selected) ? "*" : selected;
            // Changing the selected entry scrolls the rule content back to the top.
            if (enemies) { if (selectedEnemy != key) scroll = Vector2.zero; enemySearch = q; enemyPage = page; selectedEnemy = key; }
            else { if (selectedLoot != key) scroll = Vector2.zero; lootSearch = q; lootPage = page; selectedLoot = key; }
        }

        /// <summary>
        /// Compact variant with a 180px list, followed by a line naming the current selection.
        /// </summary>
        void Selector(bool enemies) { DrawPicker(enemies, true); Hint("Selected: " + (enemies ? selectedEnemy : selectedLoot)); }
    }
}
