/*
 * Shared ImGui helpers that give the plugin's windows a themed look. PushWindowStyle and
 * PopWindowStyle bracket a window's drawing with a fixed set of colour and style pushes. Cards are
 * bordered child windows drawn through DrawCardCore. DrawCard records the content height it
 * measured in a static dictionary, so the card can grow to fit on the next frame. When the
 * crimson-neon theme is on, dividers and card tops get an animated wave drawn on the window draw
 * list instead of a plain bar or accent border. Buttons, badges, meters and stats push temporary
 * colours in ImRaii scopes, which pop them again on return.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Utility.Raii;

namespace BlackjackSolver.Windows;

internal static class BjUi
{
    /// <summary>
    /// Must be paired with PopWindowStyle in the same frame, because the pop side removes a fixed
    /// number of entries rather than tracking what was pushed here.
    /// </summary>
    public static void PushWindowStyle()
    {
        ImGui.PushStyleColor(ImGuiCol.WindowBg, BjTheme.Window);
        ImGui.PushStyleColor(ImGuiCol.ChildBg, BjTheme.Window);
        ImGui.PushStyleColor(ImGuiCol.PopupBg, BjTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.Border, BjTheme.Border);
        ImGui.PushStyleColor(ImGuiCol.Text, BjTheme.Text);
        ImGui.PushStyleColor(ImGuiCol.TextDisabled, BjTheme.Muted);
        ImGui.PushStyleColor(ImGuiCol.FrameBg, BjTheme.Input);
        ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, BjTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.FrameBgActive, BjTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.Button, BjTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, BjTheme.Neon with { W = 0.20f });
        ImGui.PushStyleColor(ImGuiCol.ButtonActive, BjTheme.Neon with { W = 0.31f });
        ImGui.PushStyleColor(ImGuiCol.Header, BjTheme.Neon with { W = 0.12f });
        ImGui.PushStyleColor(ImGuiCol.HeaderHovered, BjTheme.Neon with { W = 0.19f });
        ImGui.PushStyleColor(ImGuiCol.HeaderActive, BjTheme.Neon with { W = 0.26f });
        ImGui.PushStyleColor(ImGuiCol.CheckMark, BjTheme.NeonLight);
        ImGui.PushStyleColor(ImGuiCol.SliderGrab, BjTheme.NeonLight);
        ImGui.PushStyleColor(ImGuiCol.SliderGrabActive, BjTheme.Gold);
        ImGui.PushStyleColor(ImGuiCol.Separator, BjTheme.Border);
        ImGui.PushStyleColor(ImGuiCol.SeparatorHovered, BjTheme.Neon with { W = 0.5f });
        ImGui.PushStyleColor(ImGuiCol.SeparatorActive, BjTheme.Neon);
        ImGui.PushStyleColor(ImGuiCol.TitleBg, BjTheme.Sidebar);
        ImGui.PushStyleColor(ImGuiCol.TitleBgActive, BjTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.TitleBgCollapsed, BjTheme.Sidebar);
        ImGui.PushStyleColor(ImGuiCol.TableHeaderBg, BjTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.Tab, BjTheme.Card);
        ImGui.PushStyleColor(ImGuiCol.TabHovered, BjTheme.Neon with { W = 0.18f });
        ImGui.PushStyleColor(ImGuiCol.TabActive, BjTheme.CardElevated);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, 14f);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(14, 13f));
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 10f);
        ImGui.PushStyleVar(ImGuiStyleVar.FrameRounding, 7f);
        ImGui.PushStyleVar(ImGuiStyleVar.PopupRounding, 9f);
        ImGui.PushStyleVar(ImGuiStyleVar.GrabRounding, 7f);
        ImGui.PushStyleVar(ImGuiStyleVar.ScrollbarRounding, 9f);
        ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, new Vector2(8f, 7f));
        ImGui.PushStyleVar(ImGuiStyleVar.ItemInnerSpacing, new Vector2(7, 5));
        ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(9, 6));
    }

    /// <summary>
    /// These must equal the number of PushStyleColor and PushStyleVar calls in PushWindowStyle.
    /// Adding a push without updating them leaves ImGui's style stacks unbalanced.
    /// </summary>
    private const int WindowColorCount = 28;
    private const int WindowStyleCount = 10;

    public static void PopWindowStyle()
    {
        ImGui.PopStyleVar(WindowStyleCount);
        ImGui.PopStyleColor(WindowColorCount);
    }

    /// <summary>
    /// The optional eyebrow is shown uppercased in the accent colour above the title. A blank
    /// description is skipped entirely, but the accent divider is always drawn.
    /// </summary>
    public static void DrawPageHeader(string title, string description, Vector4 accent, string? eyebrow = null)
    {
        if (!string.IsNullOrWhiteSpace(eyebrow))
            ImGui.TextColored(accent, eyebrow.ToUpperInvariant());
        ImGui.TextColored(BjTheme.Text, title);
        if (!string.IsNullOrWhiteSpace(description))
        {
            using (ImRaii.PushColor(ImGuiCol.Text, BjTheme.Muted))
                ImGui.TextWrapped(description);
        }

        DrawAccentDivider(accent);
        ImGui.Spacing();
    }

    public static void DrawSectionHeader(string title, string? description = null, Vector4? color = null)
    {
        // A null colour falls back to gold.
        var colour = color ?? BjTheme.Gold;
        ImGui.TextColored(colour, title.ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(description))
        {
            using (ImRaii.PushColor(ImGuiCol.Text, BjTheme.Muted))
                ImGui.TextWrapped(description);
        }

        ImGui.Spacing();
    }

    /// <summary>
    /// height is a floor, not a fixed size. Example: height 120 and content ending at cursor Y 187
    /// stores ceil(187+13)=200, so the next frame draws the card 200 tall. If the content later
    /// ends at 150, 163 is stored and the card shrinks again, but never below height.
    /// </summary>
    public static void DrawCard(string id, float height, Action draw, Vector4? accent = null, bool noScrollbar = true,
        bool drawBackground = true)
    {
        var effectiveHeight = MeasuredCardHeights.TryGetValue(id, out var measured)
            ? Math.Max(height, measured)
            : height;

        DrawCardCore(id, new Vector2(0, effectiveHeight), draw, accent, noScrollbar, drawBackground, () =>
        {
            // Runs inside the child after draw, so the cursor Y is the content's bottom in child
            // coordinates. The extra 13 px keeps a margin below it.
            var contentHeight = MathF.Ceiling(ImGui.GetCursorPosY() + 13f);
            var updatedHeight = Math.Max(height, contentHeight);
            // The 1 px tolerance stops sub-pixel jitter from rewriting the entry every frame. The
            // new height only takes effect on the next frame.
            if (Math.Abs(updatedHeight - effectiveHeight) > 1f)
                MeasuredCardHeights[id] = updatedHeight;
        });
    }

    /// <summary>
    /// Draws at exactly the given size with a background and no height measurement.
    /// </summary>
    public static void DrawSizedCard(string id, Vector2 size, Action draw, Vector4? accent = null, bool noScrollbar = true)
    {
        DrawCardCore(id, size, draw, accent, noScrollbar, true, null);
    }

    private static void DrawCardCore(string id, Vector2 size, Action draw, Vector4? accent, bool noScrollbar,
        bool drawBackground, Action? measure)
    {
        // In the crimson-neon theme the accent is ignored for the border, and the wave drawn on
        // the card's top edge marks it instead.
        var borderColour = accent.HasValue && !BjTheme.IsCrimsonNeon
            ? accent.Value with { W = 0.48f }
            : BjTheme.Border;
        // Without a background the card colour gets zero alpha, so only the border and contents
        // show.
        ImGui.PushStyleColor(ImGuiCol.ChildBg, drawBackground ? BjTheme.Card : BjTheme.Card with { W = 0f });
        ImGui.PushStyleColor(ImGuiCol.Border, borderColour);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 10f);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildBorderSize, 1f);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(13, 11f));
        using (var child = ImRaii.Child(id, size, true,
                   noScrollbar ? ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse : ImGuiWindowFlags.None))
        {
            draw();
            // Drawn after the content so the wave sits on top along the card's top edge.
            DrawCrimsonWaveOnCurrentWindow();
            // Must run while the child is still current, so that GetCursorPosY refers to the
            // card's own cursor.
            measure?.Invoke();
        }

        // Pops the three vars and two colours pushed above, after the child has been closed.
        ImGui.PopStyleVar(3);
        ImGui.PopStyleColor(2);
    }

    /// <summary>
    /// Keyed by card id with ordinal comparison. It is static, so entries live across frames and
    /// windows until ResetMeasuredCardHeight removes them.
    /// </summary>
    private static readonly Dictionary<string, float> MeasuredCardHeights = new(StringComparer.Ordinal);

    /// <summary>
    /// After removal the next DrawCard for this id uses only its requested height before measuring
    /// again.
    /// </summary>
    public static void ResetMeasuredCardHeight(string id)
    {
        MeasuredCardHeights.Remove(id);
    }

    public static void DrawAccentDivider(Vector4 accent)
    {
        // Outside the crimson theme a full progress bar in the accent colour serves as a 3 px line
        // across the available width.
        if (!BjTheme.IsCrimsonNeon)
        {
            ImGui.PushStyleColor(ImGuiCol.PlotHistogram, accent);
            ImGui.ProgressBar(1f, new Vector2(-1f, 3f), string.Empty);
            ImGui.PopStyleColor();
            return;
        }

        var width = Math.Max(1f, ImGui.GetContentRegionAvail().X);
        var start = ImGui.GetCursorScreenPos();
        // Dummy reserves the 3 px row, because draw-list lines do not move the cursor.
        ImGui.Dummy(new Vector2(width, 3f));
        DrawCrimsonWave(start with { Y = start.Y + 1f }, new Vector2(start.X + width, start.Y + 1f));
    }

    public static void DrawCrimsonWaveOnCurrentWindow(float horizontalInset = 10f)
    {
        if (!BjTheme.IsCrimsonNeon)
            return;
        var position = ImGui.GetWindowPos();
        var size = ImGui.GetWindowSize();
        // Skips windows too narrow for the inset. With the default inset of 10, the window must be
        // wider than 28 px.
        if (size.X <= horizontalInset * 2f + 8f)
            return;
        DrawCrimsonWave(new Vector2(position.X + horizontalInset, position.Y + 1f),
            new Vector2(position.X + size.X - horizontalInset, position.Y + 1f));
    }

    /// <summary>
    /// Draws a faint base line, then 48 glowing segments. Their brightness follows a travelling
    /// sine wave, and the wave's phase depends on Y so lines at different heights pulse out of
    /// step.
    /// </summary>
    private static void DrawCrimsonWave(Vector2 start, Vector2 end)
    {
        var drawList = ImGui.GetWindowDrawList();
        drawList.AddLine(start, end, ImGui.ColorConvertFloat4ToU32(BjTheme.Border with { W = 0.48f }), 1f);
        var width = end.X - start.X;
        var time = (float)ImGui.GetTime();
        var phase = start.Y * 0.0045f;
        const int segments = 48;
        for (var i = 0; i < segments; i++)
        {
            var a = i / (float)segments;
            var b = (i + 1) / (float)segments;
            // The sine completes 1.35 periods across the width and shifts with time. (sin+1)/2
            // maps it to 0..1, and the 7th power keeps only sharp peaks: 0.9 gives about 0.48,
            // while 0.5 gives about 0.008 and is skipped below.
            var pulse = MathF.Pow((MathF.Sin(a * MathF.PI * 2f * 1.35f - time * 1.45f + phase) + 1f) * 0.5f, 7f);
            if (pulse < 0.025f)
                continue;
            var p1 = new Vector2(start.X + width * a, start.Y);
            // The extra half pixel overlaps neighbouring segments so no gaps show between them.
            var p2 = new Vector2(start.X + width * b + 0.5f, end.Y);
            // Two passes: a wide faint glow, then a narrow brighter core, both scaled by pulse.
            drawList.AddLine(p1, p2,
                ImGui.ColorConvertFloat4ToU32(BjTheme.Neon with { W = 0.045f + pulse * 0.11f }), 4.5f);
            drawList.AddLine(p1, p2,
                ImGui.ColorConvertFloat4ToU32(BjTheme.Neon with { W = 0.12f + pulse * 0.70f }), 1.25f);
        }
    }

    public static bool PrimaryButton(string label, Vector2 size = default)
    {
        using var background = ImRaii.PushColor(ImGuiCol.Button, BjTheme.NeonLight with { W = 0.16f });
        using var hovered = ImRaii.PushColor(ImGuiCol.ButtonHovered, BjTheme.Neon with { W = 0.25f });
        using var active = ImRaii.PushColor(ImGuiCol.ButtonActive, BjTheme.Neon with { W = 0.34f });
        using var border = ImRaii.PushColor(ImGuiCol.Border, BjTheme.NeonLight with { W = 0.42f });
        using var style = ImRaii.PushStyle(ImGuiStyleVar.FrameBorderSize, 1f);
        // A default size lets ImGui size the button to its label.
        return size == default ? ImGui.Button(label) : ImGui.Button(label, size);
    }

    public static bool GoldButton(string label, Vector2 size = default)
    {
        using var background = ImRaii.PushColor(ImGuiCol.Button, BjTheme.Gold with { W = 0.22f });
        using var hovered = ImRaii.PushColor(ImGuiCol.ButtonHovered, BjTheme.Gold with { W = 0.36f });
        using var active = ImRaii.PushColor(ImGuiCol.ButtonActive, BjTheme.Gold with { W = 0.49f });
        using var border = ImRaii.PushColor(ImGuiCol.Border, BjTheme.Gold with { W = 0.55f });
        using var style = ImRaii.PushStyle(ImGuiStyleVar.FrameBorderSize, 1f);
        return size == default ? ImGui.Button(label) : ImGui.Button(label, size);
    }

    public static bool DangerButton(string label, Vector2 size = default)
    {
        using var background = ImRaii.PushColor(ImGuiCol.Button, BjTheme.Waiting with { W = 0.19f });
        using var hovered = ImRaii.PushColor(ImGuiCol.ButtonHovered, BjTheme.Waiting with { W = 0.34f });
        using var active = ImRaii.PushColor(ImGuiCol.ButtonActive, BjTheme.Waiting with { W = 0.47f });
        using var border = ImRaii.PushColor(ImGuiCol.Border, BjTheme.Waiting with { W = 0.50f });
        using var style = ImRaii.PushStyle(ImGuiStyleVar.FrameBorderSize, 1f);
        return size == default ? ImGui.Button(label) : ImGui.Button(label, size);
    }

    /// <summary>
    /// Hover and active alphas are fixed offsets from the base. Normal: 0.11, then 0.27 and 0.37.
    /// Highlighted: 0.30, then 0.46 and 0.56, with accent-coloured text and a 2 px border.
    /// </summary>
    public static bool AccentButton(string label, Vector4 accent, bool highlighted = false, Vector2 size = default)
    {
        var alpha = highlighted ? 0.30f : 0.11f;
        using var text = ImRaii.PushColor(ImGuiCol.Text, highlighted ? accent : BjTheme.Text);
        using var background = ImRaii.PushColor(ImGuiCol.Button, accent with { W = alpha });
        using var hovered = ImRaii.PushColor(ImGuiCol.ButtonHovered, accent with { W = alpha + 0.16f });
        using var active = ImRaii.PushColor(ImGuiCol.ButtonActive, accent with { W = alpha + 0.26f });
        using var border = ImRaii.PushColor(ImGuiCol.Border, accent with { W = highlighted ? 0.85f : 0.30f });
        using var style = ImRaii.PushStyle(ImGuiStyleVar.FrameBorderSize, highlighted ? 2f : 1f);
        return size == default ? ImGui.Button(label) : ImGui.Button(label, size);
    }

    public static Vector2 GetBadgeSize(string label)
    {
        var text = label.ToUpperInvariant();
        // Padding of 20 px is added to the uppercase text width, and the height is fixed at 28.
        return new Vector2(ImGui.CalcTextSize(text).X + 20f, 28f);
    }

    public static void DrawBadge(string label, Vector4 accent)
    {
        var text = label.ToUpperInvariant();
        // Receives text that is already uppercase, which ToUpperInvariant leaves unchanged, so the
        // measured size matches what is drawn.
        var size = GetBadgeSize(text);
        using (ImRaii.PushColor(ImGuiCol.Text, accent))
        {
            // The same alpha for all three states keeps the badge from reacting to hover or
            // clicks. The button's return value is discarded.
            using var background = ImRaii.PushColor(ImGuiCol.Button, accent with { W = 0.14f });
            using var hovered = ImRaii.PushColor(ImGuiCol.ButtonHovered, accent with { W = 0.14f });
            using var active = ImRaii.PushColor(ImGuiCol.ButtonActive, accent with { W = 0.14f });
            using var border = ImRaii.PushColor(ImGuiCol.Border, accent with { W = 0.45f });
            using var style = ImRaii.PushStyle(ImGuiStyleVar.FrameBorderSize, 1f);
            using var rounding = ImRaii.PushStyle(ImGuiStyleVar.FrameRounding, 7f);
            // The ### part makes the ImGui ID depend only on the original label, not on the
            // displayed text.
            ImGui.Button($"{text}###Badge{label}", size);
        }
    }

    public static void DrawMeter(double fraction, Vector4 accent, float width = 0f, float height = 6f)
    {
        var totalWidth = width > 0f ? width : Math.Max(1f, ImGui.GetContentRegionAvail().X);
        var start = ImGui.GetCursorScreenPos();
        var drawList = ImGui.GetWindowDrawList();
        drawList.AddRectFilled(start, new Vector2(start.X + totalWidth, start.Y + height),
            ImGui.ColorConvertFloat4ToU32(BjTheme.Input), height * 0.5f);
        // The fraction is clamped to 0..1. A fill of 1 px or less is not drawn; for example, width
        // 200 at 0.004 gives 0.8 px and shows only the track.
        var fillWidth = totalWidth * (float)Math.Clamp(fraction, 0, 1);
        if (fillWidth > 1f)
        {
            drawList.AddRectFilled(start, new Vector2(start.X + fillWidth, start.Y + height),
                ImGui.ColorConvertFloat4ToU32(accent), height * 0.5f);
        }

        // Advances the cursor past the meter, since draw-list rectangles take up no layout space.
        ImGui.Dummy(new Vector2(totalWidth, height));
    }

    public static void DrawStat(string label, string value, Vector4? valueColour = null)
    {
        // Grouping makes the label and value act as one item, so SameLine can place stats side by
        // side.
        ImGui.BeginGroup();
        ImGui.TextColored(BjTheme.Muted, label.ToUpperInvariant());
        ImGui.TextColored(valueColour ?? BjTheme.Text, value);
        ImGui.EndGroup();
    }
}
