/*
 * Draws a three-tab statistics window over a StatsBook: the players seen at the table, the local
 * player's settled rounds, and a bank count set beside the balance the dealer announces.
 * ChatWatcher decides which names count as the player, both to mark a players row "(you)" and to
 * list the names on the Me tab. Each button that changes the book changes it first and then calls
 * saveNow, so what gets written already holds the change. Apart from the book, the window keeps
 * only the typed baseline, the reset arm flag and the last status message.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using BlackjackSolver.Engine;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;

namespace BlackjackSolver.Windows;

/// <summary>
/// Every player seen at the table, your own rounds and your bank count. Each change made here is
/// saved at once through saveNow.
/// </summary>
public class StatsWindow : Window, IDisposable
{
    private readonly StatsBook stats;
    private readonly ChatWatcher chatWatcher;
    private readonly Action saveNow;
    /// <summary>
    /// Text typed for a starting figure; it lives across frames so InputText can keep editing it,
    /// and it is cleared only after a figure parses.
    /// </summary>
    private string baselineInput = string.Empty;
    /// <summary>
    /// Reset takes two clicks, as deleting a dealer profile does.
    /// </summary>
    private bool resetArmed;
    /// <summary>
    /// The last action's message, drawn under the buttons until a later action replaces it; while
    /// it is blank nothing is drawn.
    /// </summary>
    private string status = string.Empty;

    public StatsWindow(StatsBook stats, ChatWatcher chatWatcher, Action saveNow)
        : base("Blackjack statistics###BlackjackSolverStats")
    {
        // Only a minimum size is enforced; the maximum is left unbounded in both directions.
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(560, 420),
            MaximumSize = new Vector2(float.MaxValue, float.MaxValue),
        };

        this.stats = stats;
        this.chatWatcher = chatWatcher;
        this.saveNow = saveNow;
    }

    /// <summary>
    /// Nothing is released; the window does not dispose the StatsBook or ChatWatcher it was given.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// BjUi's window style is pushed here and popped in PostDraw, so the pair stays balanced
    /// however Draw leaves its tabs.
    /// </summary>
    public override void PreDraw() => BjUi.PushWindowStyle();

    public override void PostDraw() => BjUi.PopWindowStyle();

    public override void Draw()
    {
        BjUi.DrawPageHeader(
            "Statistics",
            "Every player at the table this sitting, your own rounds, and your count of the bank beside what the dealer says.",
            BjTheme.Gold,
            "Table record");

        // Only the open tab's body runs each frame; the footer below is drawn whichever tab is
        // showing.
        if (ImGui.BeginTabBar("##bjstats"))
        {
            if (ImGui.BeginTabItem("Players"))
            {
                DrawPlayersTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem("Me"))
            {
                DrawMeTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem("My bank"))
            {
                DrawBankTab();
                ImGui.EndTabItem();
            }

            ImGui.EndTabBar();
        }

        BjUi.DrawAccentDivider(BjTheme.Gold);
        if (BjUi.PrimaryButton("Save now"))
        {
            saveNow();
            status = "Saved.";
        }

        ImGui.SameLine();
        // The first click only arms the reset; the book is emptied only by Confirm in a later
        // frame, and Cancel disarms it without touching the book.
        if (!resetArmed)
        {
            if (BjUi.DangerButton("Reset statistics"))
            {
                resetArmed = true;
            }
        }
        else
        {
            if (BjUi.DangerButton("Confirm reset"))
            {
                stats.Reset();
                // Saved straight after Reset, so the stored book is the emptied one.
                saveNow();
                resetArmed = false;
                status = "Every player, round and bank step was forgotten.";
            }

            ImGui.SameLine();
            if (ImGui.Button("Cancel##resetstats"))
            {
                resetArmed = false;
            }
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            ImGui.TextColored(BjTheme.Muted, status);
        }
    }

    private void DrawPlayersTab()
    {
        // Returning before BeginTable means no EndTable is owed when there is nothing to show.
        if (stats.Players.Count == 0)
        {
            ImGui.TextColored(BjTheme.Muted, "No bets or results have been read yet.");
            return;
        }

        // EndTable is due only when BeginTable returns true, so a false return leaves at once.
        if (!ImGui.BeginTable("##players", 8, ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingFixedFit))
        {
            return;
        }

        // The most recently seen player comes first.
        foreach (var player in stats.Players.Values.OrderByDescending(record => record.LastSeenTicks))
        {
            // A row whose name ChatWatcher recognises is drawn in the accent colour and marked
            // "(you)".
            var mine = chatWatcher.IsMe(player.Name);
            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            ImGui.TextColored(mine ? BjTheme.Neon : BjTheme.Text, mine ? player.Display + " (you)" : player.Display);
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Text,
                $"{player.Rounds} rounds: {player.Wins} won, {player.Blackjacks} blackjack, {player.Pushes} push, {player.Losses} lost ({player.Busts} bust)");
            ImGui.TableNextColumn();
            // P0 multiplies by 100 and rounds to a whole percent, so 0.25 shows as 25 with the
            // current culture's percent sign.
            ImGui.TextColored(BjTheme.Muted, $"wins {player.WinRate:P0}");
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Muted, $"bet {player.TotalBet:N0}");
            ImGui.TableNextColumn();
            // A net of exactly zero takes the Positive colour.
            ImGui.TextColored(player.NetGil >= 0 ? BjTheme.Positive : BjTheme.Negative, $"net {Signed(player.NetGil)}");
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Muted, $"best {Signed(player.BiggestWin)}, worst {Signed(player.BiggestLoss)}");
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Muted,
                $"last bet {player.LastBet:N0}, {(string.IsNullOrWhiteSpace(player.LastResult) ? "no result" : player.LastResult)} on {player.LastTotal}");
            ImGui.TableNextColumn();
            // DateTime.MinValue stands for a player with no recorded sighting and shows as a dash.
            ImGui.TextColored(BjTheme.Muted, player.LastSeen == DateTime.MinValue ? "-" : $"seen {player.LastSeen:HH:mm:ss}");
        }

        ImGui.EndTable();
    }

    private void DrawMeTab()
    {
        // Names that differ only in case are listed once.
        var names = chatWatcher.MyNames().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        BjUi.DrawStat("counted as you", names.Count > 0 ? string.Join(", ", names) : "nobody yet - log in or add an alias in Settings",
            names.Count > 0 ? BjTheme.Text : BjTheme.Waiting);

        ImGui.Spacing();
        if (stats.MyRounds.Count == 0)
        {
            ImGui.TextColored(BjTheme.Muted, "None of your rounds has been settled yet.");
            return;
        }

        if (!ImGui.BeginTable("##myrounds", 5, ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingFixedFit))
        {
            return;
        }

        // Newest first.
        for (var i = stats.MyRounds.Count - 1; i >= 0; i--)
        {
            var round = stats.MyRounds[i];
            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            // A round with no time recorded shows a dash, as the players tab does.
            ImGui.TextColored(BjTheme.Muted, round.Time == DateTime.MinValue ? "-" : round.Time.ToString("HH:mm:ss"));
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Text, $"you {round.MyTotal} vs dealer {round.DealerTotal}");
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Text, round.Outcome);
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Muted, $"bet {round.Bet:N0}");
            ImGui.TableNextColumn();
            // Zero net is shown as "0" in the Positive colour.
            ImGui.TextColored(round.Net >= 0 ? BjTheme.Positive : BjTheme.Negative, Signed(round.Net));
        }

        ImGui.EndTable();
    }

    private void DrawBankTab()
    {
        var bank = stats.Bank;
        BjUi.DrawStat("your count", bank.HasBaseline ? $"{bank.OwnBalance:N0} gil" : "not started",
            bank.HasBaseline ? BjTheme.Text : BjTheme.Muted);
        ImGui.SameLine(0, 24f);
        // The dealer's figure is nullable; when present it is shown with the time it was read, in
        // gold while Mismatch is set.
        BjUi.DrawStat("dealer says",
            bank.DealerBalance is { } said ? $"{said:N0} gil at {bank.DealerBalanceAt:HH:mm:ss}" : "-",
            bank.Mismatch ? BjTheme.Gold : BjTheme.Muted);
        ImGui.SameLine(0, 24f);
        BjUi.DrawStat("difference", bank.Difference is { } difference ? $"{Signed(difference)} gil" : "-",
            bank.Mismatch ? BjTheme.Waiting : BjTheme.Muted);

        BjUi.DrawStat("handed over", $"{bank.TotalDeposited:N0} gil");
        ImGui.SameLine(0, 24f);
        BjUi.DrawStat("paid out to you", $"{bank.TotalPaidOut:N0} gil");
        ImGui.SameLine(0, 24f);
        BjUi.DrawStat("rounds", $"{Signed(bank.TotalRoundNet)} gil", bank.TotalRoundNet >= 0 ? BjTheme.Positive : BjTheme.Negative);

        ImGui.Spacing();
        if (bank.DealerBalance is null)
        {
            ImGui.BeginDisabled();
        }

        // The null test repeats the disabled state, so a click can reach AcceptDealerBalance only
        // while a dealer figure exists.
        if (BjUi.GoldButton("Take the dealer's figure") && bank.DealerBalance is not null)
        {
            bank.AcceptDealerBalance();
            saveNow();
            status = "Your count now follows the dealer's figure; the gap is in the history.";
        }

        if (bank.DealerBalance is null)
        {
            ImGui.EndDisabled();
        }

        // This asks about the button just drawn; the flag lets the tooltip show while it is
        // disabled.
        if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByActiveItem))
        {
            ImGui.SetTooltip("Only for when you have chosen to trust him over your own reading.");
        }

        ImGui.SetNextItemWidth(140f);
        // Input is capped at 20 characters.
        ImGui.InputText("##bankbaseline", ref baselineInput, 20);
        ImGui.SameLine();
        if (ImGui.Button("Start the count here"))
        {
            // AllowThousands with the invariant culture accepts commas as group separators, so
            // "500,000" gives 500000; no sign or decimal point is allowed, so "-5" and "1.5" fail,
            // and Trim is needed because surrounding spaces are not allowed either.
            if (long.TryParse(baselineInput.Trim(), NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var amount) && amount >= 0)
            {
                bank.SetBaseline(amount, "starting figure you gave");
                saveNow();
                baselineInput = string.Empty;
                status = $"Counting from {amount:N0} gil.";
            }
            else
            {
                // The typed text is kept, so it can be corrected rather than retyped.
                status = "Type the starting figure in whole gil, for example 500000.";
            }
        }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip("Start the count from an amount you give yourself.");
        }

        ImGui.Spacing();
        if (bank.History.Count == 0)
        {
            ImGui.TextColored(BjTheme.Muted, "No bank step has been recorded yet.");
            return;
        }

        if (!ImGui.BeginTable("##bankhistory", 4, ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingFixedFit))
        {
            return;
        }

        // Every step, newest first.
        for (var i = bank.History.Count - 1; i >= 0; i--)
        {
            var step = bank.History[i];
            // A starting point and a figure the dealer said are balances, not changes.
            var isBalance = step.Kind is BankEventKind.Baseline or BankEventKind.DealerSaid;
            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Muted, step.Time == DateTime.MinValue ? "-" : step.Time.ToString("HH:mm:ss"));
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Text, step.Kind.ToString());
            ImGui.TableNextColumn();
            // Balances show plainly after "=", e.g. "= 500,000"; changes are signed and coloured,
            // so -250 shows as "-250" in the Negative colour.
            ImGui.TextColored(isBalance ? BjTheme.Text : step.Amount >= 0 ? BjTheme.Positive : BjTheme.Negative,
                isBalance ? $"= {step.Amount:N0}" : Signed(step.Amount));
            ImGui.TableNextColumn();
            ImGui.TextColored(BjTheme.Muted, step.Note);
        }

        ImGui.EndTable();
    }

    /// <summary>
    /// The three format sections are positive, negative and zero: 1234 gives "+1,234", -1234 gives
    /// "-1,234", 0 gives "0", with the current culture's group separator.
    /// </summary>
    private static string Signed(long value) => value.ToString("+#,##0;-#,##0;0");
}
