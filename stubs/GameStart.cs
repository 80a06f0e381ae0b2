// Stand-in for the game's own start: the stock prefabs, the main menu and the world (network, scene, object
// database, inventory screen and the local player), as the game sets them up.
using System.Linq;
using TMPro;
using UnityEngine;

public static class GameStart
{
    /// <summary>The game's stock prefabs, from game.prefabs.</summary>
    public static readonly AssetBundle Stock =
        AssetBundle.LoadFromStream(typeof(GameStart).Assembly.GetManifestResourceStream("game.prefabs"));

    public static readonly GameObject ObjectDBPrefab, ZNetScenePrefab, FejdStartupPrefab;

    static GameStart()
    {
        GameObject[] prefabs = Stock.LoadAllAssets();
        Stock.LoadAsset<GameObject>("Hammer").GetComponent<PieceTable>().m_pieces.AddRange(prefabs.Where(p => p.GetComponent<Piece>()));
        ObjectDBPrefab = new GameObject("_ObjectDB", true);
        ObjectDBPrefab.AddComponent<ObjectDB>().m_items.AddRange(prefabs.Where(p => p.GetComponent<ItemDrop>()));
        ZNetScenePrefab = new GameObject("_ZNetScene", true);
        ZNetScenePrefab.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        FejdStartupPrefab = new GameObject("FejdStartup", true);
        var menu = FejdStartupPrefab.AddComponent<FejdStartup>();
        menu.m_objectDBPrefab = ObjectDBPrefab;
        menu.m_connectionFailedPanel = new GameObject("ConnectionFailedPanel", true);
        menu.m_connectionFailedPanel.transform.SetParent(FejdStartupPrefab.transform);
        menu.m_connectionFailedPanel.SetActive(false);
        menu.m_connectionFailedError = menu.m_connectionFailedPanel.AddComponent<TMP_Text>();
    }

    public static FejdStartup OpenMainMenu() => Object.Instantiate(FejdStartupPrefab).GetComponent<FejdStartup>();

    /// <summary>Starts the world as a server listening on the port (0: none), or as a client of host:port.</summary>
    public static Player StartWorld(int serverPort, string connectHost = null, int connectPort = 0)
    {
        var net = new GameObject("_ZNet").AddComponent<ZNet>();
        if (connectHost != null) net.Connect(connectHost, connectPort);
        else if (serverPort > 0) net.StartServer(serverPort);
        Object.Instantiate(ZNetScenePrefab);
        Object.Instantiate(ObjectDBPrefab);
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        var player = new GameObject("Player").AddComponent<Player>();
        player.OnSpawned();
        return player;
    }
}
