using System;
using System.IO;
using System.Text.RegularExpressions;
using Lornetia.Shared.Helpers;
using Lornetia.Shared.Models;
using Newtonsoft.Json;

namespace Lornetia.Shared.Services
{
    /// <summary>
    /// The brand lives in Brand\brand.json in the install root, beside the launcher. The program
    /// runs from root\App, so a folder named App resolves to its parent, the same rule the
    /// database and the licence file follow; both programs then read the same brand.
    /// </summary>
    public static class BrandService
    {
        private const string DefaultColor = "#3498DB";

        public static BrandConfig Config { get; private set; } = new BrandConfig();

        public static string BrandDirectory
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                if (dir.Name.Equals("App", StringComparison.OrdinalIgnoreCase) && dir.Parent != null)
                    dir = dir.Parent;
                return Path.Combine(dir.FullName, "Brand");
            }
        }

        private static string ConfigPath
        {
            get { return Path.Combine(BrandDirectory, "brand.json"); }
        }

        /// <summary>
        /// Writes the default brand when there is none, then loads it. A file that can't be read
        /// leaves the defaults in force; nothing here throws.
        /// </summary>
        public static void EnsureDefault()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    Directory.CreateDirectory(BrandDirectory);
                    File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(new BrandConfig(), Formatting.Indented));
                }
                Config = JsonHelper.Deserialize<BrandConfig>(File.ReadAllText(ConfigPath)) ?? new BrandConfig();
            }
            catch
            {
                Config = new BrandConfig();
            }
        }

        /// <summary>Brand\logo.png, or null when there is no logo.</summary>
        public static string GetLogoPath()
        {
            var path = Path.Combine(BrandDirectory, "logo.png");
            return File.Exists(path) ? path : null;
        }

        /// <summary>The brand colour as "#RRGGBB" (or "#AARRGGBB"); the default when unset or malformed.</summary>
        public static string GetPrimaryColorHex()
        {
            var color = Config.PrimaryColor?.Trim();
            return color != null && Regex.IsMatch(color, "^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$") ? color : DefaultColor;
        }
    }
}
