using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads parts through the Chainloader stand-in, as the host does, with their config files in a
// folder of the test's own, and keeps their log; when done, removes the patches and the scene.
public abstract class PartTest : IDisposable, ILogListener
{
    protected readonly List<LogEventArgs> Log = new List<LogEventArgs>();
    readonly string configFolder = Path.Combine(Path.GetTempPath(), "parts-" + Guid.NewGuid().ToString("N"));

    protected PartTest()
    {
        Paths.ConfigPath = configFolder;
        BepInEx.Logging.Logger.Listeners.Add(this);
    }

    // cfg: the text of the plug-in's config file, as a user would edit it before the start.
    protected T Load<T>(string cfg = null, params Assembly[] others) where T : BaseUnityPlugin
    {
        string guid = typeof(T).GetCustomAttribute<BepInPlugin>().GUID;
        Directory.CreateDirectory(configFolder);
        if (cfg != null) File.WriteAllText(Path.Combine(configFolder, guid + ".cfg"), cfg);
        Chainloader.Start(others.Prepend(typeof(T).Assembly));
        return (T)Chainloader.PluginInfos[guid].Instance;
    }

    protected IEnumerable<string> Lines(LogLevel level) => Log.Where(e => e.Level == level).Select(e => e.Data.ToString());

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs);

    public virtual void Dispose()
    {
        new Harmony("tests").UnpatchAll();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        Chainloader.PluginInfos.Clear();
        EngineLoop.Clear();
        RoR2Application.onLoad = null;
        Directory.Delete(configFolder, true);
    }
}

public class LoadTests : PartTest
{
    [Fact]
    public void EveryPartLoadsWritesItsConfigAndLogsNoWarning()
    {
        var parts = typeof(PartTest).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(a => a.Key == "Part").Select(a => Assembly.Load(a.Value)).ToList();
        var loaded = Chainloader.Start(parts);
        Assert.DoesNotContain(Log, e => e.Level <= LogLevel.Warning);
        // The catalogs are empty here, so a part may warn at load that the game content it
        // changes is missing (007 does); none may fail.
        RoR2Application.onLoad?.Invoke();
        EngineLoop.Run(10);
        Assert.Equal(parts.Count, loaded.Count);
        // BepInEx writes a config file once a setting is bound; 001 and 019 bind none.
        Assert.All(loaded.Where(p => p.Metadata.GUID != "custom.NoSonorousWhispers" && p.Metadata.GUID != "custom.SaveSlots"),
            p => Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, p.Metadata.GUID + ".cfg"))));
        Assert.DoesNotContain(Log, e => e.Level <= LogLevel.Error);
    }
}
