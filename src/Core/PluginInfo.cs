namespace GrabAndClimbIt.Core
{
  /// <summary>The mod's identity: the GUID the loader, the hub and the network check know it by, its name and version.</summary>
  internal static class PluginInfo
  {
    internal const string GUID = "com.velvemex.GrabAndClimbIt";
    internal const string NAME = "GrabAndClimbIt";
    internal const string VERSION = "1.0.0";
  }
}
