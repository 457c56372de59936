// Stand-in for the plug-in framework's plug-in surface (Dalamud.Plugin, Dalamud.IoC,
// Dalamud.Configuration): only the members the plug-in calls. The host side is in Host.cs.
using Dalamud.Configuration;

namespace Dalamud.Plugin
{
    public interface IDalamudPlugin : IDisposable
    {
    }

    public interface IDalamudPluginInterface
    {
        IUiBuilder UiBuilder { get; }

        IPluginConfiguration? GetPluginConfig();

        void SavePluginConfig(IPluginConfiguration configuration);

        string GetPluginConfigDirectory();
    }

    public interface IUiBuilder
    {
        event Action? Draw;

        event Action? OpenConfigUi;

        event Action? OpenMainUi;
    }
}

namespace Dalamud.IoC
{
    /// <summary>Marks a static property that the loader fills with the service of its type.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PluginServiceAttribute : Attribute
    {
    }
}

namespace Dalamud.Configuration
{
    public interface IPluginConfiguration
    {
        int Version { get; set; }
    }
}
