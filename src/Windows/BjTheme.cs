using System.Numerics;

namespace BlackjackSolver.Windows;

/// <summary>
/// The palette every window draws with. Apply swaps it at once, so the next frame shows the new
/// theme. Both themes are dark with light text; they differ in their accent.
/// </summary>
internal static class BjTheme
{
    /// <summary>
    /// True exactly while Crimson Neon is applied; BjUi draws the neon wave only then.
    /// </summary>
    public static bool IsCrimsonNeon { get; private set; } = true;

    // Surfaces, from the window back to the raised cards and the input fields.
    public static Vector4 Window { get; private set; }
    public static Vector4 Sidebar { get; private set; }
    public static Vector4 Card { get; private set; }
    public static Vector4 CardElevated { get; private set; }
    public static Vector4 Input { get; private set; }
    public static Vector4 Border { get; private set; }

    // Text.
    public static Vector4 Text { get; private set; }
    public static Vector4 Muted { get; private set; }

    // Accents and states.
    public static Vector4 Neon { get; private set; }
    public static Vector4 NeonLight { get; private set; }
    public static Vector4 Gold { get; private set; }
    public static Vector4 Success { get; private set; }
    public static Vector4 Waiting { get; private set; }
    public static Vector4 Negative { get; private set; }
    public static Vector4 Positive { get; private set; }
    public static Vector4 Pass { get; private set; }

    // One colour per action button.
    public static Vector4 ActionHit { get; private set; }
    public static Vector4 ActionStand { get; private set; }
    public static Vector4 ActionDouble { get; private set; }
    public static Vector4 ActionSplit { get; private set; }

    static BjTheme() => Apply(BlackjackVisualTheme.CrimsonNeon);

    public static void Apply(BlackjackVisualTheme theme)
    {
        IsCrimsonNeon = theme == BlackjackVisualTheme.CrimsonNeon;
        if (IsCrimsonNeon)
        {
            Window = new Vector4(0.055f, 0.047f, 0.063f, 0.97f);
            Sidebar = new Vector4(0.075f, 0.059f, 0.082f, 1f);
            Card = new Vector4(0.090f, 0.071f, 0.098f, 1f);
            CardElevated = new Vector4(0.133f, 0.098f, 0.137f, 1f);
            Input = new Vector4(0.039f, 0.031f, 0.047f, 1f);
            Border = new Vector4(0.286f, 0.125f, 0.200f, 1f);
            Text = new Vector4(0.953f, 0.918f, 0.937f, 1f);
            Muted = new Vector4(0.624f, 0.561f, 0.604f, 1f);
            Neon = new Vector4(1.000f, 0.165f, 0.365f, 1f);
            NeonLight = new Vector4(1.000f, 0.333f, 0.478f, 1f);
        }
        else
        {
            Window = new Vector4(0.047f, 0.059f, 0.063f, 0.97f);
            Sidebar = new Vector4(0.059f, 0.075f, 0.078f, 1f);
            Card = new Vector4(0.071f, 0.090f, 0.094f, 1f);
            CardElevated = new Vector4(0.098f, 0.129f, 0.133f, 1f);
            Input = new Vector4(0.031f, 0.043f, 0.047f, 1f);
            Border = new Vector4(0.137f, 0.239f, 0.243f, 1f);
            Text = new Vector4(0.918f, 0.945f, 0.941f, 1f);
            Muted = new Vector4(0.557f, 0.620f, 0.612f, 1f);
            Neon = new Vector4(0.184f, 0.867f, 0.765f, 1f);
            NeonLight = new Vector4(0.373f, 0.914f, 0.835f, 1f);
        }

        Gold = new Vector4(0.965f, 0.765f, 0.310f, 1f);
        Success = new Vector4(0.337f, 0.859f, 0.490f, 1f);
        Waiting = new Vector4(1.000f, 0.553f, 0.251f, 1f);
        Negative = new Vector4(0.945f, 0.329f, 0.329f, 1f);
        Positive = new Vector4(0.420f, 0.902f, 0.557f, 1f);
        Pass = new Vector4(0.655f, 0.608f, 0.659f, 1f);
        ActionHit = Neon;
        ActionStand = new Vector4(0.404f, 0.714f, 1.000f, 1f);
        ActionDouble = Gold;
        ActionSplit = new Vector4(0.741f, 0.502f, 1.000f, 1f);
    }
}
