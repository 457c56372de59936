// Stand-in for the framework's services (Dalamud.Plugin.Services, Dalamud.Game.Command, the game
// object a target is): only the members the plug-in calls. HostServices in Host.cs implements them.
using Dalamud.Game.Chat;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Command;
using Dalamud.Game.Text;

namespace Dalamud.Plugin.Services
{
    public interface ICommandManager
    {
        bool AddHandler(string command, CommandInfo info);

        bool RemoveHandler(string command);
    }

    public interface IChatGui
    {
        event Action<IHandleableChatMessage>? ChatMessage;

        void Print(XivChatEntry entry);
    }

    public interface IPluginLog
    {
        void Error(Exception exception, string message);
    }

    public interface IPlayerState
    {
        bool IsLoaded { get; }

        string CharacterName { get; }
    }

    public interface ITargetManager
    {
        IGameObject? Target { get; }
    }
}

namespace Dalamud.Game.Command
{
    public sealed class CommandInfo(CommandInfo.HandlerDelegate handler)
    {
        public delegate void HandlerDelegate(string command, string arguments);

        internal HandlerDelegate Handler { get; } = handler;

        public string HelpMessage { get; set; } = string.Empty;
    }
}

namespace Dalamud.Game.ClientState.Objects.Types
{
    public interface IGameObject
    {
        Dalamud.Game.Text.SeStringHandling.SeString Name { get; }
    }
}
