// What every test shares: one game folder for the run, the log the stand-ins print, and frames.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public static class TestHost
{
    private static readonly StringWriter output = new();

    public static readonly string Root = Path.Combine(Path.GetTempPath(), "mods-tests-" + Guid.NewGuid().ToString("N"));

    static TestHost()
    {
        Paths.SetRoot(Root);
        UnityEngine.Application.persistentDataPath = Path.Combine(Root, "data");
        Directory.CreateDirectory(UnityEngine.Application.persistentDataPath);
        Console.SetOut(output);
    }

    // What the game and the mods printed since the last ClearLog.
    public static string Log => output.ToString();

    public static void ClearLog() => output.GetStringBuilder().Clear();

    // For a game start inside a test: the loader's plug-in list is given back on Dispose, since
    // other tests read it.
    public static IDisposable KeepPluginInfos()
    {
        var kept = Chainloader.PluginInfos.ToList();
        return new Undo(() =>
        {
            Chainloader.PluginInfos.Clear();
            foreach (var kv in kept) Chainloader.PluginInfos[kv.Key] = kv.Value;
        });
    }

    public sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    public static void Seconds(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.02f) UnityEngine.Host.Frame(0.02f);
    }
}
