namespace GrabAndClimbIt.Core
{
  /// <summary>The mod's architecture version and tag.</summary>
  internal static class Architecture
  {
    internal const int Version = 1;
    /// <summary>
    /// The V1 at the end of Tag matches Version = 1 above.
    /// </summary>
    internal static readonly string Tag = "GrabAndClimbIt-KYDL-SPEC-V1";
  }
}
