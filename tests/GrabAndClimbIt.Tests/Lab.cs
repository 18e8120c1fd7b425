using System;
using System.IO;
using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
using Host;

namespace GrabAndClimbIt.Tests
{
    /// <summary>Starts the example host's world in a new game folder, the plugins loaded through the loader's stand-in.</summary>
    internal static class Lab
    {
        internal const string ConfigName = "com.velvemex.GrabAndClimbIt.cfg";

        internal static Session Start(string config = null)
        {
            string root = Root = Path.Combine(Path.GetTempPath(), "grabandclimbit-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            if (config != null) File.WriteAllText(ConfigPath(root), config);
            var session = new Session(root);
            session.Do("GrabAndClimbIt.clearDecision", "tick 2");
            return session;
        }

        /// <summary>The game folder of the last start.</summary>
        internal static string Root { get; private set; }

        internal static string ConfigPath(string root) => Path.Combine(root, "BepInEx", "config", ConfigName);

        /// <summary>Runs the commands in order and returns the last answer.</summary>
        internal static string Do(this Session session, params string[] lines)
        {
            string answer = "";
            foreach (string line in lines) answer = session.Run(line);
            return answer;
        }

        internal static string Decision => LedgeClimbFeature.LastDecision;
    }
}
