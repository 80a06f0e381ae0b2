using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RavenwoodRestorations.Tests;

/// <summary>The one world of this test process: the plugin loaded by the loader, the menu opened, a world started.</summary>
internal static class World
{
    public static readonly string GameDir = Directory.CreateTempSubdirectory("ravenwood-game").FullName;
    public static readonly Player Player;
    public static readonly FejdStartup Menu;

    static World()
    {
        Paths.GameRootPath = GameDir;
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "RavenwoodRestorations.dll"));
        Menu = GameStart.OpenMainMenu();
        Player = GameStart.StartWorld(0);
        Engine.Step();
    }

    public static void Start() { }

    public static GameObject Place(string prefab, float x = 0f, float y = 0f, float z = 0f)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, y, z), Quaternion.identity);
        Engine.Step();
        return go;
    }

    /// <summary>Steps the engine in real time until the condition holds, or the seconds have passed.</summary>
    public static bool StepUntil(Func<bool> condition, float seconds = 5f)
    {
        for (int i = 0; i < seconds * 50 && !condition(); i++)
        {
            System.Threading.Thread.Sleep(20);
            Engine.Step();
        }
        return condition();
    }

    public static void Step(float seconds, int steps = 1)
    {
        for (int i = 0; i < steps; i++) Engine.Step(seconds / steps);
    }
}

/// <summary>Every test runs in the world.</summary>
public abstract class WorldTest
{
    protected WorldTest() => World.Start();
}
