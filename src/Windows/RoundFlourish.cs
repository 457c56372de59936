/*
 * Draws an end-of-round overlay over the current ImGui window from the outcome, net and totals
 * held in TableState, for a configured number of seconds after TableState.LastOutcomeAt. Draw is
 * the only entry point and must run inside a window, since every helper draws to that window's
 * draw list. It works out one fade alpha and one accent colour and passes them to each layer in
 * back-to-front order: scrim, rings and confetti or embers, the banner text, then the time bar.
 * Nothing is kept between frames. Each particle's motion is recomputed from elapsed time and the
 * stateless Random01 hash, so the animation depends only on the clock.
 */
using System;
using System.Numerics;
using BlackjackSolver.Engine;
using Dalamud.Bindings.ImGui;
using ImGui = Dalamud.Bindings.ImGui.ImGui;

namespace BlackjackSolver.Windows;

/// <summary>
/// The end-of-round close-out: a banner drawn over the table window once a
/// round settles. Wins (blackjack or a plain win) get expanding rings plus
/// opt-in confetti. Losses and busts get rising embers and a brief shake of
/// the headline. A push gets only the banner. Clicking the window dismisses
/// it. Purely cosmetic -- reads solely off TableState.LastOutcome*, so it
/// never touches the solver or the card state machine.
/// </summary>
internal static class RoundFlourish
{
    /// <summary>
    /// Fade-in and fade-out lengths in seconds, and how long the banner's overshoot pop lasts.
    /// </summary>
    private const float FadeIn = 0.16f;
    private const float FadeOut = 0.55f;
    private const float PopSeconds = 0.5f;

    public static void Draw( TableState state, Configuration configuration )
    {
        if( !configuration.ShowRoundFlourish )
            return;

        var outcome = state.LastOutcome;
        if( outcome == RoundOutcome.Unknown )
            return;

        // Keeps the configured length between 1.5 and 20 seconds, so a zero or huge setting cannot
        // hide the overlay or leave it up for good.
        var duration = Math.Clamp( configuration.RoundFlourishSeconds, 1.5f, 20.0f );
        var elapsed = ( float )( DateTime.Now - state.LastOutcomeAt ).TotalSeconds;
        // Draws nothing once the window has run out, or when the timestamp lies after now.
        if( elapsed < 0f || elapsed > duration )
            return;

        // A ramp up multiplied by a ramp down. With a duration of 4, elapsed 0.08 gives 0.5 × 1 =
        // 0.5, and elapsed 3.8 gives 1 × 0.2/0.55 ≈ 0.36.
        var alpha = Math.Clamp( elapsed / FadeIn, 0f, 1f )
                  * Math.Clamp( ( duration - elapsed ) / FadeOut, 0f, 1f );
        if( alpha <= 0.01f )
            return;

        var origin = ImGui.GetWindowPos();
        var size = ImGui.GetWindowSize();
        // Windows smaller than 120×90 are skipped, because the fixed insets and text margins would
        // not fit.
        if( size.X < 120f || size.Y < 90f )
            return;

        // ChildWindows lets a click on a child region dismiss the overlay as well. It returns at
        // once, so nothing is drawn on the dismissing frame.
        if( ImGui.IsWindowHovered( ImGuiHoveredFlags.ChildWindows )
            && ImGui.IsMouseClicked( ImGuiMouseButton.Left ) )
        {
            state.DismissOutcome();
            return;
        }

        var won = outcome is RoundOutcome.Blackjack or RoundOutcome.Win;
        var push = outcome == RoundOutcome.Push;
        // Bust and any other losing outcome fall through to the Waiting colour.
        var accent = outcome switch
        {
            RoundOutcome.Blackjack => BjTheme.Gold,
            RoundOutcome.Win => BjTheme.Success,
            RoundOutcome.Push => BjTheme.Muted,
            _ => BjTheme.Waiting,
        };

        var centre = new Vector2( origin.X + size.X * 0.5f, origin.Y + size.Y * 0.42f );
        var draw = ImGui.GetWindowDrawList();
        // Passing false uses the window rectangle as the clip as it stands instead of intersecting
        // it with the current clip, so particles near the edges stay visible. The PopClipRect at
        // the end must stay paired with this call.
        draw.PushClipRect( origin, origin + size, false );

        DrawScrim( origin, size, accent, elapsed, alpha );
        if( won )
        {
            DrawRings( centre, size, accent, elapsed, alpha );
            DrawConfetti( centre, size, accent, elapsed, alpha, configuration.RoundFlourishConfetti );
        }
        else if( !push )
        {
            DrawEmbers( centre, size, accent, elapsed, alpha );
        }

        DrawBanner( state, centre, size, outcome, accent, elapsed, alpha, calm: won || push );
        DrawTimeLeft( origin, size, accent, elapsed, duration, alpha );

        draw.PopClipRect();
    }

    private static void DrawScrim( Vector2 origin, Vector2 size, Vector4 accent, float elapsed, float alpha )
    {
        var draw = ImGui.GetWindowDrawList();
        var min = origin;
        var max = origin + size;

        // Darkens the whole window to 80% opacity, scaled by alpha, with 14px rounded corners.
        draw.AddRectFilled( min, max, Colour( new Vector4( 0.020f, 0.021f, 0.027f, 0.80f * alpha ) ), 14f );

        var edge = Colour( accent with { W = 0.17f * alpha } );
        var fade = Colour( accent with { W = 0f } );
        // The colours are given top-left, top-right, bottom-right, bottom-left, so the accent tint
        // fades in from clear at the top to 17% at the bottom.
        draw.AddRectFilledMultiColor( min, max, fade, fade, edge, edge );

        // The border opacity swings between 0.22 and 0.62.
        var pulse = 0.42f + 0.20f * MathF.Sin( elapsed * 3.1f );
        draw.AddRect( min, max, Colour( accent with { W = pulse * alpha } ), 14f, ImDrawFlags.None, 2.0f );
    }

    private static void DrawRings( Vector2 centre, Vector2 size, Vector4 accent, float elapsed, float alpha )
    {
        var draw = ImGui.GetWindowDrawList();
        var maximum = MathF.Max( size.X, size.Y ) * 0.62f;
        for( var ring = 0; ring < 3; ring++ )
        {
            // Each ring starts 0.19s after the previous one and lasts 1.05s. Ring 0 runs over
            // 0–1.05s and ring 2 over 0.38–1.43s, and a ring is not drawn outside its span.
            var progress = ( elapsed - ring * 0.19f ) / 1.05f;
            if( progress <= 0f || progress >= 1f )
                continue;

            var radius = 22f + maximum * EaseOutCubic( progress );
            // Strength falls off quadratically, so at progress 0.5 a ring has a quarter of alpha.
            // Line thickness is 3.5, 2.5 and 1.5 for the three rings.
            var strength = ( 1f - progress ) * ( 1f - progress ) * alpha;
            draw.AddCircle( centre, radius, Colour( accent with { W = 0.55f * strength } ), 64, 3.5f - ring );
        }
    }

    /// <summary>
    /// Confetti fountains up out of the table on a win (a fixed initial
    /// velocity under gravity), coloured from the accent and the theme. The
    /// particle count comes from configuration (RoundFlourishConfetti); zero
    /// or less draws none.
    /// </summary>
    private static void DrawConfetti( Vector2 centre, Vector2 size, Vector4 accent, float elapsed, float alpha, int count )
    {
        if( count <= 0 )
            return;

        var draw = ImGui.GetWindowDrawList();
        var floor = centre.Y + size.Y;
        for( var i = 0; i < count; i++ )
        {
            // Each particle reads five hash channels at seeds i*7 to i*7+4, so no two particles
            // share a value. The launch is staggered by up to 0.2s and each particle lives for
            // 2.7s.
            var age = elapsed - Random01( i * 7 ) * 0.20f;
            if( age <= 0f )
                continue;

            var life = 1f - age / 2.7f;
            if( life <= 0f )
                continue;

            var angle = Random01( i * 7 + 1 ) * MathF.PI * 2f;
            var speed = 150f + Random01( i * 7 + 2 ) * 340f;
            var x = centre.X + MathF.Cos( angle ) * speed * age;
            // Screen Y grows downward. The launch velocity is flattened to 62% vertically, a
            // constant 185 px/s lifts the particle, and the 300·age² term pulls it back down.
            var y = centre.Y + MathF.Sin( angle ) * speed * age * 0.62f - 185f * age + 300f * age * age;
            // Particles more than a window height below the centre are culled, which is already
            // past the clip rectangle.
            if( y > floor )
                continue;

            var length = 2.5f + Random01( i * 7 + 3 ) * 4.0f;
            var spin = angle + age * ( 2.4f + Random01( i * 7 + 4 ) * 6f );
            var dash = new Vector2( MathF.Cos( spin ), MathF.Sin( spin ) ) * length;
            // Each piece is a rotated quad with a half-length of 2.5 to 6.5 px and a half-width of
            // 45% of that. It spins at 2.4 to 8.4 rad/s starting from its launch angle.
            var perpendicular = new Vector2( -dash.Y, dash.X ) * 0.45f;

            var point = new Vector2( x, y );
            var p1 = point - dash - perpendicular;
            var p2 = point + dash - perpendicular;
            var p3 = point + dash + perpendicular;
            var p4 = point - dash + perpendicular;

            var colour = ConfettiColour( i, accent );
            colour.W = life * alpha;
            draw.AddQuadFilled( p1, p2, p3, p4, Colour( colour ) );
        }
    }

    private static void DrawEmbers( Vector2 centre, Vector2 size, Vector4 accent, float elapsed, float alpha )
    {
        var draw = ImGui.GetWindowDrawList();
        // Embers start 30% of the window height above the banner centre.
        var origin = centre.Y - size.Y * 0.30f;
        for( var i = 0; i < 20; i++ )
        {
            // The 20 embers use five hash channels at stride 5. Their start is staggered by up to
            // 1.3s and each lives 3.4s. They spread across 92% of the width, sway by ±8px, and
            // rise at 30 to 78 px/s.
            var age = elapsed - Random01( i * 5 ) * 1.30f;
            if( age <= 0f )
                continue;

            var life = 1f - age / 3.4f;
            if( life <= 0f )
                continue;

            var x = centre.X
                  + ( Random01( i * 5 + 1 ) - 0.5f ) * size.X * 0.92f
                  + MathF.Sin( age * 2.1f + i ) * 8f;
            var y = origin - age * ( 30f + Random01( i * 5 + 2 ) * 48f );
            var point = new Vector2( x, y );
            var radius = 1.5f + Random01( i * 5 + 3 ) * 1.7f;
            draw.AddCircleFilled( point, radius, Colour( accent with { W = life * 0.55f * alpha } ), 10 );
        }
    }

    private static void DrawBanner( TableState state, Vector2 centre, Vector2 size,
        RoundOutcome outcome, Vector4 accent, float elapsed, float alpha, bool calm )
    {
        var draw = ImGui.GetWindowDrawList();
        var font = ImGui.GetFont();
        var fontSize = ImGui.GetFontSize();
        if( fontSize <= 0f )
            return;

        // EaseOutBack goes past 1 before it settles, so the text swells slightly larger than its
        // final size during the first half second.
        var pop = elapsed < PopSeconds ? EaseOutBack( elapsed / PopSeconds ) : 1f;
        // The shake is a 9px wobble that decays as exp(-5.5t). By 0.5s it has shrunk to about
        // 0.6px.
        var shake = calm ? 0f : MathF.Sin( elapsed * 46f ) * 9f * MathF.Exp( -elapsed * 5.5f );

        var headline = Headline( outcome );
        var natural = ImGui.CalcTextSize( headline );
        if( natural.X <= 0f )
            return;

        // The text size is the smaller of 3.3× the font size and the size that fits the width less
        // 22px on each side. With font 16, a measured width of 100 and a window width of 300:
        // min(52.8, 40.96) = 40.96, giving a headline 256px wide.
        var scale = MathF.Min( fontSize * 3.3f, fontSize * ( size.X - 44f ) / natural.X ) * pop;
        var headlineWidth = natural.X * scale / fontSize;
        var headlineHeight = natural.Y * scale / fontSize;
        var headlineOrigin = new Vector2(
            centre.X - headlineWidth * 0.5f + shake,
            centre.Y - headlineHeight * 0.75f );

        var glowStrength = ( 0.26f + 0.13f * MathF.Sin( elapsed * 3.4f ) ) * alpha;
        var glow = Colour( accent with { W = glowStrength } );
        var glowRadius = scale * 0.055f;
        // Eight copies offset around a circle of radius 5.5% of the scale make the glow behind the
        // main text.
        for( var step = 0; step < 8; step++ )
        {
            var heading = step / 8f * MathF.PI * 2f;
            var offset = new Vector2( MathF.Cos( heading ), MathF.Sin( heading ) ) * glowRadius;
            draw.AddText( font, scale, headlineOrigin + offset, glow, headline );
        }

        var ink = Vector4.Lerp( accent, BjTheme.Text, 0.55f );
        draw.AddText( font, scale, headlineOrigin, Colour( ink with { W = alpha } ), headline );

        var lineY = headlineOrigin.Y + headlineHeight + 6f;
        if( state.LastOutcomeNet != 0 )
        {
            // A positive net gets a leading plus and grouping, so 1500 becomes "+1,500". A net of
            // zero has no line at all.
            var net = state.LastOutcomeNet.ToString( "+#,##0;-#,##0" );
            var netScale = fontSize * 1.85f * pop;
            var netWidth = ImGui.CalcTextSize( net ).X * netScale / fontSize;
            var netColour = state.LastOutcomeNet > 0 ? BjTheme.Success : BjTheme.Waiting;
            draw.AddText( font, netScale,
                new Vector2( centre.X - netWidth * 0.5f, lineY ), Colour( netColour with { W = alpha } ), net );
            // The line is advanced by the unpopped height, so the detail line does not move while
            // the pop plays.
            lineY += fontSize * 1.85f + 4f;
        }

        var detail = Detail( state );
        if( string.IsNullOrEmpty( detail ) )
            return;

        var detailScale = fontSize * 1.15f;
        var detailWidth = ImGui.CalcTextSize( detail ).X * detailScale / fontSize;
        draw.AddText( font, detailScale,
            new Vector2( centre.X - detailWidth * 0.5f, lineY ), Colour( BjTheme.Muted with { W = alpha } ), detail );
    }

    /// <summary>
    /// The slow burn-down of whatever window is left before the close-out
    /// clears itself, so nobody is ever stuck on a stale finish. The amount
    /// left keeps the accent colour while the rest of the track stays faint.
    /// </summary>
    private static void DrawTimeLeft( Vector2 origin, Vector2 size, Vector4 accent,
        float elapsed, float duration, float alpha )
    {
        var draw = ImGui.GetWindowDrawList();
        var left = origin.X + 14f;
        var right = origin.X + size.X - 14f;
        var y = origin.Y + size.Y - 5f;
        if( right <= left )
            return;

        var a = new Vector2( left, y );
        var b = new Vector2( right, y );
        draw.AddLine( a, b, Colour( BjTheme.Border with { W = 0.40f * alpha } ), 2f );

        // The accent segment shrinks from the left edge as time passes. With elapsed 1 of 4, it
        // covers 75% of the track.
        var remaining = Math.Clamp( 1f - elapsed / duration, 0f, 1f );
        // A remainder of 0.2% or less is not drawn, to avoid a zero-length line.
        if( remaining > 0.002f )
        {
            draw.AddLine(a, new Vector2( left + ( right - left ) * remaining, y ),
                Colour( accent with { W = 0.85f * alpha } ), 2f );
        }
    }

    private static string Headline( RoundOutcome outcome ) => outcome switch
    {
        RoundOutcome.Blackjack => "BLACKJACK",
        RoundOutcome.Win => "YOU WIN",
        RoundOutcome.Push => "PUSH",
        RoundOutcome.Bust => "BUST",
        _ => "YOU LOSE",
    };

    /// <summary>
    /// "you 20" on its own when there is no dealer total to compare against;
    /// "you 20   vs   dealer 19" otherwise, so a result is explained rather
    /// than just announced. Empty when the player's total is unknown.
    /// </summary>
    private static string Detail( TableState state )
    {
        if( state.LastOutcomeTotal <= 0 )
            return string.Empty;

        return state.LastOutcomeDealerTotal <= 0
            ? $"you {state.LastOutcomeTotal}"
            : $"you {state.LastOutcomeTotal}   vs   dealer {state.LastOutcomeDealerTotal}";
    }

    private static uint Colour( Vector4 value ) => ImGui.ColorConvertFloat4ToU32( value );

    /// <summary>
    /// The confetti colour cycles by particle index through the accent, Gold, Neon and Text.
    /// </summary>
    private static Vector4 ConfettiColour( int index, Vector4 accent ) => ( index % 4 ) switch
    {
        0 => accent,
        1 => BjTheme.Gold,
        2 => BjTheme.Neon,
        _ => BjTheme.Text,
    };

    private static float EaseOutBack( float t )
    {
        const float Overshoot = 1.70158f;
        var u = t - 1f;
        // Gives 0 at t = 0 and 1 at t = 1, and rises above 1 between them.
        return 1f + ( Overshoot + 1f ) * u * u * u + Overshoot * u * u;
    }

    private static float EaseOutCubic( float t )
    {
        var u = 1f - t;
        return 1f - u * u * u;
    }

    /// <summary>A stable 0..1 value per (particle, channel), no Random state.</summary>
    private static float Random01( int seed )
    {
        unchecked
        {
            // unchecked lets the multiplications wrap. The >>> operator is a logical shift, so a
            // negative intermediate value does not bring sign bits back in.
            var x = seed * ( int )0x9E3779B1 + 0x165667B1;
            x = ( x ^ ( x >>> 13 ) ) * 0x4BF19F61;
            // Keeps the low 24 bits, and dividing by 2^24 maps them into [0, 1). The same seed
            // gives the same value on every frame, which keeps each particle's path steady.
            x = ( x ^ ( x >>> 16 ) ) & 0x00FFFFFF;
            return x / ( float )0x01000000;
        }
    }
}
