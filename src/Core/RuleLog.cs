using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GrabAndClimbIt.Core
{
  /// <summary>Rate-limited debug lines: written to the sink only while the debug switch is on, each key at most once per interval.</summary>
  public static class RuleLog
  {
    internal const double StatusSeconds = 2d;
    internal const double DetailSeconds = 5d;
    internal const double FrameSeconds = 0.5;
    internal const double FastFrameSeconds = 0.25;
    internal const int MaxShownLength = 160;
    internal const float CentimetresPerMetre = 100f;
    private const double MillisecondsPerSecond = 1000d;

    /// <summary>Where the lines go.</summary>
    public static Action<string>? Sink { get; set; }
    /// <summary>Whether the debug log is switched on.</summary>
    public static Func<bool>? DebugOn { get; set; }

    /// <summary>
    /// Sink and DebugOn must both be set. Until then every line is dropped and Due returns false.
    /// </summary>
    public static bool On => Sink != null && DebugOn != null && DebugOn();

    public static bool IsOn()
    {
      return On;
    }

    /// <summary>Would a line under this key be written now?</summary>
    public static bool Due(string key, double seconds)
    {
      var due = On;
      if (due)
      {
        lock (LastWritten)
        {
          // A key never written is due. Due only reads the stamp; only Every records one.
          due = !LastWritten.TryGetValue(key, out var last) || Clock.ElapsedMilliseconds - last >= seconds * MillisecondsPerSecond;
        }
      }
      return due;
    }

    public static void Verbose(string message)
    {
      if (On) Sink!(message);
    }

    /// <summary>Writes the line when the key's interval has passed; true when written.</summary>
    public static bool Every(string key, double seconds, string message)
    {
      if (!On) return false;
      // The sink runs outside the lock, so a slow sink does not hold up other keys. The key is
      // stamped even if the sink then throws.
      var now = Clock.ElapsedMilliseconds;
      lock (LastWritten)
      {
        // Example: 2 s is 2000 ms, so a key written at 10000 ms is skipped until 12000 ms.
        if (LastWritten.TryGetValue(key, out var last) && now - last < seconds * MillisecondsPerSecond) return false;
        LastWritten[key] = now;
      }
      Sink!(message);
      return true;
    }

    /// <summary>A value as one short log line.</summary>
    public static string Shown(object? value)
    {
      var text = value == null ? "null" : value.ToString();
      // Line breaks become " | " so one value stays on one log line.
      text = text.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ").Replace("CHECK OFF", "CHECK_OFF");
      // Example: a 200-char text keeps its first 160 chars and ends with "... (200 chars)".
      if (text.Length > MaxShownLength) return text.Substring(0, MaxShownLength) + "... (" + text.Length + " chars)";
      return text;
    }

    private static readonly Dictionary<string, long> LastWritten = new Dictionary<string, long>();
    /// <summary>
    /// Stopwatch time only moves forward, so wall-clock changes do not shift the intervals.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
  }
}
