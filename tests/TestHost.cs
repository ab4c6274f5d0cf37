// What every test shares: one game folder for the run, the log the stand-ins print, and frames.
using System;
using System.IO;
using BepInEx;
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

    public static void Seconds(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.02f) UnityEngine.Host.Frame(0.02f);
    }
}
