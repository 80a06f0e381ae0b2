// Stand-in for the ItemManager helper library normally compiled into such plugins: registered items go into the
// object database and the scene's prefab list, each with a recipe at the named crafting station. It hooks the game
// with Harmony when PrefabManager's static constructor runs.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public enum Configurability { Disabled = 0, Recipe = 1, Stats = 2, Drop = 4, Trader = 8, Full = Recipe | Drop | Stats | Trader }

    public class Requirement
    {
        public string itemName = "";
        public int amount = 1;
    }

    public class RequiredResourceList
    {
        public readonly List<Requirement> Requirements = new();
        public void Add(string itemName, int amount) => Requirements.Add(new Requirement { itemName = itemName, amount = amount });
    }

    public class CraftingStationConfig
    {
        public string custom;
        public int level;
    }

    public class CraftingStationList
    {
        public readonly List<CraftingStationConfig> Stations = new();
        public void Add(string customTable, int level) => Stations.Add(new CraftingStationConfig { custom = customTable, level = level });
    }

    public class Item
    {
        internal static readonly List<Item> registeredItems = new();
        public readonly GameObject Prefab;
        /// <summary>
        /// This stub never reads this value; the library builds BepInEx config entries for the
        /// parts it names, such as the recipe and the stats.
        /// </summary>
        public Configurability Configurable = Configurability.Full;
        public readonly RequiredResourceList RequiredItems = new();
        public readonly CraftingStationList Crafting = new();

        public Item(GameObject prefab, bool skipRegistering = false)
        {
            Prefab = prefab;
            if (!skipRegistering) registeredItems.Add(this);
        }

        /// <summary>Renders the item's icon: the renderer's part, so nothing is drawn here.</summary>
        public void Snapshot() { }
    }

    public static class PrefabManager
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("ItemManager");

        static PrefabManager()
        {
            var harmony = new Harmony("org.bepinex.helpers.ItemManager");
            foreach (string method in new[] { nameof(ObjectDB.Awake), nameof(ObjectDB.CopyOtherDB) })
            {
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), method),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(PrefabManager), nameof(Patch_ObjectDB_AddItems))) { priority = Priority.First });
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), method),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(PrefabManager), nameof(Patch_ObjectDB_AddRecipes))) { priority = Priority.Last });
            }
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.Awake)),
                new HarmonyMethod(typeof(PrefabManager), nameof(Patch_ZNetSceneAwake)));
        }

        private static void Patch_ObjectDB_AddItems(ObjectDB __instance)
        {
            if (__instance.m_items.Count == 0) return;
            foreach (Item item in Item.registeredItems.Where(i => __instance.GetItemPrefab(i.Prefab.name) == null))
                __instance.m_items.Add(item.Prefab);
        }

        /// <summary>
        /// Each item gets a recipe per station: the station is the CraftingStation of the build piece of that name on
        /// a piece table; the resources are the named items, and a name that is no item is left out with a warning.
        /// </summary>
        private static void Patch_ObjectDB_AddRecipes(ObjectDB __instance)
        {
            if (__instance.m_items.Count == 0) return;
            foreach (Item item in Item.registeredItems)
            {
                var drop = item.Prefab.GetComponent<ItemDrop>();
                if (__instance.m_recipes.Any(r => r.m_item == drop)) continue;
                foreach (CraftingStationConfig station in item.Crafting.Stations)
                {
                    CraftingStation craftingStation = __instance.m_items
                        .Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces).Where(t => t != null)
                        .SelectMany(t => t.m_pieces).FirstOrDefault(p => p.name == station.custom)?.GetComponent<CraftingStation>();
                    if (craftingStation == null) Log.LogWarning($"No crafting station named {station.custom} for {item.Prefab.name}");
                    __instance.m_recipes.Add(new Recipe
                    {
                        name = $"Recipe_{item.Prefab.name}",
                        m_item = drop,
                        m_craftingStation = craftingStation,
                        m_minStationLevel = station.level,
                        m_resources = item.RequiredItems.Requirements.Select(r => Resolve(__instance, item, r))
                            .Where(r => r != null).ToArray(),
                    });
                }
            }
        }

        private static Piece.Requirement Resolve(ObjectDB db, Item item, Requirement requirement)
        {
            ItemDrop resource = db.GetItemPrefab(requirement.itemName)?.GetComponent<ItemDrop>();
            if (resource != null) return new Piece.Requirement { m_resItem = resource, m_amount = requirement.amount };
            Log.LogWarning($"{item.Prefab.name}: no item named {requirement.itemName}, left out of the recipe");
            return null;
        }

        private static void Patch_ZNetSceneAwake(ZNetScene __instance)
        {
            foreach (Item item in Item.registeredItems.Where(i => !__instance.m_prefabs.Contains(i.Prefab)))
                __instance.m_prefabs.Add(item.Prefab);
        }
    }
}
