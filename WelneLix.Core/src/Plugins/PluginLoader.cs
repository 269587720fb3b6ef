using System.Reflection;
using System.Runtime.Loader;
using WelneLix.Core.Protocols;

namespace WelneLix.Core.Plugins;

/// <summary>
/// Drop-in protocol plugins: any <c>Plugins/&lt;Name&gt;/&lt;Name&gt;.dll</c> under the
/// exe folder that exposes an <see cref="IProtocolProvider"/> is loaded into its
/// own load context and registered. Each plugin resolves its private
/// dependencies from its own folder.
///
/// Plugin assemblies must share the exact <c>WelneLix.Core</c> assembly with
/// the host — the load context defers that type to the parent so the interface
/// identity matches.
/// </summary>
public sealed class PluginLoader
{
    public List<LoadedPlugin> Loaded { get; } = new();
    public List<FailedPlugin> Failed { get; } = new();

    public void LoadInto(ProtocolRegistry registry, params string[] roots)
    {
        // Roots that do not exist are skipped silently.
        foreach (var root in roots.Where(Directory.Exists))
        {
            foreach (var dir in Directory.GetDirectories(root))
            {
                // Only the DLL named after its folder is probed, e.g. Plugins/Foo/Foo.dll. Other
                // DLLs there are dependencies.
                var dll = Path.Combine(dir, Path.GetFileName(dir) + ".dll");
                if (!File.Exists(dll))
                    continue;
                try
                {
                    // Each plugin gets its own context, so each plugin resolves its own dependency
                    // versions from its own folder.
                    var ctx = new PluginLoadContext(dll);
                    var asm = ctx.LoadFromAssemblyPath(dll);
                    foreach (var type in asm.GetExportedTypes())
                    {
                        // Interfaces count as abstract and are skipped.
                        if (type.IsAbstract || !typeof(IProtocolProvider).IsAssignableFrom(type))
                            continue;
                        // This needs a public parameterless constructor. If it throws, providers
                        // already registered from the same DLL stay registered and listed in
                        // Loaded.
                        var provider = (IProtocolProvider)Activator.CreateInstance(type)!;
                        registry.Register(provider);
                        Loaded.Add(new LoadedPlugin(dll, provider));
                    }
                }
                catch (Exception ex)
                {
                    // One bad plugin is recorded with its path, and loading continues with the
                    // next folder.
                    Failed.Add(new FailedPlugin(dll, ex.Message));
                }
            }
        }
    }

    public sealed record LoadedPlugin(string Path, IProtocolProvider Provider);
    public sealed record FailedPlugin(string Path, string Error);

    private sealed class PluginLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        public PluginLoadContext(string mainAssembly) : base(Path.GetFileNameWithoutExtension(mainAssembly))
        {
            _resolver = new AssemblyDependencyResolver(mainAssembly);
        }

        protected override Assembly? Load(AssemblyName name)
        {
            // Share the host contract so IProtocolProvider types match
            if (name.Name == typeof(IProtocolProvider).Assembly.GetName().Name)
                return null; // falls through to the default (parent) context
            // Share every assembly the host already loaded, so types passed
            // between host and plugin keep the same identity.
            if (Default.Assemblies.Any(a => a.GetName().Name == name.Name))
                return null;
            // A null result falls back to the default context.
            var path = _resolver.ResolveAssemblyToPath(name);
            return path != null ? LoadFromAssemblyPath(path) : null;
        }

        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            // Returning IntPtr.Zero lets the runtime fall back to its default native probing.
            return path != null ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
        }
    }
}
