using System;

namespace Lornetia.Shared.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// True only when the remote "x.y.z" is newer than the local one. Parts compare as
        /// numbers (2.0.10 is newer than 2.0.9) and a missing part counts as 0. An empty version
        /// on either side never asks for an update.
        /// </summary>
        public static bool NeedUpdate(string localVersion, string remoteVersion)
        {
            if (string.IsNullOrWhiteSpace(localVersion) || string.IsNullOrWhiteSpace(remoteVersion))
                return false;

            var local = localVersion.Trim().Split('.');
            var remote = remoteVersion.Trim().Split('.');
            for (int i = 0; i < Math.Max(local.Length, remote.Length); i++)
            {
                int l = i < local.Length && int.TryParse(local[i], out var lv) ? lv : 0;
                int r = i < remote.Length && int.TryParse(remote[i], out var rv) ? rv : 0;
                if (r != l) return r > l;
            }
            return false;
        }
    }
}
