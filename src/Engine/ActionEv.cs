namespace BlackjackSolver.Engine;

/// <summary>
/// One play the solver weighed: its expected value per unit of the hand's bet, whether it can be
/// played now, and why not when it cannot (null when it can).
/// </summary>
public sealed record ActionEv(PlayerAction Action, double Ev, bool Available, string? Note);
