using System;
using GrabAndClimbIt.Integrations.Valheim;
using KydlCore.Common;
using KydlCore.Core;

namespace GrabAndClimbIt.Bootstrap
{
  /// <summary>The shared services one mod instance builds once and hands to its features - the log-line sink, the game clock and the command dispatcher.</summary>
  internal sealed class DependencyRegistry
  {
    /// <summary>One instance's shared services.</summary>
    internal DependencyRegistry()
    {
      // Trace is set first because the dispatcher below is built with it.
      Trace = (line) => ModLog.Verbose(line);
      Clock = new GameClock();
      Commands = new CommandDispatcher(Trace);
    }
    /// <summary>The sink for log lines out of core code (the dispatcher's trace), written through KydlCore.Common.ModLog.</summary>
    internal Action<string> Trace { get; }
    /// <summary>The mod's clock and dispatcher.</summary>
    internal IClock Clock { get; }
    internal CommandDispatcher Commands { get; }
  }
}
