/*
 * Serves as the Dalamud entry point. The constructor loads and repairs the configuration and loads
 * the statistics. It then builds a ChatWatcher and three windows around one shared TableState and
 * StatsBook, and registers the /bjhelp command and the UI callbacks. Two ChatWatcher events drive
 * the rest of the behaviour: the start of a turn can open the main window and print a notice, and
 * stat changes lead to throttled saves. Dispose detaches the same handlers and flushes any unsaved
 * statistics.
 */
using System;
using Dalamud.Game.Command;
using Dalamud.Plugin;
using Dalamud.Interface.Windowing;
using Dalamud.Plugin.Services;
using Dalamud.IoC;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using BlackjackSolver.Windows;
using BlackjackSolver.Engine;

namespace BlackjackSolver;

public sealed class Plugin : IDalamudPlugin
{
    private const string CommandName = "/bjhelp";

    /// <summary>
    /// Dalamud injects these static services before the constructor runs; Configuration.Save
    /// reaches PluginInterface through this class.
    /// </summary>
    [PluginService] internal static IDalamudPluginInterface PluginInterface { get; private set; } = null!;
    [PluginService] internal static ICommandManager CommandManager { get; private set; } = null!;
    [PluginService] public static IChatGui ChatGui { get; private set; } = null!;
    [PluginService] public static ITargetManager Targets { get; private set; } = null!;
    [PluginService] public static IPlayerState PlayerState { get; private set; } = null!;
    [PluginService] public static IPluginLog Log { get; private set; } = null!;

    public Configuration Configuration { get; init; }

    public readonly WindowSystem WindowSystem = new("BlackjackSolver");
    private ConfigWindow ConfigWindow { get; init; }
    private MainWindow MainWindow { get; init; }
    private StatsWindow StatsWindow { get; init; }

    /// <summary>
    /// This single instance is passed to the watcher, ConfigWindow and MainWindow, so the parsed
    /// table state is the same in all three.
    /// </summary>
    private readonly TableState tableState = new();
    private readonly StatsBook stats;
    private readonly ChatWatcher chatWatcher;

    public Plugin()
    {
        // Falls back to defaults when nothing is stored or the stored object is not a
        // Configuration, and writes to disk only if the repair step changed something.
        Configuration = PluginInterface.GetPluginConfig() as Configuration ?? new Configuration();
        if (Configuration.EnsureRecognitionDefaults()) Configuration.Save();

        stats = StatsStore.Load();
        BjTheme.Apply(Configuration.Theme);
        // Must be created before StatsWindow, which takes the watcher; StatsWindow also receives
        // SaveStatsNow so it can force an immediate write.
        chatWatcher = new ChatWatcher(ChatGui, Configuration, tableState, stats);
        ConfigWindow = new ConfigWindow(this, tableState);
        MainWindow = new MainWindow(this, tableState, stats, ChatGui, Targets);
        StatsWindow = new StatsWindow(stats, chatWatcher, SaveStatsNow);
        chatWatcher.MyTurnStarted += OnMyTurnStarted;
        chatWatcher.StatsChanged += OnStatsChanged;

        WindowSystem.AddWindow(ConfigWindow);
        WindowSystem.AddWindow(StatsWindow);
        WindowSystem.AddWindow(MainWindow);

        CommandManager.AddHandler(CommandName, new CommandInfo(OnCommand)
        {
            HelpMessage = "Let's Solve that Blackjack! \"/bjhelp stats\" opens the statistics, \"/bjhelp reset\" forgets the current table.",
        });

        PluginInterface.UiBuilder.Draw += DrawUI;
        PluginInterface.UiBuilder.OpenConfigUi += ToggleConfigUI;
        PluginInterface.UiBuilder.OpenMainUi += ToggleMainUI;
    }

    public void Dispose()
    {
        PluginInterface.UiBuilder.Draw -= DrawUI;
        PluginInterface.UiBuilder.OpenConfigUi -= ToggleConfigUI;
        PluginInterface.UiBuilder.OpenMainUi -= ToggleMainUI;
        chatWatcher.MyTurnStarted -= OnMyTurnStarted;
        chatWatcher.StatsChanged -= OnStatsChanged;
        // The event handlers are removed first, then the watcher is disposed, and only then is any
        // pending statistics change written.
        chatWatcher.Dispose();
        // One last write so nothing pending since the last save is lost.
        if (statsDirty) SaveStatsNow();
        WindowSystem.RemoveAllWindows();
        ConfigWindow.Dispose();
        StatsWindow.Dispose();
        MainWindow.Dispose();
        CommandManager.RemoveHandler(CommandName);
    }

    // ----- statistics persistence -----

    /// <summary>Statistics move with every chat line, so they are written at most every 20 seconds.</summary>
    private void OnStatsChanged()
    {
        statsDirty = true;
        // Because lastStatsSave starts at MinValue, the first change saves at once. A later change
        // 10 s after a save only marks the stats dirty, and one at 25 s saves. Changes made inside
        // the 20 s window stay unsaved until the next change after it, or until Dispose.
        if ((DateTime.Now - lastStatsSave).TotalSeconds >= 20) SaveStatsNow();
    }

    private void SaveStatsNow()
    {
        StatsStore.Save(stats);
        lastStatsSave = DateTime.Now;
        statsDirty = false;
    }

    /// <summary>
    /// True between a change that was not saved because of the throttle and the next save.
    /// </summary>
    private bool statsDirty;
    private DateTime lastStatsSave = DateTime.MinValue;

    private void OnMyTurnStarted()
    {
        if (Configuration.AutoOpenOnTurn) MainWindow.IsOpen = true;
        if (Configuration.EchoOnTurn)
        {
            // Sent as a Debug entry through ChatGui.Print, so the message goes to the local chat
            // log and not to a chat channel.
            ChatGui.Print(new XivChatEntry
            {
                Type = XivChatType.Debug,
                Message = new SeStringBuilder().AddText("Blackjack Solver: it is your turn.").BuiltString,
            });
        }
    }

    private void OnCommand(string command, string args)
    {
        // Arguments are trimmed and compared ignoring case. Anything unrecognised, including empty
        // arguments, toggles the main window. "config" and "settings" also work, although the help
        // text does not list them.
        var trimmed = args.Trim();
        if (trimmed.Equals("reset", StringComparison.OrdinalIgnoreCase)) { ResetTable(); return; }
        if (trimmed.Equals("config", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("settings", StringComparison.OrdinalIgnoreCase))
        {
            ToggleConfigUI();
            return;
        }
        if (trimmed.Equals("stats", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("statistics", StringComparison.OrdinalIgnoreCase))
        {
            ToggleStatsUI();
            return;
        }
        ToggleMainUI();
    }

    private void DrawUI() => WindowSystem.Draw();

    public void ToggleConfigUI() => ConfigWindow.Toggle();
    public void ToggleMainUI() => MainWindow.Toggle();
    public void ToggleStatsUI() => StatsWindow.Toggle();

    /// <summary>Clear the read-out of the current game.</summary>
    public void ResetTable() => chatWatcher.ResetSession();
}
