// Stand-in for the maker's core library, parts KydlCore.Features.Hub.Contracts (the hub menu's mod
// titles and tabs) and KydlCore.Features.Diagnostics.Contracts (the flight recorder's tracked facts).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace KydlCore.Features.Hub.Contracts
{
    public sealed class KyTab
    {
        internal KyTab(string guid, string id, string title, Func<IEnumerable<string>> content, int order)
        {
            Guid = guid;
            Id = id;
            Title = title;
            Content = content;
            Order = order;
        }

        public string Guid { get; }
        public string Id { get; }
        public string Title { get; }
        public Func<IEnumerable<string>> Content { get; }
        public int Order { get; }
    }

    public static class KyHub
    {
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
        private static readonly List<KyTab> Tabs = new List<KyTab>();

        public static IReadOnlyDictionary<string, string> ModTitles => Titles;

        public static void SetModTitle(string guid, string title, string icon) => Titles[guid] = title;

        /// <summary>Adds a tab to a mod's page; a tab of the same id is replaced.</summary>
        public static KyTab AddTab(string guid, string id, string title, Func<IEnumerable<string>> content, int order)
        {
            RemoveTab(guid, id);
            var tab = new KyTab(guid, id, title, content, order);
            Tabs.Add(tab);
            return tab;
        }

        public static bool RemoveTab(string guid, string id) => Tabs.RemoveAll(t => t.Guid == guid && t.Id == id) > 0;

        public static bool HasTab(string guid, string id) => Tabs.Any(t => t.Guid == guid && t.Id == id);

        /// <summary>A mod's tabs, lowest order first.</summary>
        public static IEnumerable<KyTab> TabsOf(string guid) => Tabs.Where(t => t.Guid == guid).OrderBy(t => t.Order);

        /// <summary>The settings list of a config file, highest ConfigurationManagerAttributes.Order first, each with its value.</summary>
        public static List<string> ConfigEntries(ConfigFile config) => config.Select(e => e.Value)
            .OrderByDescending(Order)
            .Select(e => $"[{e.Definition.Section}] {e.Definition.Key} = {e.GetSerializedValue()}")
            .ToList();

        private static int Order(ConfigEntryBase entry) => entry.Description.Tags
            .Select(tag => tag?.GetType().GetProperty("Order")?.GetValue(tag) as int?)
            .FirstOrDefault(o => o.HasValue) ?? 0;
    }
}

namespace KydlCore.Features.Diagnostics.Contracts
{
    public static class FlightRecorder
    {
        private static readonly List<(object Owner, string Label, Func<string> Facts)> Tracked = new List<(object, string, Func<string>)>();

        /// <summary>Tracks an owner's facts under a label; a second call for the same owner and label replaces the first.</summary>
        public static void Track(object owner, string label, Func<string> facts)
        {
            Tracked.RemoveAll(t => ReferenceEquals(t.Owner, owner) && t.Label == label);
            Tracked.Add((owner, label, facts));
        }

        /// <summary>The tracked facts of the owners still alive, one line each.</summary>
        public static IEnumerable<string> Report()
        {
            Tracked.RemoveAll(t => t.Owner is UnityEngine.Object o && o == null);
            return Tracked.Select(t => $"{t.Label}: {t.Facts()}").ToList();
        }
    }
}
