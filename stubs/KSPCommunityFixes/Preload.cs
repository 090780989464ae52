// Stand-in for the mod KSP Community Fixes (KSPCommunityFixes.dll): only its preloading of the
// expansions' archives, asked from its own add-on at the start, which logs whether the patch is applied
// and, when it is not, why. Applied, it reads the archives ahead.
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KSPCommunityFixes
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class Fixes : MonoBehaviour
    {
        void Start()
        {
            var patch = new Performance.ExpansionBundlePreload();
            if (!patch.CanApplyPatch(out string reason))
            {
                Debug.Log("[KSPCommunityFixes] Patch ExpansionBundlePreload not applied (" + reason + ")");
                return;
            }
            Debug.Log("[KSPCommunityFixes] Patch ExpansionBundlePreload applied");
            patch.Preload();
        }
    }
}

namespace KSPCommunityFixes.Performance
{
    public class ExpansionBundlePreload
    {
        private static string[] Archives()
        {
            var root = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "SquadExpansion");
            return Directory.Exists(root) ? Directory.GetFiles(root, "*.kspexpansion", SearchOption.AllDirectories) : new string[0];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool CanApplyPatch(out string reason)
        {
            reason = Archives().Length == 0 ? "no expansions are installed" : null;
            return reason == null;
        }

        internal void Preload()
        {
            long bytes = 0;
            var all = Archives();
            foreach (var archive in all) bytes += File.ReadAllBytes(archive).Length;
            Debug.Log("[KSPCommunityFixes] ExpansionBundlePreload: " + all.Length + " expansion archives read ahead (" + bytes + " bytes)");
        }
    }
}
