using WelneLix.Core.Plugins;
using System.IO;

namespace WelneLix.Core.Protocols;

public static class RegistryExtensions
{
    /// <summary>Discovers provider assemblies in the app's plugins folder and in the user plugin directory.</summary>
    public static PluginLoader LoadPlugins(this ProtocolRegistry registry)
    {
        var loader = new PluginLoader();
        // Register throws on a repeated id, so a provider id found in both folders cannot be
        // registered twice.
        loader.LoadInto(registry, new[] { Path.Combine(System.AppContext.BaseDirectory, "plugins"),
                              AppPaths.UserPluginDirectory });
        return loader;
    }
}
