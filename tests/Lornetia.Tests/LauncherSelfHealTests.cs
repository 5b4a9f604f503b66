/*
 * Builds a throwaway install folder with an old launcher at its root and a newer one under
 * App/LauncherUpdate. It then checks that LauncherSelfHeal.Heal copies the update over the old
 * file, keeps exactly one .bak_ backup, and still reports success when run again.
 */
using System.IO;
using System.Linq;
using System.Text;
using NordaNex.Services;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>NordaNex replacing an old launcher with the one an update left in App/LauncherUpdate.</summary>
    public class LauncherSelfHealTests
    {
        [Fact]
        public void OldLauncherIsReplacedFromTheUpdateFolder()
        {
            var root = Directory.CreateTempSubdirectory("install").FullName;
            var app = Path.Combine(root, "App");
            Directory.CreateDirectory(Path.Combine(app, "LauncherUpdate"));
            File.WriteAllBytes(Path.Combine(root, "BriraVex.exe"), Encoding.Unicode.GetBytes("server legacy-update.example"));
            File.WriteAllBytes(Path.Combine(app, "LauncherUpdate", "BriraVex.exe"), Encoding.Unicode.GetBytes("server updates.example"));

            // The log callback is ignored; the assertions read the file bytes directly.
            Assert.True(LauncherSelfHeal.Heal(app, _ => { }));

            Assert.Equal("server updates.example", Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(root, "BriraVex.exe"))));
            Assert.Single(Directory.GetFiles(root, "BriraVex.exe.bak_*"));
            Assert.True(LauncherSelfHeal.Heal(app, _ => { }));

            // The old name may start at an odd byte offset of the launcher file.
            File.WriteAllBytes(Path.Combine(root, "BriraVex.exe"), new byte[] { 0x4D }.Concat(Encoding.Unicode.GetBytes("server legacy-update.example")).ToArray());
            // With one extra leading byte the old UTF-16 text sits at an odd offset, and Heal must
            // still find it and replace the file.
            Assert.True(LauncherSelfHeal.Heal(app, _ => { }));
            Assert.Equal("server updates.example", Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(root, "BriraVex.exe"))));
            Directory.Delete(root, true);
        }
    }
}
