// Stand-in for the framework's ImGui bindings (Dalamud.Bindings.ImGui, Dalamud.Interface.Utility.Raii):
// only the members the plug-in calls. There is no renderer: a frame is drawn as text. Text calls
// and draw-list text give their text, widgets show their visible label and value, SameLine keeps
// the next item on the line and the cells of a table row share a line. Input typed into the host
// (HostUi) is taken by the widget whose label matches, in the next frame. Hover, tooltips and sizes
// are plain answers.
using System.Globalization;
using System.Numerics;
using System.Text;
using DalamudStandIn;

namespace Dalamud.Bindings.ImGui
{
    public static class ImGui
    {
        // ----- the frame as text -----
        private static readonly List<StringBuilder> Frame = [];
        private static readonly List<string> DrawTexts = [];
        private static bool sameLine;
        private static bool inTable;
        private static bool rowPending;
        private static bool cellStart;
        private static int disabledDepth;
        private static int groupDepth;
        private static bool groupHasItem;
        private static int colourDepth;
        private static int styleDepth;
        private static string? tabBar;
        private static readonly List<string> TabsThisFrame = [];
        private static readonly Dictionary<string, List<string>> KnownTabs = [];
        private static readonly Dictionary<string, string> OpenTabs = [];
        private static readonly Dictionary<string, bool> OpenHeaders = [];
        private static string? comboLabel;
        private static readonly DateTime Started = DateTime.Now;

        /// <summary>A new host starts with a new interface: no tab or header state, no input.</summary>
        internal static void Reset()
        {
            KnownTabs.Clear();
            OpenTabs.Clear();
            OpenHeaders.Clear();
            HostUi.Pending.Clear();
            HostUi.MouseClicked = HostUi.Ctrl = false;
        }

        internal static void BeginFrame()
        {
            Frame.Clear();
            DrawTexts.Clear();
            sameLine = inTable = rowPending = cellStart = false;
            disabledDepth = colourDepth = styleDepth = groupDepth = 0;
        }

        /// <summary>Ends the frame: its lines, and a hint for each input no widget took.</summary>
        internal static List<string> EndFrame()
        {
            var lines = Frame.Select(line => line.ToString()).Where(line => line.Length > 0).ToList();
            foreach (var input in HostUi.Pending)
                lines.Add($"(nothing in this frame took \"{input.Label}\")");
            HostUi.Pending.Clear();
            HostUi.MouseClicked = false;
            return lines;
        }

        internal static void BeginWindow(string title)
        {
            Frame.Add(new StringBuilder($"=== {title} ==="));
            sameLine = false;
        }

        internal static void EndWindow()
        {
            FlushDrawTexts();
            sameLine = false;
        }

        internal static void AddDrawText(string text)
        {
            // Repeated copies (a glow drawn around a headline, a suit in two corners) show once.
            if (text.Length > 0 && (DrawTexts.Count == 0 || DrawTexts[^1] != text))
                DrawTexts.Add(text);
        }

        private static void FlushDrawTexts()
        {
            if (DrawTexts.Count == 0)
                return;
            var text = "[" + string.Join(" ", DrawTexts) + "]";
            DrawTexts.Clear();
            Put(text);
        }

        private static void Emit(string text)
        {
            FlushDrawTexts();
            Put(text);
        }

        private static void Put(string text)
        {
            // The items of a group share one line.
            if (groupDepth > 0 && groupHasItem)
                sameLine = true;
            groupHasItem = groupDepth > 0;
            if (inTable)
            {
                if (rowPending)
                    Frame.Add(new StringBuilder());
                else if (Frame[^1].Length > 0 && text.Length > 0)
                    Frame[^1].Append(cellStart ? " | " : "  ");
                rowPending = cellStart = false;
            }
            else if (!sameLine || Frame.Count == 0)
                Frame.Add(new StringBuilder());
            else if (Frame[^1].Length > 0 && text.Length > 0)
                Frame[^1].Append("  ");

            Frame[^1].Append(text);
            sameLine = false;
        }

        private static string Visible(string label)
        {
            var hash = label.IndexOf("##", StringComparison.Ordinal);
            return hash >= 0 ? label[..hash] : label;
        }

        /// <summary>The visible label, or the id when nothing of the label is visible.</summary>
        private static string Name(string label) => Visible(label).Length > 0 ? Visible(label) : label;

        private static string Disabled => disabledDepth > 0 ? " (disabled)" : string.Empty;

        private static bool TakeClick(string label) => disabledDepth == 0 && HostUi.Take(label, false, out _);

        private static bool TakeSet(string label, out string value)
        {
            value = string.Empty;
            return disabledDepth == 0 && HostUi.Take(label, true, out value);
        }

        // ----- layout and measuring -----
        public static void Spacing() => sameLine = false;

        public static void Separator() => Emit("----");

        public static void SameLine() => sameLine = true;

        public static void SameLine(float offsetFromStartX, float spacing) => sameLine = true;

        public static void BeginGroup()
        {
            groupDepth++;
            groupHasItem = false;
        }

        public static void EndGroup() => groupDepth--;

        public static void Dummy(Vector2 size)
        {
            if (DrawTexts.Count > 0)
                FlushDrawTexts();
            else
                Put(string.Empty);
        }

        /// <summary>
        /// The width is ignored in this stub, unlike ImGui, which applies it to the next widget.
        /// </summary>
        public static void SetNextItemWidth(float width)
        {
        }

        public static void SetCursorPos(Vector2 position)
        {
        }

        /// <summary>
        /// Cursor, window and region queries return fixed numbers in this stub, unlike ImGui, which
        /// reports the live layout of the current window.
        /// </summary>
        public static Vector2 GetCursorPos() => new(14f, 40f);

        public static float GetCursorPosY() => 40f;

        public static Vector2 GetCursorScreenPos() => new(114f, 140f);

        public static Vector2 GetContentRegionAvail() => new(772f, 500f);

        public static float GetWindowWidth() => 800f;

        public static Vector2 GetWindowPos() => new(100f, 100f);

        public static Vector2 GetWindowSize() => new(800f, 640f);

        /// <summary>
        /// The scale is ignored in this stub, unlike ImGui, which scales the window's text.
        /// </summary>
        public static void SetWindowFontScale(float scale)
        {
        }

        public static ImGuiStylePtr GetStyle() => new();

        public static ImGuiIOPtr GetIO() => new();

        public static ImFontPtr GetFont() => new();

        public static float GetFontSize() => 16f;

        public static double GetTime() => (DateTime.Now - Started).TotalSeconds;

        /// <summary>
        /// The size is 7 pixels per character by 16 high in this stub, unlike ImGui, which measures
        /// the text with the current font; "abc" gives 21 by 16.
        /// </summary>
        public static Vector2 CalcTextSize(string text) => new(7f * text.Length, 16f);

        public static uint ColorConvertFloat4ToU32(Vector4 colour)
        {
            static uint Channel(float value) => (uint)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);
            return Channel(colour.X) | Channel(colour.Y) << 8 | Channel(colour.Z) << 16 | Channel(colour.W) << 24;
        }

        public static void SetClipboardText(string text)
        {
            HostUi.Clipboard = text;
            HostOutput.Write("[clipboard] " + text);
        }

        // ----- text -----
        public static void TextColored(Vector4 colour, string text) => Emit(text);

        public static void TextWrapped(string text) => Emit(text);

        public static void TextDisabled(string text) => Emit(text);

        public static void TextUnformatted(string text) => Emit(text);

        // ----- widgets -----
        public static bool Button(string label) => Button(label, default);

        public static bool Button(string label, Vector2 size)
        {
            Emit($"[{Visible(label)}]{Disabled}");
            return TakeClick(label);
        }

        public static bool SmallButton(string label) => Button(label, default);

        public static bool Checkbox(string label, ref bool value)
        {
            var changed = false;
            if (TakeClick(label))
            {
                value = !value;
                changed = true;
            }
            else if (TakeSet(label, out var typed))
            {
                value = typed.Trim().ToLowerInvariant() is "true" or "on" or "yes" or "1" or "x";
                changed = true;
            }

            Emit($"[{(value ? "x" : " ")}] {Visible(label)}{Disabled}");
            return changed;
        }

        public static bool InputText(string label, ref string value, int maxLength)
        {
            value ??= string.Empty;
            var changed = TakeSet(label, out var typed);
            if (changed)
                value = typed.Length > maxLength ? typed[..maxLength] : typed;
            Emit($"{Name(label)}: <{value}>{Disabled}");
            return changed;
        }

        public static bool InputTextMultiline(string label, ref string value, int maxLength, Vector2 size) =>
            InputText(label, ref value, maxLength);

        public static bool InputInt(string label, ref int value, int step)
        {
            var changed = TakeSet(label, out var typed) && int.TryParse(typed.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            Emit($"{Name(label)}: <{value}>{Disabled}");
            return changed;
        }

        public static bool InputFloat(string label, ref float value, float step)
        {
            var changed = TakeSet(label, out var typed) && float.TryParse(typed.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            Emit($"{Name(label)}: <{value.ToString(CultureInfo.InvariantCulture)}>{Disabled}");
            return changed;
        }

        /// <summary>
        /// The format is ignored in this stub and the value is shown in the invariant culture,
        /// unlike ImGui, which displays it through the format.
        /// </summary>
        public static bool SliderFloat(string label, ref float value, float min, float max, string format)
        {
            var changed = TakeSet(label, out var typed) && float.TryParse(typed.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            if (changed)
                value = Math.Clamp(value, min, max);
            Emit($"{Name(label)}: <{value.ToString(CultureInfo.InvariantCulture)}>{Disabled}");
            return changed;
        }

        public static bool SliderInt(string label, ref int value, int min, int max)
        {
            var changed = TakeSet(label, out var typed) && int.TryParse(typed.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            if (changed)
                value = Math.Clamp(value, min, max);
            Emit($"{Name(label)}: <{value}>{Disabled}");
            return changed;
        }

        /// <summary>A value is set by the item's text or its index.</summary>
        public static bool Combo(string label, ref int current, string itemsSeparatedByZeros)
        {
            var items = itemsSeparatedByZeros.Split('\0', StringSplitOptions.RemoveEmptyEntries);
            var changed = false;
            if (TakeSet(label, out var typed))
            {
                var index = Array.FindIndex(items, item => item.Equals(typed.Trim(), StringComparison.OrdinalIgnoreCase));
                if (index < 0 && int.TryParse(typed.Trim(), out var number) && number >= 0 && number < items.Length)
                    index = number;
                changed = index >= 0;
                if (changed)
                    current = index;
            }

            var shown = current >= 0 && current < items.Length ? items[current] : string.Empty;
            Emit($"{Name(label)}: <{shown}> ({string.Join(" | ", items)}){Disabled}");
            return changed;
        }

        /// <summary>Open for this frame when clicked (its items are listed) or when a value is set for it.</summary>
        public static bool BeginCombo(string label, string preview)
        {
            Emit($"{Name(label)}: <{preview}>{Disabled}");
            var open = TakeClick(label) || (disabledDepth == 0 && HostUi.Pending.Any(input => input.Value != null && HostUi.Matches(label, input.Label)));
            comboLabel = open ? label : null;
            return open;
        }

        public static void EndCombo() => comboLabel = null;

        public static bool Selectable(string label, bool selected)
        {
            Emit($"  {(selected ? "*" : "-")} {Visible(label)}");
            if (comboLabel == null)
                return TakeClick(label);
            var wanted = HostUi.Pending.FirstOrDefault(input => input.Value != null && HostUi.Matches(comboLabel, input.Label));
            if (wanted == null || !HostUi.Matches(label, wanted.Value!))
                return false;
            HostUi.Pending.Remove(wanted);
            return true;
        }

        public static void SetItemDefaultFocus()
        {
        }

        /// <summary>Keeps its open state between frames; a click opens or closes it.</summary>
        public static bool CollapsingHeader(string label)
        {
            OpenHeaders.TryGetValue(label, out var open);
            if (TakeClick(label))
                OpenHeaders[label] = open = !open;
            Emit($"{(open ? "[-]" : "[+]")} {Visible(label)}");
            return open;
        }

        /// <summary>
        /// Only the overlay text shows in this stub; the fraction and size are ignored, unlike
        /// ImGui, which draws a filled bar.
        /// </summary>
        public static void ProgressBar(float fraction, Vector2 size, string overlay) => Emit(overlay);

        // ----- containers -----
        /// <summary>A child window starts on a line of its own.</summary>
        public static bool BeginChild(string id, Vector2 size, bool border)
        {
            sameLine = false;
            return true;
        }

        public static void EndChild()
        {
        }

        /// <summary>The first tab is open at start; a clicked tab becomes the open one.</summary>
        public static bool BeginTabBar(string id)
        {
            tabBar = id;
            TabsThisFrame.Clear();
            if (KnownTabs.TryGetValue(id, out var known))
            {
                foreach (var tab in known)
                {
                    if (TakeClick(tab))
                        OpenTabs[id] = tab;
                }
            }

            // Always true in this stub, unlike ImGui, which returns false when the window skips
            // its items.
            return true;
        }

        public static void EndTabBar()
        {
            if (tabBar == null)
                return;
            KnownTabs[tabBar] = [.. TabsThisFrame];
            // A tab that is no longer shown hands the open state to the first tab.
            if (TabsThisFrame.Count > 0 && !TabsThisFrame.Contains(OpenTabs.GetValueOrDefault(tabBar) ?? string.Empty))
                OpenTabs[tabBar] = TabsThisFrame[0];
            tabBar = null;
        }

        public static bool BeginTabItem(string label)
        {
            var bar = tabBar ?? string.Empty;
            TabsThisFrame.Add(label);
            if (!OpenTabs.ContainsKey(bar) || TakeClick(label))
                OpenTabs[bar] = label;
            var open = OpenTabs[bar] == label;
            Emit(open ? $"== tab: {Visible(label)} ==" : $"-- tab: {Visible(label)}");
            return open;
        }

        public static void EndTabItem()
        {
        }

        /// <summary>
        /// The column count and flags are ignored and true is always returned in this stub, unlike
        /// ImGui, which can return false, for instance for a table that is not shown.
        /// </summary>
        public static bool BeginTable(string id, int columns, ImGuiTableFlags flags)
        {
            inTable = true;
            rowPending = true;
            return true;
        }

        public static void TableSetupColumn(string label, ImGuiTableColumnFlags flags, float width)
        {
        }

        public static void TableNextRow() => rowPending = true;

        public static void TableNextColumn() => cellStart = true;

        public static void EndTable()
        {
            inTable = rowPending = cellStart = sameLine = false;
        }

        public static void BeginDisabled() => disabledDepth++;

        public static void EndDisabled() => disabledDepth--;

        // ----- hover and mouse -----
        public static bool IsItemHovered() => false;

        public static bool IsItemHovered(ImGuiHoveredFlags flags) => false;

        /// <summary>The mouse is inside the window only in a frame after the host's "mouse" input.</summary>
        public static bool IsWindowHovered(ImGuiHoveredFlags flags) => HostUi.MouseClicked;

        public static bool IsMouseClicked(ImGuiMouseButton button) => HostUi.MouseClicked && button == ImGuiMouseButton.Left;

        /// <summary>
        /// No tooltip is kept or shown in this stub, unlike ImGui, which shows it by the mouse.
        /// </summary>
        public static void SetTooltip(string text)
        {
        }

        // ----- style -----
        public static void PushStyleColor(ImGuiCol index, Vector4 colour) => colourDepth++;

        public static void PopStyleColor() => PopStyleColor(1);

        public static void PopStyleColor(int count)
        {
            colourDepth -= count;
            if (colourDepth < 0)
                throw new InvalidOperationException("PopStyleColor without a matching push.");
        }

        /// <summary>
        /// Only a depth is counted in this stub; the value is ignored, unlike ImGui, which applies
        /// it until it is popped.
        /// </summary>
        public static void PushStyleVar(ImGuiStyleVar index, float value) => styleDepth++;

        public static void PushStyleVar(ImGuiStyleVar index, Vector2 value) => styleDepth++;

        public static void PopStyleVar(int count)
        {
            styleDepth -= count;
            if (styleDepth < 0)
                throw new InvalidOperationException("PopStyleVar without a matching push.");
        }

        public static ImDrawListPtr GetWindowDrawList() => new();
    }

    /// <summary>
    /// Fixed spacings in this stub, unlike ImGui's style, which holds the configured values and any
    /// pushed changes.
    /// </summary>
    public struct ImGuiStylePtr
    {
        public Vector2 ItemSpacing => new(8f, 7f);

        public Vector2 FramePadding => new(9f, 6f);

        public Vector2 WindowPadding => new(14f, 13f);
    }

    public struct ImGuiIOPtr
    {
        public bool KeyCtrl => HostUi.Ctrl;
    }

    public struct ImFontPtr
    {
    }

    /// <summary>Shapes draw nothing; text drawn into the list shows with the next item.</summary>
    public struct ImDrawListPtr
    {
        public void AddRectFilled(Vector2 min, Vector2 max, uint colour, float rounding)
        {
        }

        public void AddRect(Vector2 min, Vector2 max, uint colour, float rounding, ImDrawFlags flags, float thickness)
        {
        }

        public void AddRectFilledMultiColor(Vector2 min, Vector2 max, uint topLeft, uint topRight, uint bottomRight, uint bottomLeft)
        {
        }

        public void AddLine(Vector2 from, Vector2 to, uint colour, float thickness)
        {
        }

        public void AddCircle(Vector2 centre, float radius, uint colour, int segments, float thickness)
        {
        }

        public void AddCircleFilled(Vector2 centre, float radius, uint colour, int segments)
        {
        }

        public void AddQuadFilled(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, uint colour)
        {
        }

        public void AddText(Vector2 position, uint colour, string text) => ImGui.AddDrawText(text);

        public void AddText(ImFontPtr font, float size, Vector2 position, uint colour, string text) => ImGui.AddDrawText(text);

        public void PushClipRect(Vector2 min, Vector2 max, bool intersect)
        {
        }

        public void PopClipRect()
        {
        }
    }

    public enum ImGuiCol
    {
        Text, TextDisabled, WindowBg, ChildBg, PopupBg, Border, FrameBg, FrameBgHovered, FrameBgActive,
        TitleBg, TitleBgActive, TitleBgCollapsed, CheckMark, SliderGrab, SliderGrabActive, Button,
        ButtonHovered, ButtonActive, Header, HeaderHovered, HeaderActive, Separator, SeparatorHovered,
        SeparatorActive, Tab, TabHovered, TabActive, PlotHistogram, TableHeaderBg,
    }

    public enum ImGuiStyleVar
    {
        WindowPadding, WindowRounding, ChildRounding, ChildBorderSize, PopupRounding, FramePadding,
        FrameRounding, FrameBorderSize, ItemSpacing, ItemInnerSpacing, ScrollbarRounding, GrabRounding,
    }

    [Flags]
    public enum ImGuiWindowFlags
    {
        None = 0,
        NoMove = 1 << 2,
        NoScrollbar = 1 << 3,
        NoScrollWithMouse = 1 << 4,
        NoCollapse = 1 << 5,
    }

    [Flags]
    public enum ImGuiTableFlags
    {
        None = 0,
        RowBg = 1 << 6,
        SizingFixedFit = 1 << 13,
        SizingStretchSame = 1 << 15,
    }

    [Flags]
    public enum ImGuiTableColumnFlags
    {
        None = 0,
        WidthStretch = 1 << 3,
        WidthFixed = 1 << 4,
    }

    [Flags]
    public enum ImGuiHoveredFlags
    {
        None = 0,
        ChildWindows = 1 << 0,
        AllowWhenBlockedByActiveItem = 1 << 7,
    }

    public enum ImGuiMouseButton
    {
        Left,
        Right,
        Middle,
    }

    [Flags]
    public enum ImDrawFlags
    {
        None = 0,
    }
}

namespace Dalamud.Interface.Utility.Raii
{
    using Dalamud.Bindings.ImGui;

    public static class ImRaii
    {
        public static IDisposable PushColor(ImGuiCol index, Vector4 colour)
        {
            ImGui.PushStyleColor(index, colour);
            return new End(() => ImGui.PopStyleColor());
        }

        public static IDisposable PushStyle(ImGuiStyleVar index, float value)
        {
            ImGui.PushStyleVar(index, value);
            return new End(() => ImGui.PopStyleVar(1));
        }

        public static IDisposable PushStyle(ImGuiStyleVar index, Vector2 value)
        {
            ImGui.PushStyleVar(index, value);
            return new End(() => ImGui.PopStyleVar(1));
        }

        public static IDisposable Child(string id, Vector2 size, bool border, ImGuiWindowFlags flags)
        {
            ImGui.BeginChild(id, size, border);
            return new End(ImGui.EndChild);
        }

        private sealed class End(Action end) : IDisposable
        {
            public void Dispose() => end();
        }
    }
}
