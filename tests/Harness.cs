// Test helpers: the tests start the same scenes as the example (its declarations and inspector
// edits) through the stand-in's host. They share one stand-in world, so they never run in parallel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Harness
{
    private static readonly string Prefs = Path.Combine(Path.GetTempPath(), $"game-tests-{Environment.ProcessId}.prefs");

    /// <summary>Starts play in a scene with fresh settings and inspector edits
    /// ("TestMode.testMode=true"), then runs its first frame.</summary>
    public static void Start(string scene, params string[] settings)
    {
        Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", Prefs);
        File.Delete(Prefs);
        Host.Echo = false;
        Scenes.Play(scene, settings);
        Host.Frame();
    }

    /// <summary>SampleScene in test mode with the tutorial and the zone timer as given.</summary>
    public static void StartTestMode(params string[] settings)
    {
        var all = new List<string> { "TestMode.testMode=true" };
        all.AddRange(settings);
        Start(Scenes.Game, all.ToArray());
    }

    public static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();

    /// <summary>A private field's value, for state a job leaves no public trace of.</summary>
    public static T Get<T>(object target, string field)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (info != null) return (T)info.GetValue(target);
        }
        throw new ArgumentException($"{target.GetType().Name} has no field {field}");
    }

    /// <summary>Runs frames until the condition holds, failing the test if it never does.</summary>
    public static void RunUntil(Func<bool> condition, float maxSeconds, string what)
        => Assert.True(Host.RunUntil(condition, maxSeconds), $"not within {maxSeconds} s: {what}");

    /// <summary>The errors and exceptions logged since play started.</summary>
    public static List<string> Errors()
        => Host.Log.FindAll(line => line.Contains("] Error: ") || line.Contains("] Exception: "));

    public static void NoErrors() => Assert.Empty(Errors());

    public static bool Shows(string text) => Host.ScreenLines().Exists(line => line.Contains(text));
}
