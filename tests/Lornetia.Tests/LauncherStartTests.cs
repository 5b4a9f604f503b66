/*
 * Checks that the window App.xaml names as StartupUri is compiled into the launcher assembly's
 * resources, which is where WPF looks for it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>WPF starts the launcher by loading the BAML that App.xaml's StartupUri names.</summary>
    public class LauncherStartTests
    {
        [Fact]
        public void StartupWindowIsInTheLaunchersResources()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Lornetia.sln"))) root = root.Parent!;
            var startupUri = XDocument.Load(Path.Combine(root.FullName, "002_BriraVex", "src", "App.xaml")).Root!.Attribute("StartupUri")!.Value;

            using var reader = new ResourceReader(typeof(BriraVex.App).Assembly.GetManifestResourceStream("BriraVex.g.resources")!);
            // Resource keys are lower-case .baml paths, so the URI is lower-cased and its
            // extension swapped before the lookup.
            Assert.Contains(startupUri.ToLowerInvariant().Replace(".xaml", ".baml"), reader.Cast<DictionaryEntry>().Select(e => (string)e.Key));
        }
    }
}
