using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin.Services;

namespace BlackjackSolver.Helper;

/// <summary>
/// Prints a line to the local chat log only; nothing is posted for others to see.
/// </summary>
public sealed class SendMessageHelper(IChatGui chatGui)
{
    public void SendMessage(XivChatType type, string text)
    {
        chatGui.Print(new XivChatEntry
        {
            Type = type,
            Message = new SeStringBuilder().AddText(text).BuiltString,
        });
    }
}
