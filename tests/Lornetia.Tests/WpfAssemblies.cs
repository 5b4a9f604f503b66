using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Lornetia.Tests
{
    /// <summary>
    /// NordaNex's services read App's statics, and App derives from WPF's Application, so the
    /// tests load WPF's runtime assemblies (copied into wpf/ at build) in a context of their own:
    /// its WindowsBase is not the older facade .NET itself ships. They are Windows ReadyToRun
    /// images, which load here with ReadyToRun off (test.runsettings). No window is created.
    /// </summary>
    internal class WpfAssemblies : AssemblyLoadContext
    {
        private static readonly string Dir = Path.Combine(AppContext.BaseDirectory, "wpf");

        [ModuleInitializer]
        internal static void Register()
        {
            var wpf = new WpfAssemblies();
            Default.Resolving += (context, name) => File.Exists(PathOf(name)) ? wpf.LoadFromAssemblyName(name) : null;
        }

        private static string PathOf(AssemblyName name) => Path.Combine(Dir, name.Name + ".dll");

        protected override Assembly? Load(AssemblyName name) => File.Exists(PathOf(name)) ? LoadFromAssemblyPath(PathOf(name)) : null;
    }
}
