// One run of the example host: a small world (flat ground on the terrain layer with its top at
// y 0, a main camera, the game's net scene and zone system), the plugins loaded through the
// loader's stand-in, and the local player at the origin facing +z. Run takes one command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GrabAndClimbIt.Features.LedgeClimb.Infrastructure;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Each session is a log listener from its constructor until Dispose, so every line logged in
    /// between, by the loader or by a plugin, lands in Log and goes to the print callback.
    /// </summary>
    public sealed class Session : IDisposable, ILogListener
    {
        /// <summary>
        /// One frame is a sixtieth of a second, so 'tick 60' advances the world by one simulated
        /// second.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly Action<string> _print;
        /// <summary>
        /// Counts the boxes made so far and names each one; the ground is made first, so it is 'box
        /// 0' and the first box command makes 'box 1'.
        /// </summary>
        private int _boxes;

        public Session(string root, Action<string> print = null)
        {
            _print = print ?? (_ => { });
            // Destroys whatever objects and frame state an earlier session left in the static
            // engine loop, so each session starts from an empty scene.
            EngineLoop.Reset();
            GameButtons.Hold("Forward", false);
            // Must come before the plugins load, because each plugin's constructor places its
            // config file under Paths.ConfigPath, which is root/BepInEx/config/GUID.cfg here.
            Paths.SetGameRootPath(root);
            // Added before Chainloader.Start so that the loader's own lines, and whatever the
            // plugins log while starting, are kept.
            BepInEx.Logging.Logger.Listeners.Add(this);
            // Centred at y -0.5 with a height of 1, the ground spans y -1 to 0, and -500 to 500 on
            // x and z.
            MakeBox(new Vector3(0f, -0.5f, 0f), new Vector3(1000f, 1f, 1000f), Quaternion.identity, "terrain");
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 2f, -4f);
            var net = new GameObject("_NetScene");
            net.AddComponent<ZNetScene>();
            net.AddComponent<ZoneSystem>();
            WorldGenerator.instance = new WorldGenerator();
            // The loader clears PluginInfos first, so a later session never sees the plugin
            // records of an earlier one.
            Chainloader.Start(new[] { typeof(KydlCore.KydlCorePlugin).Assembly, typeof(GrabAndClimbIt.Plugin).Assembly });
            Player = Player.SpawnLocal("Tester", Vector3.zero);
        }

        public List<string> Log { get; } = new List<string>();
        public Player Player { get; }
        public bool Ended { get; private set; }

        public void LogEvent(object sender, LogEventArgs e)
        {
            Log.Add(e.ToString());
            _print(e.ToString());
        }

        /// <summary>Runs one command line and returns what it answers.</summary>
        public string Run(string line)
        {
            // Words are split on spaces with the empty pieces dropped, so 'tick   5' gives 'tick'
            // and '5'; command names must match exactly, case included.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            // Only a FormatException, which the number parsers below raise on bad text, becomes an
            // answer; any other exception reaches the caller.
            try
            {
                switch (w[0])
                {
                    case "box": return Box(w);
                    case "walk": GameButtons.Hold("Forward", true); return "walking";
                    case "stop": GameButtons.Hold("Forward", false); return "stopped";
                    case "jump": GameButtons.Press("Jump", 1); return "jump pressed";
                    case "tick": return Tick(w.Length > 1 ? int.Parse(w[1], Invariant) : 1);
                    case "flag": return Flag(w);
                    case "set": return Set(w);
                    case "state": return State();
                    case "hub": return Hub();
                    case "quit": Dispose(); return "bye";
                    // Any other word that begins with 'GrabAndClimbIt.' is taken as a test hook
                    // name, so no hook needs a case of its own here.
                    default: return w[0].StartsWith("GrabAndClimbIt.") ? Hook(w) : "unknown command: " + w[0];
                }
            }
            catch (FormatException e)
            {
                return "bad argument: " + e.Message;
            }
        }

        private string Box(string[] w)
        {
            // Seven words give the position and size. A rotation needs words 7 to 9, and a layer
            // can only follow a rotation, so 'box 0 1 5 2 2 2 0 45 0 terrain' is eleven words.
            if (w.Length < 7) return "usage: box X Y Z SX SY SZ [RX RY RZ [LAYER]]";
            // Reads word i with the invariant culture, so '1.5' parses on every machine; text that
            // is not a number throws a FormatException, which Run answers.
            float F(int i) => float.Parse(w[i], Invariant);
            Quaternion rot = w.Length >= 10 ? Quaternion.Euler(F(7), F(8), F(9)) : Quaternion.identity;
            string layer = w.Length >= 11 ? w[10] : "piece";
            if (LayerMask.NameToLayer(layer) < 0) return "unknown layer: " + layer;
            GameObject box = MakeBox(new Vector3(F(1), F(2), F(3)), new Vector3(F(4), F(5), F(6)), rot, layer);
            return $"{box.name} at {box.transform.position} size {box.transform.localScale} on {layer}";
        }

        private GameObject MakeBox(Vector3 centre, Vector3 size, Quaternion rotation, string layer)
        {
            var box = new GameObject("box " + _boxes++) { layer = LayerMask.NameToLayer(layer) };
            box.transform.position = centre;
            box.transform.rotation = rotation;
            box.transform.localScale = size;
            box.AddComponent<BoxCollider>();
            box.AddComponent<MeshRenderer>();
            return box;
        }

        private string Tick(int frames)
        {
            // Each frame advances the engine by FrameSeconds; a count of zero or less runs no
            // frame but still reports the state.
            for (int i = 0; i < frames; i++) EngineLoop.Tick(FrameSeconds);
            return $"tick {frames}: feet {Player.transform.position}, on ground {Player.IsOnGround()}, climbing {ClimbController.Active != null}";
        }

        private string Flag(string[] w)
        {
            if (w.Length < 3 || !Character.FlagNames.Contains(w[1]) || (w[2] != "on" && w[2] != "off"))
                return "usage: flag NAME on|off, NAME one of " + string.Join(", ", Character.FlagNames);
            if (w[2] == "on") Player.Flags.Add(w[1]);
            else Player.Flags.Remove(w[1]);
            return $"{w[1]} {w[2]}";
        }

        /// <summary>Changes a setting as a settings window would; the key may hold spaces.</summary>
        private string Set(string[] w)
        {
            if (w.Length < 4) return "usage: set SECTION KEY VALUE";
            // The section is word 1 and the value is the last word, so neither may hold spaces.
            // The words in between are joined with single spaces, so 'set General Max reach 1.2'
            // sets the key 'Max reach' in [General].
            string key = string.Join(" ", w.Skip(2).Take(w.Length - 3));
            // Searches every loaded plugin's entries and stops at the first match, so a section
            // and key that two plugins share change only in the first.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> e in info.Instance.Config)
                {
                    if (e.Key.Section != w[1] || e.Key.Key != key) continue;
                    // Goes through the entry's BoxedValue, so a changed value saves the file and
                    // raises SettingChanged.
                    e.Value.SetSerializedValue(w[^1]);
                    // The value is read back, so text that does not parse as the setting's type
                    // answers with the value the entry kept.
                    return $"[{w[1]}] {key} = {e.Value.GetSerializedValue()}";
                }
            return $"no setting [{w[1]}] {key}";
        }

        private string State()
        {
            var lines = new List<string>
            {
                $"feet {Player.transform.position}, on ground {Player.IsOnGround()}, climbing {ClimbController.Active != null}, " +
                $"kinematic {Player.GetComponent<Rigidbody>().isKinematic}, hand items shown {Player.HandItemsShown}",
                "last decision: " + LedgeClimbFeature.LastDecision,
                "last climb: " + ClimbController.LastResult,
            };
            lines.AddRange(FlightRecorder.Report().Select(f => "tracked " + f));
            return string.Join("\n", lines);
        }

        private static string Hub()
        {
            var lines = new List<string>();
            foreach (KeyValuePair<string, string> mod in KyHub.ModTitles)
            {
                lines.Add($"{mod.Value} ({mod.Key})");
                foreach (KyTab tab in KyHub.TabsOf(mod.Key))
                {
                    lines.Add($"  tab {tab.Title}:");
                    lines.AddRange(tab.Content().Select(c => "    " + c));
                }
            }
            return lines.Count > 0 ? string.Join("\n", lines) : "the hub is empty";
        }

        /// <summary>A test hook by its [TestHook] name, its arguments by position, the rest at their defaults.</summary>
        private static string Hook(string[] w)
        {
            // Looks through every static method, public or not, of every type in the distinct
            // assemblies of the loaded plugins, and takes the first whose TestHook name equals the
            // whole command word.
            MethodInfo hook = Chainloader.PluginInfos.Values.Select(i => i.Instance.GetType().Assembly).Distinct()
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<TestHookAttribute>()?.Name == w[0]);
            if (hook == null) return "unknown hook: " + w[0];
            ParameterInfo[] ps = hook.GetParameters();
            if (w.Length - 1 > ps.Length) return $"{w[0]} takes {ps.Length} argument(s)";
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                // Each word is converted to its parameter's type with the invariant culture; a
                // hook taking (float height, bool log = false), given one word '2.5', is called
                // with 2.5 and false.
                if (i + 1 < w.Length) args[i] = Convert.ChangeType(w[i + 1], ps[i].ParameterType, Invariant);
                else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                else return $"{w[0]}: missing argument '{ps[i].Name}'";
            }
            try
            {
                // Invoke gives null for a void method, so a void hook also answers '<null>'.
                return hook.Invoke(null, args)?.ToString() ?? "<null>";
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps any exception the hook throws; the answer names the inner
                // exception and gives its message.
                return $"{w[0]} failed: {e.InnerException?.GetType().Name}: {e.InnerException?.Message}";
            }
        }

        /// <summary>Destroys the plugins (their OnDestroy runs) and the world.</summary>
        public void Dispose()
        {
            if (Ended) return;
            Ended = true;
            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            // Then every remaining object is destroyed, the ground, camera and player included,
            // and the engine's frame state is cleared.
            EngineLoop.Reset();
            // Removed last, so lines that the plugins log while shutting down still reach Log.
            BepInEx.Logging.Logger.Listeners.Remove(this);
        }
    }
}
