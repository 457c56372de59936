// The host's side of the framework stand-in: one object that is every service the plug-in asks
// for, the loader that hands those services to the plug-in and creates it as the framework does,
// and the input and output a person (or a test) drives it with.
using System.Reflection;
using Dalamud.Bindings.ImGui;
using Dalamud.Configuration;
using Dalamud.Game.Chat;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Command;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Game.Text.SeStringHandling.Payloads;
using Dalamud.IoC;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Newtonsoft.Json;

namespace DalamudStandIn
{
    /// <summary>Where the stand-in writes what the plug-in prints, posts and copies.</summary>
    public static class HostOutput
    {
        public static Action<string> Write { get; set; } = Console.WriteLine;
    }

    /// <summary>Input for the next frame, and what the last frame put on the clipboard.</summary>
    public static class HostUi
    {
        internal sealed record Input(string Label, string? Value);

        internal static readonly List<Input> Pending = [];

        internal static bool MouseClicked;

        public static bool Ctrl { get; set; }

        public static string Clipboard { get; internal set; } = string.Empty;

        /// <summary>Clicks the widget whose label (whole, or the part before "##") is this.</summary>
        public static void Click(string label) => Pending.Add(new Input(label, null));

        /// <summary>Types a value into an input, checkbox, combo or slider.</summary>
        public static void Set(string label, string value) => Pending.Add(new Input(label, value));

        /// <summary>Clicks the mouse inside the window.</summary>
        public static void Mouse() => MouseClicked = true;

        internal static bool Matches(string label, string wanted)
        {
            var hash = label.IndexOf("##", StringComparison.Ordinal);
            var visible = hash >= 0 ? label[..hash] : label;
            return label.Equals(wanted.Trim(), StringComparison.OrdinalIgnoreCase) ||
                   (visible.Length > 0 && visible.Trim().Equals(wanted.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        internal static bool Take(string label, bool set, out string value)
        {
            var input = Pending.FirstOrDefault(candidate => (candidate.Value != null) == set && Matches(label, candidate.Label));
            value = input?.Value ?? string.Empty;
            return input != null && Pending.Remove(input);
        }
    }

    /// <summary>Sets each [PluginService] static property by its type, then creates the plug-in.</summary>
    public static class PluginLoader
    {
        public static IDalamudPlugin Load(Type pluginType, HostServices services)
        {
            foreach (var property in pluginType.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (property.GetCustomAttribute<PluginServiceAttribute>() == null)
                    continue;
                if (!property.PropertyType.IsInstanceOfType(services))
                    throw new InvalidOperationException($"No service of type {property.PropertyType.Name}.");
                property.SetValue(null, services);
            }

            return (IDalamudPlugin)Activator.CreateInstance(pluginType)!;
        }
    }

    /// <summary>
    /// Every framework service the plug-in uses. The configuration is kept as JSON in the data
    /// folder, next to the plug-in's config directory, so a second run reads back the first.
    /// </summary>
    public sealed class HostServices
        : IDalamudPluginInterface, IUiBuilder, ICommandManager, IChatGui, IPluginLog, IPlayerState, ITargetManager
    {
        private readonly string dataFolder;
        private readonly string pluginName;

        public HostServices(string dataFolder, string pluginName)
        {
            this.dataFolder = dataFolder;
            this.pluginName = pluginName;
            ImGui.Reset();
        }

        private static readonly JsonSerializerSettings ConfigJson = new()
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented,
        };

        private readonly Dictionary<string, CommandInfo> commands = new(StringComparer.OrdinalIgnoreCase);

        public event Action? Draw;

        public event Action? OpenConfigUi;

        public event Action? OpenMainUi;

        public event Action<IHandleableChatMessage>? ChatMessage;

        public IUiBuilder UiBuilder => this;

        public string ConfigFile => Path.Combine(dataFolder, pluginName + ".json");

        public string CharacterName { get; set; } = string.Empty;

        public bool IsLoaded => !string.IsNullOrWhiteSpace(CharacterName);

        public IGameObject? Target { get; set; }

        // ----- what the plug-in calls -----
        public IPluginConfiguration? GetPluginConfig() =>
            File.Exists(ConfigFile)
                ? JsonConvert.DeserializeObject<IPluginConfiguration>(File.ReadAllText(ConfigFile), ConfigJson)
                : null;

        public void SavePluginConfig(IPluginConfiguration configuration)
        {
            Directory.CreateDirectory(dataFolder);
            File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(configuration, typeof(IPluginConfiguration), ConfigJson));
        }

        public string GetPluginConfigDirectory() => Path.Combine(dataFolder, pluginName);

        public bool AddHandler(string command, CommandInfo info) => commands.TryAdd(command, info);

        public bool RemoveHandler(string command) => commands.Remove(command);

        public void Print(XivChatEntry entry) => HostOutput.Write($"[chat {entry.Type}] {entry.Message.TextValue}");

        public void Error(Exception exception, string message) => HostOutput.Write($"[error] {message} ({exception.Message})");

        // ----- what the host does -----

        /// <summary>Hands a typed command to its handler; false when no handler has that name.</summary>
        public bool RunCommand(string line)
        {
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line[..space];
            if (!commands.TryGetValue(command, out var info))
                return false;
            info.Handler(command, space < 0 ? string.Empty : line[(space + 1)..]);
            return true;
        }

        /// <summary>Raises the chat event for one line; the sender comes as a player payload with its name.</summary>
        public void ReceiveChat(XivChatType kind, string sender, string text)
        {
            var from = new SeString();
            if (!string.IsNullOrWhiteSpace(sender))
            {
                from.Payloads.Add(new PlayerPayload(sender));
                from.Payloads.Add(new TextPayload(sender));
            }

            ChatMessage?.Invoke(new ChatLine(kind, from, new SeStringBuilder().AddText(text).BuiltString));
        }

        public void PressOpenMainUi() => OpenMainUi?.Invoke();

        public void PressOpenConfigUi() => OpenConfigUi?.Invoke();

        /// <summary>Draws one frame: every open window, as text.</summary>
        public List<string> DrawFrame()
        {
            ImGui.BeginFrame();
            Draw?.Invoke();
            return ImGui.EndFrame();
        }

        private sealed record ChatLine(XivChatType LogKind, SeString Sender, SeString Message) : IHandleableChatMessage;
    }

    /// <summary>A targeted object, by its name.</summary>
    public sealed class NamedObject(string name) : IGameObject
    {
        public SeString Name { get; } = new SeStringBuilder().AddText(name).BuiltString;
    }
}
