using System.IO;
using BepInEx;
using GrabAndClimbIt.Bootstrap;
using GrabAndClimbIt.Configuration;
using GrabAndClimbIt.Core;
using GrabAndClimbIt.Ui;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt
{
  /// <summary>The mod's start: the loader creates it, Awake binds the settings and installs the features, OnDestroy takes them down.</summary>
  [BepInPlugin(Core.PluginInfo.GUID, Core.PluginInfo.NAME, Core.PluginInfo.VERSION)]
  [BepInDependency("com.kydldev.KydlCore")]
  public sealed class Plugin : BaseUnityPlugin
  {
    private const string BundleName = "grabandclimbit";

    private Harmony? _harmony;

    /// <summary>The mod's asset bundle (the climb clip and path), beside the plugin's DLL; null when it is missing.</summary>
    internal static AssetBundle? Bundle { get; private set; }

    private void Awake()
    {
      // The debug switch is read on every line, so a later change of the setting applies at once.
      RuleLog.Sink = ModLog.Verbose;
      RuleLog.DebugOn = () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value;
      ModLog.Init(Logger, RuleLog.DebugOn);
      ModSettings.Bind(Config);
      Loc.Add(UiText.En);
      ModSync.Start();
      Bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", BundleName));
      var installed = new ModInstaller(Config).Install();
      // Enable Mod switches the whole mod while playing, so a change re-applies the features.
      ModSettings.EnableMod.SettingChanged += (_, _) => ModInstaller.Current?.Refresh();
      _harmony = new Harmony(Core.PluginInfo.GUID);
      _harmony.PatchAll(typeof(Plugin).Assembly);
      ModLog.Verbose($"Plugin: {Core.PluginInfo.NAME} {Core.PluginInfo.VERSION} started - bundle {(Bundle != null ? "loaded" : "<none>")}, install {installed}");
    }

    private void OnDestroy()
    {
      var uninstalled = ModInstaller.Current?.Uninstall();
      _harmony?.UnpatchAll(Core.PluginInfo.GUID);
      Bundle?.Unload(false);
      Bundle = null;
      ModLog.Verbose($"Plugin: stopped - uninstall {uninstalled?.ToString() ?? "<not installed>"}, patches undone");
    }
  }
}
