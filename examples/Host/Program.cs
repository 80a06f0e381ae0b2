// The host: loads the plugin through the loader stand-in, opens the main menu, starts a world and steps the engine
// until it is stopped (Ctrl+C) or for the seconds given.
// Options: --server PORT | --connect HOST:PORT, --seconds N, --game-dir DIR, --no-plugins
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

// Reads the options, loads plugins and starts a world, then steps the engine until the stop flag
// (set by the SIGINT and SIGTERM handlers) or the time limit ends the loop, and finally destroys
// the network object and each loaded plugin. Option gives the argument after the first occurrence
// of the name, or null when the name is absent or last: for "--seconds 5" it gives "5".
string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
// Set before plugins load, since each plugin's config file goes under this root.
if (Option("--game-dir") is { } dir) Paths.GameRootPath = Path.GetFullPath(dir);
List<BaseUnityPlugin> plugins = args.Contains("--no-plugins") ? new()
    : Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "RavenwoodRestorations.dll"));
FejdStartup menu = GameStart.OpenMainMenu();
string[] connect = Option("--connect")?.Split(':');
// Without --server the port is 0. "--connect host:2456" gives host "host" and port 2456. Without
// --connect the host is null and the port 0.
GameStart.StartWorld(int.Parse(Option("--server") ?? "0"), connect?[0], connect == null ? 0 : int.Parse(connect[1]));
PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
Console.WriteLine($"World started: {ObjectDB.instance.m_items.Count} items, {ObjectDB.instance.m_recipes.Count} recipes, " +
                  $"{hammer.m_pieces.Count} hammer pieces");

// Setting Cancel keeps the signal from ending the process, so the loop sees the flag and the
// teardown below still runs.
bool stop = false;
using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop = true; });
using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop = true; });
double seconds = double.Parse(Option("--seconds") ?? "Infinity");
var clock = Stopwatch.StartNew();
bool panelShown = false;
while (!stop && clock.Elapsed.TotalSeconds < seconds)
{
    System.Threading.Thread.Sleep(20);
    Engine.Step(0.02f);
    // panelShown holds the last step's state, so the text is printed once each time the panel
    // becomes visible.
    if (menu.m_connectionFailedPanel.activeSelf && !panelShown) Console.WriteLine(
        $"Connection failed panel (font {menu.m_connectionFailedError.fontSizeMin}-{menu.m_connectionFailedError.fontSizeMax}): {menu.m_connectionFailedError.text}");
    panelShown = menu.m_connectionFailedPanel.activeSelf;
}
UnityEngine.Object.Destroy(ZNet.instance.gameObject);
foreach (BaseUnityPlugin plugin in plugins) UnityEngine.Object.Destroy(plugin.gameObject);
Console.WriteLine("Host stopped");
