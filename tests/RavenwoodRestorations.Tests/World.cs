using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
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
    public static readonly int Port = FreePort();

    static World()
    {
        Paths.GameRootPath = GameDir;
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "RavenwoodRestorations.dll"));
        Menu = GameStart.OpenMainMenu();
        Player = GameStart.StartWorld(Port);
        Engine.Step();
    }

    public static void Start() { }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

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

    /// <summary>This world joins a server as a client, until it leaves.</summary>
    public static void Join(int port)
    {
        ZNet.instance.Connect("127.0.0.1", port);
        Assert.True(StepUntil(() => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected));
        StepUntil(() => false, 0.3f);
    }

    public static void Leave()
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray()) ZNet.instance.Disconnect(peer);
        ZNet.instance.m_isServer = true;
    }

    /// <summary>An item as the game makes one: its prefab spawned into the world.</summary>
    public static ItemDrop.ItemData Item(string prefab, int stack = 1)
    {
        GameObject drop = Object.Instantiate(ObjectDB.instance.GetItemPrefab(prefab));
        ItemDrop.ItemData item = drop.GetComponent<ItemDrop>().m_itemData;
        item.m_stack = stack;
        Object.Destroy(drop);
        return item;
    }

    /// <summary>What the action prints to the console; the action can read it as it goes.</summary>
    public static string Capture(Action<StringWriter> action)
    {
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try { action(log); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    public static ZPackage Strings(params string[] values)
    {
        var pkg = new ZPackage();
        foreach (string value in values) pkg.Write(value);
        return pkg;
    }

    /// <summary>A bare server in this process, and a client host that joins it: the server's end of the connection.</summary>
    public static ZRpc ServeOneClient(out HostProcess client)
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        client = new HostProcess("--connect", $"127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}");
        var rpc = new ZRpc(new ZSocket(listener.AcceptTcpClient()));
        listener.Stop();
        return rpc;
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

/// <summary>Another game on this machine: the host started as a process of its own, in a game folder of its own.</summary>
internal sealed class HostProcess : IDisposable
{
    private readonly Process m_process;
    private readonly StringBuilder m_output = new();
    public readonly string GameDir = Directory.CreateTempSubdirectory("ravenwood-host").FullName;

    public HostProcess(params string[] args) : this(null, args) { }

    /// <summary>A host whose settings file starts with the text given.</summary>
    public HostProcess(string settings, string[] args)
    {
        if (settings != null)
        {
            Directory.CreateDirectory(Path.Combine(GameDir, "BepInEx", "config"));
            File.WriteAllText(ConfigFile, settings);
        }

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.ArgumentList.Add("--game-dir");
        start.ArgumentList.Add(GameDir);
        m_process = new Process { StartInfo = start };
        m_process.OutputDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_process.ErrorDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_process.Start();
        m_process.BeginOutputReadLine();
        m_process.BeginErrorReadLine();
    }

    public string ConfigFile => Path.Combine(GameDir, "BepInEx", "config", "Renberex.RavenwoodRestorations.cfg");

    public string Output { get { lock (m_output) return m_output.ToString(); } }

    /// <summary>Steps this world until the host has printed the text.</summary>
    public bool WaitFor(string text) => World.StepUntil(() => Output.Contains(text), 20f);

    public void Dispose()
    {
        if (!m_process.HasExited) m_process.Kill();
        m_process.WaitForExit();
    }
}
