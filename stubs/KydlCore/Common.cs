// Stand-in for the maker's core library, part KydlCore.Common: the mod's log (ModLog, through a
// BepInEx log source, detailed lines only while the debug switch is on), tunables, config
// helpers, localisation, and the test-lab support the mod's hooks use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace KydlCore.Common
{
    public static class ModLog
    {
        private static readonly Dictionary<string, long> LastWritten = new Dictionary<string, long>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static ManualLogSource s_source = BepInEx.Logging.Logger.CreateLogSource("KydlCore");
        private static Func<bool> s_debugOn;

        /// <summary>Points the log at a mod's log source and its debug switch.</summary>
        public static void Init(ManualLogSource source, Func<bool> debugOn)
        {
            s_source = source ?? s_source;
            s_debugOn = debugOn;
        }

        private static bool DebugOn => s_debugOn != null && s_debugOn();

        public static void Info(string line) => s_source.LogInfo(line);
        public static void Warn(string line) => s_source.LogWarning(line);
        public static void Error(string line) => s_source.LogError(line);

        public static void Verbose(string line)
        {
            if (DebugOn) s_source.LogDebug(line);
        }

        /// <summary>True when Every would write a line under this key now.</summary>
        public static bool IsDue(string key, double seconds)
        {
            if (!DebugOn) return false;
            lock (LastWritten)
                return !LastWritten.TryGetValue(key, out long last) || Clock.ElapsedMilliseconds - last >= seconds * 1000d;
        }

        /// <summary>A detailed line at most once per key and interval.</summary>
        public static bool Every(string key, double seconds, string line)
        {
            if (!IsDue(key, seconds)) return false;
            lock (LastWritten) LastWritten[key] = Clock.ElapsedMilliseconds;
            s_source.LogDebug(line);
            return true;
        }

        public static void State(string what, string from, string to, string detail) => Info($"{what}: {from} -> {to} ({detail})");

        public static void Decision(string what, string outcome, string facts) => Info($"{what}: {outcome} - {facts}");

        public static void CheckRange(string what, float value, float min, float max, string unit)
        {
            string line = $"{what}: {F(value)}{unit} (range {F(min)}..{F(max)}{unit})";
            if (value >= min && value <= max) Info(line + " CHECK OK");
            else Warn(line + " CHECK OFF");
        }

        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>A tuning value with its range; it holds the default, put into the range.</summary>
    public sealed class Tunable<T> where T : IComparable<T>
    {
        public Tunable(string section, string key, T defaultValue, T min, T max, string description)
        {
            Value = defaultValue.CompareTo(min) < 0 ? min : defaultValue.CompareTo(max) > 0 ? max : defaultValue;
        }

        public T Value { get; }
    }

    public static class ConfigTools
    {
        /// <summary>The file's saved values (raw text), taken before anything binds them.</summary>
        public static Dictionary<ConfigDefinition, string> Capture(ConfigFile config) =>
            new Dictionary<ConfigDefinition, string>(config.OrphanedEntries);

        /// <summary>A bound number whose saved text had a decimal comma takes that number, read with a point.</summary>
        public static int ApplyCommaFix(ConfigFile config, Dictionary<ConfigDefinition, string> captured)
        {
            int fixedCount = 0;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> e in config)
            {
                Type t = e.Value.SettingType;
                if ((t != typeof(float) && t != typeof(double)) || !captured.TryGetValue(e.Key, out string text) || !text.Contains(',')) continue;
                if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) continue;
                e.Value.BoxedValue = Convert.ChangeType(number, t, CultureInfo.InvariantCulture);
                fixedCount++;
            }
            return fixedCount;
        }

        /// <summary>Drops the saved values that no entry binds from the file.</summary>
        public static int DropRemoved(ConfigFile config)
        {
            int dropped = config.OrphanedEntries.Count;
            config.OrphanedEntries.Clear();
            if (dropped > 0) config.Save();
            return dropped;
        }
    }

    public static class Loc
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        /// <summary>Registers a mod's strings (key -> text).</summary>
        public static void Add(IDictionary<string, string> texts)
        {
            foreach (KeyValuePair<string, string> t in texts) Texts[t.Key] = t.Value;
        }

        public static string T(string key) => Texts.TryGetValue(key, out string text) ? text : key;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHookAttribute : Attribute
    {
        public TestHookAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public static class TestLabSupport
    {
        /// <summary>Runs each static string method of the type as a test: PASS, FAIL or SKIP, a throw being a failure.</summary>
        public static string RunInGameTests(Type type, bool log)
        {
            var lines = new List<string>();
            int pass = 0, fail = 0, skip = 0;
            MethodInfo[] tests = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0).OrderBy(m => m.MetadataToken).ToArray();
            foreach (MethodInfo m in tests)
            {
                string result;
                try { result = (string)m.Invoke(null, null) ?? "FAIL: no result"; }
                catch (TargetInvocationException e) { result = $"FAIL: threw {e.InnerException?.GetType().Name}: {e.InnerException?.Message}"; }
                if (result.StartsWith("PASS", StringComparison.Ordinal)) pass++;
                else if (result.StartsWith("SKIP", StringComparison.Ordinal)) skip++;
                else fail++;
                string line = $"{m.Name}: {result}";
                lines.Add(line);
                if (log) ModLog.Info("TestLab: " + line);
            }
            string sum = $"{type.Name}: {pass} pass, {fail} fail, {skip} skip of {tests.Length}";
            if (log) ModLog.Info("TestLab: " + sum);
            lines.Add(sum);
            return string.Join("\n", lines);
        }
    }

    public static class TestArena
    {
        /// <summary>The arena: an open spot of the world, away from the spawn.</summary>
        public static readonly Vector3 Spot = new Vector3(0f, 0f, 100f);

        /// <summary>Stands the local player on the ground at the arena, facing +z.</summary>
        public static string MovePlayer()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no player";
            int ground = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            if (!Physics.Raycast(Spot + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, ground, QueryTriggerInteraction.Ignore))
                return "no ground at the arena " + Spot.ToString("F1");
            p.transform.position = hit.point;
            p.transform.rotation = Quaternion.identity;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null) body.linearVelocity = Vector3.zero;
            p.SetLookDir(Vector3.forward, 0f);
            return "player at the arena " + hit.point.ToString("F1");
        }
    }
}
