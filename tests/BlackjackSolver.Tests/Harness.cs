using System.Globalization;
using System.Reflection;
using BlackjackSolver;
using BlackjackSolver.Engine;
using Dalamud.Game.Text;
using DalamudStandIn;

// The plug-in keeps its services in static properties, as the framework hands them over, so the
// tests load it one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlackjackSolver.Tests;

/// <summary>
/// Loads Plugin through the stand-in loader into its own data folder, as the host does, and
/// drives it with chat lines, commands and frames.
/// </summary>
internal sealed class Harness : IDisposable
{
    public const string Dealer = "Lyra Moonfall";
    public const string Me = "Aeris Vale";

    /// <summary>The zone's dice lines, and the game's own messages (trades).</summary>
    public const XivChatType ZoneDice = (XivChatType)74;
    public const XivChatType System = (XivChatType)57;

    public readonly List<string> Output = [];
    public readonly string DataFolder;
    public HostServices Host { get; private set; }
    public Plugin Plugin { get; private set; }

    public Harness(string? character = Me, string? dataFolder = null)
    {
        // The windows format numbers in the current culture; the tests expect "50,000".
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "bjtests", Guid.NewGuid().ToString("N"));
        HostOutput.Write = Output.Add;
        Host = new HostServices(DataFolder, "BlackjackSolver") { CharacterName = character ?? string.Empty };
        Plugin = (Plugin)PluginLoader.Load(typeof(Plugin), Host);
    }

    public Configuration Config => Plugin.Configuration;

    public TableState State => Field<TableState>("tableState");

    public StatsBook Stats => Field<StatsBook>("stats");

    public string StatsFile => Path.Combine(DataFolder, "BlackjackSolver", "stats.json");

    private T Field<T>(string name) =>
        (T)typeof(Plugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Plugin)!;

    /// <summary>A line from the dealer on party chat.</summary>
    public void Deal(string text) => Host.ReceiveChat(XivChatType.Party, Dealer, text);

    public void Chat(XivChatType kind, string sender, string text) => Host.ReceiveChat(kind, sender, text);

    /// <summary>The sample round up to the turn prompt, which is addressed to the player.</summary>
    public void PlayToPrompt()
    {
        Deal("New round! Place your bets.");
        Deal("Aeris Vale: 50k");
        Deal("Aeris Vale, your hand: ♠10 ♥6 (total 16)");
        Deal("Dealer's hand: ♣9");
        Deal("Aeris Vale, your turn! You have 16, dealer shows 9. Would you like to hit, stand or double down?");
    }

    public void FinishLostRound()
    {
        Deal("Aeris Vale stands on 16.");
        Deal("Dealer stands on 19.");
        Deal("Aeris Vale: 16 - Loss (lost 50k)");
        Deal("Round over! Thanks for playing.");
    }

    public string Draw() => string.Join("\n", Host.DrawFrame());

    /// <summary>Queues the inputs, then draws the frame that takes them.</summary>
    public string Draw(params string[] inputs)
    {
        foreach (var input in inputs)
        {
            var equals = input.IndexOf(" = ", StringComparison.Ordinal);
            if (equals < 0)
                HostUi.Click(input);
            else
                HostUi.Set(input[..equals], input[(equals + 3)..]);
        }

        return Draw();
    }

    public void Reload()
    {
        Plugin.Dispose();
        Host = new HostServices(DataFolder, "BlackjackSolver") { CharacterName = Host.CharacterName };
        Plugin = (Plugin)PluginLoader.Load(typeof(Plugin), Host);
    }

    public void Dispose()
    {
        Plugin.Dispose();
        HostOutput.Write = Console.WriteLine;
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
