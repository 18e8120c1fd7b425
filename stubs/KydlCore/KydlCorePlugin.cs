// Stand-in for the maker's core library's plugin class, so that the loader loads it (and its GUID
// is there) before the mods that depend on it.
using BepInEx;

namespace KydlCore
{
    [BepInPlugin("com.kydldev.KydlCore", "KydlCore", "1.0.0")]
    public sealed class KydlCorePlugin : BaseUnityPlugin
    {
        private void Awake() => Logger.LogInfo("KydlCore ready: hub, network check, test lab support");
    }
}
