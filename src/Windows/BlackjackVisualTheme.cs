/*
 * Names two visual themes, with CrimsonNeon as the default zero value.
 */
namespace BlackjackSolver.Windows;

public enum BlackjackVisualTheme
{
    CrimsonNeon,
    ZeroLoot,
}
