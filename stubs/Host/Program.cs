// The start, a stand-in for the game with BepInEx: loads every part's plug-in through the
// Chainloader stand-in (and the other mods' stand-ins named on the command line), loads the game's
// content from the plug-ins' providers, builds the rule catalog, raises RoR2Application.onLoad, runs
// some frames and exits. The log is printed as it goes.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        Console.WriteLine("Config folder: " + Paths.ConfigPath);
        var names = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(a => a.Key == "Part").Select(a => a.Value).Concat(args);
        var loaded = Chainloader.Start(names.Select(Assembly.Load).ToList());
        RoR2.ContentManagement.ContentManager.LoadContent();
        RuleCatalog.Init();
        RoR2Application.onLoad?.Invoke();
        EngineLoop.Run(60);
        Console.WriteLine($"{loaded.Count} plug-ins loaded: " + string.Join(", ", loaded));
        return 0;
    }
}
