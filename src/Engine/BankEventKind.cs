/*
 * Names six kinds of bank event, numbered from zero in declaration order.
 */
namespace BlackjackSolver.Engine;

public enum BankEventKind
{
    DealerSaid,
    Deposit,
    Payout,
    RoundResult,
    Baseline,
    Correction,
}
