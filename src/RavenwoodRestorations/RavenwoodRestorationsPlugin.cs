/*
 * Registers a game mod with BepInEx. When Unity calls Awake, it binds server-synced settings,
 * loads two asset bundles embedded in the assembly, and registers crafted items and build pieces
 * from their prefabs through ItemManager and PieceManager. It also adds components and shader or
 * material swaps to some of those prefabs. Recipes refer to items and stations only by prefab
 * name, including stations registered later in the same method, so both bundles must be loaded
 * before the first prefab is read. Five collector settings forward every change to one static
 * handler in the collector code. Harmony patches and a file watcher start only after all
 * registration, so later edits to the config file are reloaded while the game runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ItemManager;
using JetBrains.Annotations;
using LocalizationManager;
using PieceManager;
using RavenwoodRestorations.Collector;
using RavenwoodRestorations.Monobehaviour;
using ServerSync;
using UnityEngine;
using CraftingTable = PieceManager.CraftingTable;
using Logger = BepInEx.Logging.Logger;

namespace RavenwoodRestorations
{
    /// <summary>
    /// BepInEx finds this class through the attribute and adds it as a Unity component, which is
    /// why Awake and OnDestroy are plain Unity message methods rather than overrides.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class RavenwoodRestorationsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModName also names the log source and the ConfigSync display name. ModVersion is used by
        /// the BepInPlugin attribute and by both version fields of ConfigSync.
        /// </summary>
        internal const string ModName = "RavenwoodRestorations";
        internal const string ModVersion = "1.0.2";
        internal const string Author = "Renberex";
        /// <summary>
        /// Built as Author + "." + ModName. It names the Harmony instance, the ConfigSync channel
        /// and the config file, so server and clients must share it exactly, and changing either
        /// constant leaves an existing settings file behind under the old name.
        /// </summary>
        private const string ModGUID = Author + "." + ModName;
        /// <summary>
        /// The GUID followed by ".cfg", which is the name BepInEx gives the plugin's own Config
        /// file. The watcher filters on it.
        /// </summary>
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Joins BepInEx's config folder and the file name with the platform separator.
        /// ReadConfigValues checks that this exact path exists before reloading.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
        internal static string ConnectionError = "";
        /// <summary>
        /// The Harmony instance is named after the GUID. It patches nothing until PatchAll runs at
        /// the end of Awake.
        /// </summary>
        private readonly Harmony _harmony = new(ModGUID);

        /// <summary>
        /// Named log source. The config reload path writes its debug and error lines here.
        /// </summary>
        public static readonly ManualLogSource RavenwoodRestorationsLogger = Logger.CreateLogSource(ModName);
        /// <summary>
        /// MinimumRequiredVersion is set equal to CurrentVersion, so ServerSync's version check
        /// accepts only peers reporting at least this same version string. Raising ModVersion
        /// raises the minimum with it.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new(ModGUID)
            { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

        /// <summary>
        /// Assigned in Awake from the embedded "ravenwood_restorations" bundle and public so other
        /// code can load from it. The null! initialiser only silences the nullable warning: until
        /// Awake runs, the field is null.
        /// </summary>
        public static AssetBundle asset = null!;
        /// <summary>
        /// Second embedded bundle, used only for the bookshelf and book-stack pieces in Awake.
        /// </summary>
        private static AssetBundle assetBookshelves = null!;

        /// <summary>
        /// Locking switch. Awake hands it to ConfigSync as the lock entry.
        /// </summary>
        private static ConfigEntry<Toggle> _serverConfigLocked = null!;
        /// <summary>
        /// Collector tuning values, internal so the collector code can read them. Each one is bound
        /// with a BepInEx value range in Awake, so a value outside that range in the file is
        /// clamped into it rather than passed on.
        /// </summary>
        internal static ConfigEntry<float> CollectorFillTime = null!;
        internal static ConfigEntry<int> CollectorYield = null!;
        internal static ConfigEntry<float> CollectorItemScale = null!;
        internal static ConfigEntry<int> CollectorItemsPerLayer = null!;
        internal static ConfigEntry<int> CollectorMaxVisuals = null!;

        /// <summary>
        /// Two-state switch that BepInEx stores in the file by member name. The explicit values
        /// keep On as 1 and Off as 0 even if the members are reordered.
        /// </summary>
        public enum Toggle
        {
            On = 1,
            Off = 0
        }

        /// <summary>
        /// Unity calls this once, when BepInEx adds the plugin component. Every step after the
        /// config bindings reads prefabs from the bundles, so the GetAssetBundle calls must stay
        /// ahead of the first Item or BuildPiece. Any exception on the way, such as a bundle
        /// resource that cannot be found, ends Awake early: the remaining pieces, the Harmony
        /// patches and the watcher are then never set up.
        /// </summary>
        public void Awake()
        {
            // Forces the static constructor of ItemManager's PrefabManager to run now, before the
            // first Item below is constructed, instead of whenever that type is first touched.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ItemManager.PrefabManager).TypeHandle);
            // Loads LocalizationManager's translations for this assembly before any item or piece
            // is registered.
            Localizer.Load();

            // Defaults to On. This string overload wraps the text in a ConfigDescription that has
            // no value range.
            _serverConfigLocked = config("1 - General", "Lock Configuration", Toggle.On,
                "If on, the configuration is locked and can be changed by server admins only.");
            // Makes this entry ServerSync's lock: while it is On, synced entries follow the
            // server's values and only admins can change them. The returned object is not needed
            // and is discarded.
            _ = ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

            // Default 333 minutes, allowed range 0.1 to 6000. For example, 0.05 written in the
            // file is clamped to 0.1.
            CollectorFillTime = config("2 - Collector", "Fill Time (Minutes)", 333f,
                new ConfigDescription("Minutes for a basket to go from empty to full.", new AcceptableValueRange<float>(0.1f, 6000f)));
            // Items handed over from a full basket, 1 to 50, default 10.
            CollectorYield = config("2 - Collector", "Items Per Basket", 10,
                new ConfigDescription("How many items a full basket hands over when emptied.", new AcceptableValueRange<int>(1, 50)));
            // Size multiplier for the displayed items, 0.25 to 3, default 1.
            CollectorItemScale = config("2 - Collector", "Display Item Size", 1f,
                new ConfigDescription("Multiplier on the size of the items shown in the baskets.", new AcceptableValueRange<float>(0.25f, 3f)));
            // Display items per layer, 1 to 40, default 10.
            CollectorItemsPerLayer = config("2 - Collector", "Items Per Layer", 10,
                new ConfigDescription("How many display items sit side by side before a new layer starts.", new AcceptableValueRange<int>(1, 40)));
            // Items shown by a full basket, 1 to 200, default 30.
            CollectorMaxVisuals = config("2 - Collector", "Display Item Count", 30,
                new ConfigDescription("How many items a full basket shows.", new AcceptableValueRange<int>(1, 200)));
            // All five tuning entries share one static handler in the collector code. A change to
            // any of them, from the file or from a config UI, reaches it through SettingChanged.
            // Any new tuning entry needs the same subscription.
            CollectorFillTime.SettingChanged += Collector.Collector.OnTuningChanged;
            CollectorYield.SettingChanged += Collector.Collector.OnTuningChanged;
            CollectorItemScale.SettingChanged += Collector.Collector.OnTuningChanged;
            CollectorItemsPerLayer.SettingChanged += Collector.Collector.OnTuningChanged;
            CollectorMaxVisuals.SettingChanged += Collector.Collector.OnTuningChanged;

            // GetAssetBundle matches these names as suffixes of embedded resource names. Each name
            // must match exactly one resource, or Awake throws here before anything is registered.
            asset = GetAssetBundle("ravenwood_restorations");
            assetBookshelves = GetAssetBundle("ravenwood_bookshelves");

            #region Items

            // The string must equal the prefab's name inside the bundle. Other recipes in this
            // method refer to this item by that same name.
            Item ravenwood = new(asset.LoadAsset<GameObject>("Ravenwood"));
            // Crafted at the custom WoodStation, level 1. WoodStation is a build piece registered
            // further down in this method, and the two are linked only by this name.
            ravenwood.Crafting.Add("WoodStation", 1);
            ravenwood.RequiredItems.Add("FineWood", 1);
            ravenwood.RequiredItems.Add("RoundLog", 1);
            // The four raw inputs here, Wood, FineWood, RoundLog and Resin, are also exactly what
            // the WoodStation piece costs, at 10 each.
            ravenwood.RequiredItems.Add("Wood", 3);
            ravenwood.RequiredItems.Add("Resin", 5);
            // Writes the item's value straight into the prefab's shared item data, so every
            // instance spawned from the prefab carries it. The five custom items get values 1, 5,
            // 2, 3 and 100.
            ravenwood.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_value = 1;
            // ItemManager renders the inventory icon from the prefab. The call comes after the
            // prefab edit above.
            ravenwood.Snapshot();

            // Same pattern as Ravenwood: crafted at RockStation, whose own cost is 10 of each of
            // these four inputs.
            Item ravenrock = new(asset.LoadAsset<GameObject>("RavenRock"));
            ravenrock.Crafting.Add("RockStation", 1);
            ravenrock.RequiredItems.Add("TinOre", 1);
            ravenrock.RequiredItems.Add("CopperOre", 1);
            ravenrock.RequiredItems.Add("Coal", 3);
            ravenrock.RequiredItems.Add("GreydwarfEye", 5);
            ravenrock.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_value = 5;
            ravenrock.Snapshot();

            // Crafted at StoneStation. StoneStation costs 10 each of Flint, BoneFragments, Stone
            // and Honey, the same four inputs as this recipe.
            Item ravenstone = new(asset.LoadAsset<GameObject>("RavenStone"));
            ravenstone.Crafting.Add("StoneStation", 1);
            ravenstone.RequiredItems.Add("Flint", 1);
            ravenstone.RequiredItems.Add("BoneFragments", 1);
            ravenstone.RequiredItems.Add("Stone", 3);
            ravenstone.RequiredItems.Add("Honey", 5);
            ravenstone.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_value = 2;
            ravenstone.Snapshot();

            // Crafted at RationStation. RationStation costs 10 of each of the four foods listed
            // here.
            Item ravenration = new(asset.LoadAsset<GameObject>("RavenRation"));
            ravenration.Crafting.Add("RationStation", 1);
            ravenration.RequiredItems.Add("Raspberry", 1);
            ravenration.RequiredItems.Add("Blueberries", 1);
            ravenration.RequiredItems.Add("Mushroom", 3);
            ravenration.RequiredItems.Add("MushroomYellow", 5);
            ravenration.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_value = 3;
            ravenration.Snapshot();

            // Combines 10 of each of the four custom items above, so these names must match the
            // prefab strings used for those items. Their values add up to 10×1 + 10×5 + 10×2 +
            // 10×3 = 110, against 100 for one rune.
            Item ravenrune = new(asset.LoadAsset<GameObject>("RavenRune"));
            ravenrune.Crafting.Add("RuneStation", 1);
            ravenrune.RequiredItems.Add("Ravenwood", 10);
            ravenrune.RequiredItems.Add("RavenStone", 10);
            ravenrune.RequiredItems.Add("RavenRock", 10);
            ravenrune.RequiredItems.Add("RavenRation", 10);
            ravenrune.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_value = 100;
            ravenrune.Snapshot();

            #endregion

            #region Chests

            // Pieces are created from the bundle by prefab name. In PieceManager, the true
            // argument to RequiredItems.Add marks a resource as recoverable, so it is refunded
            // when the piece is deconstructed. Every piece in this method passes true.
            BuildPiece oldChest = new(asset, "Ravenwood_piece_chest_oldwood");
            oldChest.RequiredItems.Add("Wood", 8, true);
            oldChest.RequiredItems.Add("RWc_Deer", 1, true);
            // Needs a workbench in range. Category puts every piece in this method under the same
            // "Ravenwood" build tab.
            oldChest.Crafting.Set(CraftingTable.Workbench);
            oldChest.Category.Set("Ravenwood");
            // Renders the piece's build-menu icon from its prefab.
            oldChest.Snapshot();

            // The wood and finewood chests cost 15 of their material, plus 2 and 3 of the RWc_Deer
            // item. The old chest costs 8 and 1.
            BuildPiece chest = new(asset, "Ravenwood_piece_chest_wood");
            chest.RequiredItems.Add("Wood", 15, true);
            chest.RequiredItems.Add("RWc_Deer", 2, true);
            chest.Crafting.Set(CraftingTable.Workbench);
            chest.Category.Set("Ravenwood");
            chest.Snapshot();

            BuildPiece chest1 = new(asset, "Ravenwood_piece_chest_finewood");
            chest1.RequiredItems.Add("FineWood", 15, true);
            chest1.RequiredItems.Add("RWc_Deer", 3, true);
            chest1.Crafting.Set(CraftingTable.Workbench);
            chest1.Category.Set("Ravenwood");
            chest1.Snapshot();

            BuildPiece chest2 = new(asset, "Ravenwood_piece_chest_corewood");
            chest2.RequiredItems.Add("RoundLog", 15, true);
            chest2.RequiredItems.Add("RWc_Bear", 1, true);
            chest2.Crafting.Set(CraftingTable.Workbench);
            chest2.Category.Set("Ravenwood");
            chest2.Snapshot();

            BuildPiece chest3 = new(asset, "Ravenwood_piece_chest_ravenwood");
            chest3.RequiredItems.Add("Ravenwood", 8, true);
            chest3.RequiredItems.Add("RWc_Snake", 1, true);
            chest3.Crafting.Set(CraftingTable.Workbench);
            chest3.Category.Set("Ravenwood");
            chest3.Snapshot();

            // Added to the prefabs themselves, so every chest placed in the world carries a
            // SignChest. These five chests are the only pieces that get it.
            oldChest.Prefab.AddComponent<SignChest>();
            chest.Prefab.AddComponent<SignChest>();
            chest1.Prefab.AddComponent<SignChest>();
            chest2.Prefab.AddComponent<SignChest>();
            chest3.Prefab.AddComponent<SignChest>();

            // The chests get the piece shader through MaterialReplacer's shader swap. The
            // bookshelf group further down uses material swap instead.
            MaterialReplacer.RegisterGameObjectForShaderSwap(oldChest.Prefab, MaterialReplacer.ShaderType.PieceShader);
            MaterialReplacer.RegisterGameObjectForShaderSwap(chest.Prefab, MaterialReplacer.ShaderType.PieceShader);
            MaterialReplacer.RegisterGameObjectForShaderSwap(chest1.Prefab, MaterialReplacer.ShaderType.PieceShader);
            MaterialReplacer.RegisterGameObjectForShaderSwap(chest2.Prefab, MaterialReplacer.ShaderType.PieceShader);
            MaterialReplacer.RegisterGameObjectForShaderSwap(chest3.Prefab, MaterialReplacer.ShaderType.PieceShader);

            #endregion

            #region Stack Containers

            // CraftingTable.None lets the stack containers be placed without any crafting station
            // nearby. Each one costs 10 of the item it is named after, refunded on removal.
            BuildPiece ravenwoodStackContainer = new(asset, "Ravenwood_stack_container");
            ravenwoodStackContainer.RequiredItems.Add("Ravenwood", 10, true);
            ravenwoodStackContainer.Crafting.Set(CraftingTable.None);
            ravenwoodStackContainer.Category.Set("Ravenwood");
            ravenwoodStackContainer.Snapshot();

            BuildPiece ravenstoneStackContainer = new(asset, "Ravenstone_stack_container");
            ravenstoneStackContainer.RequiredItems.Add("RavenStone", 10, true);
            ravenstoneStackContainer.Crafting.Set(CraftingTable.None);
            ravenstoneStackContainer.Category.Set("Ravenwood");
            ravenstoneStackContainer.Snapshot();

            BuildPiece ravenrockStackContainer = new(asset, "Ravenrock_stack_container");
            ravenrockStackContainer.RequiredItems.Add("RavenRock", 10, true);
            ravenrockStackContainer.Crafting.Set(CraftingTable.None);
            ravenrockStackContainer.Category.Set("Ravenwood");
            ravenrockStackContainer.Snapshot();

            BuildPiece ravenrationStackContainer = new(asset, "Ravenration_stack_container");
            ravenrationStackContainer.RequiredItems.Add("RavenRation", 10, true);
            ravenrationStackContainer.Crafting.Set(CraftingTable.None);
            ravenrationStackContainer.Category.Set("Ravenwood");
            ravenrationStackContainer.Snapshot();

            BuildPiece ravenruneStackContainer = new(asset, "Ravenrune_stack_container");
            ravenruneStackContainer.RequiredItems.Add("RavenRune", 10, true);
            ravenruneStackContainer.Crafting.Set(CraftingTable.None);
            ravenruneStackContainer.Category.Set("Ravenwood");
            ravenruneStackContainer.Snapshot();

            #endregion

            #region Whiteboards

            // Nine boards in three colours and three sizes. All cost 3 Ravenwood and 10 RWc_Deer,
            // plus colour-specific extras: coal, dandelions with blueberries, or bone fragments.
            // SetAsBoard further down gives each one CustomText.
            BuildPiece blackboardx13 = new(asset, "Ravenwood_Blackboard_x1_3");
            blackboardx13.RequiredItems.Add("Ravenwood", 3, true);
            blackboardx13.RequiredItems.Add("Coal", 3, true);
            blackboardx13.RequiredItems.Add("RWc_Deer", 10, true);
            blackboardx13.Crafting.Set(CraftingTable.Workbench);
            blackboardx13.Category.Set("Ravenwood");
            blackboardx13.Snapshot();

            BuildPiece blackboardx16 = new(asset, "Ravenwood_Blackboard_x1_6");
            blackboardx16.RequiredItems.Add("Ravenwood", 3, true);
            blackboardx16.RequiredItems.Add("Coal", 3, true);
            blackboardx16.RequiredItems.Add("RWc_Deer", 10, true);
            blackboardx16.Crafting.Set(CraftingTable.Workbench);
            blackboardx16.Category.Set("Ravenwood");
            blackboardx16.Snapshot();

            BuildPiece blackboardx17 = new(asset, "Ravenwood_Blackboard_x1_7");
            blackboardx17.RequiredItems.Add("Ravenwood", 3, true);
            blackboardx17.RequiredItems.Add("Coal", 3, true);
            blackboardx17.RequiredItems.Add("RWc_Deer", 10, true);
            blackboardx17.Crafting.Set(CraftingTable.Workbench);
            blackboardx17.Category.Set("Ravenwood");
            blackboardx17.Snapshot();

            BuildPiece greenboardx13 = new(asset, "Ravenwood_Greenboard_x1_3");
            greenboardx13.RequiredItems.Add("Ravenwood", 3, true);
            greenboardx13.RequiredItems.Add("Dandelion", 2, true);
            greenboardx13.RequiredItems.Add("Blueberries", 1, true);
            greenboardx13.RequiredItems.Add("RWc_Deer", 10, true);
            greenboardx13.Crafting.Set(CraftingTable.Workbench);
            greenboardx13.Category.Set("Ravenwood");
            greenboardx13.Snapshot();

            BuildPiece greenboardx16 = new(asset, "Ravenwood_Greenboard_x1_6");
            greenboardx16.RequiredItems.Add("Ravenwood", 3, true);
            greenboardx16.RequiredItems.Add("Dandelion", 2, true);
            greenboardx16.RequiredItems.Add("Blueberries", 1, true);
            greenboardx16.RequiredItems.Add("RWc_Deer", 10, true);
            greenboardx16.Crafting.Set(CraftingTable.Workbench);
            greenboardx16.Category.Set("Ravenwood");
            greenboardx16.Snapshot();

            BuildPiece greenboardx17 = new(asset, "Ravenwood_Greenboard_x1_7");
            greenboardx17.RequiredItems.Add("Ravenwood", 3, true);
            greenboardx17.RequiredItems.Add("Dandelion", 2, true);
            greenboardx17.RequiredItems.Add("Blueberries", 1, true);
            greenboardx17.RequiredItems.Add("RWc_Deer", 10, true);
            greenboardx17.Crafting.Set(CraftingTable.Workbench);
            greenboardx17.Category.Set("Ravenwood");
            greenboardx17.Snapshot();

            BuildPiece whiteboardx13 = new(asset, "Ravenwood_Whiteboard_x1_3");
            whiteboardx13.RequiredItems.Add("Ravenwood", 3, true);
            whiteboardx13.RequiredItems.Add("BoneFragments", 3, true);
            whiteboardx13.RequiredItems.Add("RWc_Deer", 10, true);
            whiteboardx13.Crafting.Set(CraftingTable.Workbench);
            whiteboardx13.Category.Set("Ravenwood");
            whiteboardx13.Snapshot();

            BuildPiece whiteboardx16 = new(asset, "Ravenwood_Whiteboard_x1_6");
            whiteboardx16.RequiredItems.Add("Ravenwood", 3, true);
            whiteboardx16.RequiredItems.Add("BoneFragments", 3, true);
            whiteboardx16.RequiredItems.Add("RWc_Deer", 10, true);
            whiteboardx16.Crafting.Set(CraftingTable.Workbench);
            whiteboardx16.Category.Set("Ravenwood");
            whiteboardx16.Snapshot();

            BuildPiece whiteboardx17 = new(asset, "Ravenwood_Whiteboard_x1_7");
            whiteboardx17.RequiredItems.Add("Ravenwood", 3, true);
            whiteboardx17.RequiredItems.Add("BoneFragments", 3, true);
            whiteboardx17.RequiredItems.Add("RWc_Deer", 10, true);
            whiteboardx17.Crafting.Set(CraftingTable.Workbench);
            whiteboardx17.Category.Set("Ravenwood");
            whiteboardx17.Snapshot();

            #endregion

            #region Apron

            // Six pieces numbered 1 to 6 in the prefab name, each with its own mix of Ravenwood
            // and one RWc_ item.
            BuildPiece apron = new(asset, "Ravenwood_chest_mail1");
            apron.RequiredItems.Add("Ravenwood", 1, true);
            apron.RequiredItems.Add("RWc_Deer", 10, true);
            apron.Crafting.Set(CraftingTable.Workbench);
            apron.Category.Set("Ravenwood");
            apron.Snapshot();

            BuildPiece vest = new(asset, "Ravenwood_chest_mail2");
            vest.RequiredItems.Add("Ravenwood", 6, true);
            vest.RequiredItems.Add("RWc_Wolf", 3, true);
            vest.Crafting.Set(CraftingTable.Workbench);
            vest.Category.Set("Ravenwood");
            vest.Snapshot();

            BuildPiece frame = new(asset, "Ravenwood_chest_mail3");
            frame.RequiredItems.Add("Ravenwood", 5, true);
            frame.RequiredItems.Add("RWc_Wolf", 2, true);
            frame.Crafting.Set(CraftingTable.Workbench);
            frame.Category.Set("Ravenwood");
            frame.Snapshot();

            BuildPiece back = new(asset, "Ravenwood_chest_mail4");
            back.RequiredItems.Add("Ravenwood", 3, true);
            back.RequiredItems.Add("RWc_Bear", 5, true);
            back.Crafting.Set(CraftingTable.Workbench);
            back.Category.Set("Ravenwood");
            back.Snapshot();

            BuildPiece bag = new(asset, "Ravenwood_chest_mail5");
            bag.RequiredItems.Add("Ravenwood", 4, true);
            bag.RequiredItems.Add("RWc_Snake", 3, true);
            bag.Crafting.Set(CraftingTable.Workbench);
            bag.Category.Set("Ravenwood");
            bag.Snapshot();

            BuildPiece hat = new(asset, "Ravenwood_chest_mail6");
            hat.RequiredItems.Add("Ravenwood", 2, true);
            hat.RequiredItems.Add("RWc_Bear", 3, true);
            hat.Crafting.Set(CraftingTable.Workbench);
            hat.Category.Set("Ravenwood");
            hat.Snapshot();

            #endregion

            // Runs after all nine boards are registered. Each board prefab must contain a child
            // named Canvas, or SetAsBoard throws and stops the rest of Awake.
            SetAsBoard(blackboardx13.Prefab);
            SetAsBoard(blackboardx16.Prefab);
            SetAsBoard(blackboardx17.Prefab);
            SetAsBoard(greenboardx13.Prefab);
            SetAsBoard(greenboardx16.Prefab);
            SetAsBoard(greenboardx17.Prefab);
            SetAsBoard(whiteboardx13.Prefab);
            SetAsBoard(whiteboardx16.Prefab);
            SetAsBoard(whiteboardx17.Prefab);

            #region Bookshelves

            #region Empty Bookshelves

            // Loaded from the bookshelf bundle. Shelves without a back cost less than those with
            // one: 15 versus 25 RWc_Deer for the plain shelves, and 4 versus 6 RWc_Bear for the
            // hardwood ones.
            BuildPiece bookshelfEmpty1 = new(assetBookshelves, "Big_BookShelfDoorLeft_Empty");
            bookshelfEmpty1.RequiredItems.Add("Ravenwood", 1, true);
            bookshelfEmpty1.RequiredItems.Add("RWc_Deer", 25, true);
            bookshelfEmpty1.Crafting.Set(CraftingTable.Workbench);
            bookshelfEmpty1.Category.Set("Ravenwood");
            bookshelfEmpty1.Snapshot();

            BuildPiece bookshelfEmpty2 = new(assetBookshelves, "Big_BookShelfDoorLeft_NoBack_Empty");
            bookshelfEmpty2.RequiredItems.Add("Ravenwood", 1, true);
            bookshelfEmpty2.RequiredItems.Add("RWc_Deer", 15, true);
            bookshelfEmpty2.Crafting.Set(CraftingTable.Workbench);
            bookshelfEmpty2.Category.Set("Ravenwood");
            bookshelfEmpty2.Snapshot();

            BuildPiece bookshelfEmpty3 = new(assetBookshelves, "Big_BookShelfDoorLeft_HardWood_Empty");
            bookshelfEmpty3.RequiredItems.Add("Ravenwood", 1, true);
            bookshelfEmpty3.RequiredItems.Add("RWc_Bear", 6, true);
            bookshelfEmpty3.Crafting.Set(CraftingTable.Workbench);
            bookshelfEmpty3.Category.Set("Ravenwood");
            bookshelfEmpty3.Snapshot();

            BuildPiece bookshelfEmpty4 = new(assetBookshelves, "Big_BookShelfDoorLeft_HardWood_NoBack_Empty");
            bookshelfEmpty4.RequiredItems.Add("Ravenwood", 1, true);
            bookshelfEmpty4.RequiredItems.Add("RWc_Bear", 4, true);
            bookshelfEmpty4.Crafting.Set(CraftingTable.Workbench);
            bookshelfEmpty4.Category.Set("Ravenwood");
            bookshelfEmpty4.Snapshot();

            #endregion

            #region Regular Bookshelves

            // Left and right door variants cost the same. The NoBack variants take 2 Ravenwood and
            // 30 RWc_Deer instead of 3 and 40.
            BuildPiece bookshelf1 = new(assetBookshelves, "Big_BookShelfDoorLeft_Piece");
            bookshelf1.RequiredItems.Add("Ravenwood", 3, true);
            bookshelf1.RequiredItems.Add("RWc_Deer", 40, true);
            bookshelf1.Crafting.Set(CraftingTable.Workbench);
            bookshelf1.Category.Set("Ravenwood");
            bookshelf1.Snapshot();

            BuildPiece bookshelf2 = new(assetBookshelves, "Big_BookShelfDoorRight_Piece");
            bookshelf2.RequiredItems.Add("Ravenwood", 3, true);
            bookshelf2.RequiredItems.Add("RWc_Deer", 40, true);
            bookshelf2.Crafting.Set(CraftingTable.Workbench);
            bookshelf2.Category.Set("Ravenwood");
            bookshelf2.Snapshot();

            BuildPiece bookshelf3 = new(assetBookshelves, "Big_BookShelfDoorLeft_NoBack_Piece");
            bookshelf3.RequiredItems.Add("Ravenwood", 2, true);
            bookshelf3.RequiredItems.Add("RWc_Deer", 30, true);
            bookshelf3.Crafting.Set(CraftingTable.Workbench);
            bookshelf3.Category.Set("Ravenwood");
            bookshelf3.Snapshot();

            BuildPiece bookshelf4 = new(assetBookshelves, "Big_BookShelfDoorRight_NoBack_Piece");
            bookshelf4.RequiredItems.Add("Ravenwood", 2, true);
            bookshelf4.RequiredItems.Add("RWc_Deer", 30, true);
            bookshelf4.Crafting.Set(CraftingTable.Workbench);
            bookshelf4.Category.Set("Ravenwood");
            bookshelf4.Snapshot();

            #endregion

            #region Hardwood Bookshelves

            // Hardwood shelves take 3 Ravenwood and 10 RWc_Bear with a back, or 2 and 8 without.
            BuildPiece bookshelf5 = new(assetBookshelves, "Big_BookShelfDoorLeft_HardWood_Piece");
            bookshelf5.RequiredItems.Add("Ravenwood", 3, true);
            bookshelf5.RequiredItems.Add("RWc_Bear", 10, true);
            bookshelf5.Crafting.Set(CraftingTable.Workbench);
            bookshelf5.Category.Set("Ravenwood");
            bookshelf5.Snapshot();

            BuildPiece bookshelf6 = new(assetBookshelves, "Big_BookShelfDoorRight_HardWood_Piece");
            bookshelf6.RequiredItems.Add("Ravenwood", 3, true);
            bookshelf6.RequiredItems.Add("RWc_Bear", 10, true);
            bookshelf6.Crafting.Set(CraftingTable.Workbench);
            bookshelf6.Category.Set("Ravenwood");
            bookshelf6.Snapshot();

            BuildPiece bookshelf7 = new(assetBookshelves, "Big_BookShelfDoorLeft_HardWood_NoBack_Piece");
            bookshelf7.RequiredItems.Add("Ravenwood", 2, true);
            bookshelf7.RequiredItems.Add("RWc_Bear", 8, true);
            bookshelf7.Crafting.Set(CraftingTable.Workbench);
            bookshelf7.Category.Set("Ravenwood");
            bookshelf7.Snapshot();

            BuildPiece bookshelf8 = new(assetBookshelves, "Big_BookShelfDoorRight_HardWood_NoBack_Piece");
            bookshelf8.RequiredItems.Add("Ravenwood", 2, true);
            bookshelf8.RequiredItems.Add("RWc_Bear", 8, true);
            bookshelf8.Crafting.Set(CraftingTable.Workbench);
            bookshelf8.Category.Set("Ravenwood");
            bookshelf8.Snapshot();

            #endregion

            #region Books

            // Each book stack costs one RavenRation. Only stacks 5 and 6 differ, needing 1 and 2
            // RWc_Deer instead of 3.
            BuildPiece bookStack1 = new(assetBookshelves, "Books_Stack_1");
            bookStack1.RequiredItems.Add("RavenRation", 1, true);
            bookStack1.RequiredItems.Add("RWc_Deer", 3, true);
            bookStack1.Crafting.Set(CraftingTable.Workbench);
            bookStack1.Category.Set("Ravenwood");
            bookStack1.Snapshot();

            BuildPiece bookStack2 = new(assetBookshelves, "Books_Stack_2");
            bookStack2.RequiredItems.Add("RavenRation", 1, true);
            bookStack2.RequiredItems.Add("RWc_Deer", 3, true);
            bookStack2.Crafting.Set(CraftingTable.Workbench);
            bookStack2.Category.Set("Ravenwood");
            bookStack2.Snapshot();

            BuildPiece bookStack3 = new(assetBookshelves, "Books_Stack_3");
            bookStack3.RequiredItems.Add("RavenRation", 1, true);
            bookStack3.RequiredItems.Add("RWc_Deer", 3, true);
            bookStack3.Crafting.Set(CraftingTable.Workbench);
            bookStack3.Category.Set("Ravenwood");
            bookStack3.Snapshot();

            BuildPiece bookStack4 = new(assetBookshelves, "Books_Stack_4");
            bookStack4.RequiredItems.Add("RavenRation", 1, true);
            bookStack4.RequiredItems.Add("RWc_Deer", 3, true);
            bookStack4.Crafting.Set(CraftingTable.Workbench);
            bookStack4.Category.Set("Ravenwood");
            bookStack4.Snapshot();

            BuildPiece bookStack5 = new(assetBookshelves, "Books_Stack_5");
            bookStack5.RequiredItems.Add("RavenRation", 1, true);
            bookStack5.RequiredItems.Add("RWc_Deer", 1, true);
            bookStack5.Crafting.Set(CraftingTable.Workbench);
            bookStack5.Category.Set("Ravenwood");
            bookStack5.Snapshot();

            BuildPiece bookStack6 = new(assetBookshelves, "Books_Stack_6");
            bookStack6.RequiredItems.Add("RavenRation", 1, true);
            bookStack6.RequiredItems.Add("RWc_Deer", 2, true);
            bookStack6.Crafting.Set(CraftingTable.Workbench);
            bookStack6.Category.Set("Ravenwood");
            bookStack6.Snapshot();

            #endregion

            #region Runed Bookshelves

            // Each runed shelf costs one RavenRune plus 1 to 4 RWc_Snake depending on the variant.
            // These prefab names lack the _Piece suffix of the regular shelves, and each string
            // must match the bundle exactly.
            BuildPiece runedBookshelf1 = new(assetBookshelves, "Big_BookShelfDoorLeft");
            runedBookshelf1.RequiredItems.Add("RavenRune", 1, true);
            runedBookshelf1.RequiredItems.Add("RWc_Snake", 3, true);
            runedBookshelf1.Crafting.Set(CraftingTable.Workbench);
            runedBookshelf1.Category.Set("Ravenwood");
            runedBookshelf1.Snapshot();

            BuildPiece runedBookshelf2 = new(assetBookshelves, "Big_BookShelfDoorRight");
            runedBookshelf2.RequiredItems.Add("RavenRune", 1, true);
            runedBookshelf2.RequiredItems.Add("RWc_Snake", 3, true);
            runedBookshelf2.Crafting.Set(CraftingTable.Workbench);
            runedBookshelf2.Category.Set("Ravenwood");
            runedBookshelf2.Snapshot();

            BuildPiece runedBookshelf3 = new(assetBookshelves, "Big_BookShelfDoorRight_NoBack");
            runedBookshelf3.RequiredItems.Add("RavenRune", 1, true);
            runedBookshelf3.RequiredItems.Add("RWc_Snake", 1, true);
            runedBookshelf3.Crafting.Set(CraftingTable.Workbench);
            runedBookshelf3.Category.Set("Ravenwood");
            runedBookshelf3.Snapshot();

            BuildPiece runedBookshelf4 = new(assetBookshelves, "Big_BookShelfDoorLeft_NoBack");
            runedBookshelf4.RequiredItems.Add("RavenRune", 1, true);
            runedBookshelf4.RequiredItems.Add("RWc_Snake", 1, true);
            runedBookshelf4.Crafting.Set(CraftingTable.Workbench);
            runedBookshelf4.Category.Set("Ravenwood");
            runedBookshelf4.Snapshot();

            BuildPiece runedBookshelf5 = new(assetBookshelves, "Big_BookShelfDoorLeft_HardWood");
            runedBookshelf5.RequiredItems.Add("RavenRune", 1, true);
            runedBookshelf5.RequiredItems.Add("RWc_Snake", 4, true);
            runedBookshelf5.Crafting.Set(CraftingTable.Workbench);
            runedBookshelf5.Category.Set("Ravenwood");
            runedBookshelf5.Snapshot();

            BuildPiece runedBookshelf6 = new(assetBookshelves, "Big_BookShelfDoorRight_HardWood");
            runedBookshelf6.RequiredItems.Add("RavenRune", 1, true);
            runedBookshelf6.RequiredItems.Add("RWc_Snake", 4, true);
            runedBookshelf6.Crafting.Set(CraftingTable.Workbench);
            runedBookshelf6.Category.Set("Ravenwood");
            runedBookshelf6.Snapshot();

            BuildPiece runedBookshelf7 = new(assetBookshelves, "Big_BookShelfDoorRight_HardWood_NoBack");
            runedBookshelf7.RequiredItems.Add("RavenRune", 1, true);
            runedBookshelf7.RequiredItems.Add("RWc_Snake", 2, true);
            runedBookshelf7.Crafting.Set(CraftingTable.Workbench);
            runedBookshelf7.Category.Set("Ravenwood");
            runedBookshelf7.Snapshot();

            BuildPiece runedBookshelf8 = new(assetBookshelves, "Big_BookShelfDoorLeft_HardWood_NoBack");
            runedBookshelf8.RequiredItems.Add("RavenRune", 1, true);
            runedBookshelf8.RequiredItems.Add("RWc_Snake", 2, true);
            runedBookshelf8.Crafting.Set(CraftingTable.Workbench);
            runedBookshelf8.Category.Set("Ravenwood");
            runedBookshelf8.Snapshot();

            #endregion

            #region Material Replacer

            // Every bookshelf, book-stack and runed-shelf prefab is registered for material swap
            // with the same true argument. The groups are listed separately but treated the same
            // way.
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelfEmpty1.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelfEmpty2.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelfEmpty3.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelfEmpty4.Prefab, true);

            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelf1.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelf2.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelf3.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelf4.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelf5.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelf6.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelf7.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookshelf8.Prefab, true);

            MaterialReplacer.RegisterGameObjectForMatSwap(bookStack1.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookStack2.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookStack3.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookStack4.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookStack5.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(bookStack6.Prefab, true);

            MaterialReplacer.RegisterGameObjectForMatSwap(runedBookshelf1.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(runedBookshelf2.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(runedBookshelf3.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(runedBookshelf4.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(runedBookshelf5.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(runedBookshelf6.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(runedBookshelf7.Prefab, true);
            MaterialReplacer.RegisterGameObjectForMatSwap(runedBookshelf8.Prefab, true);

            #endregion

            #endregion

            #region Statues

            // Statues come in metal and stone pairs. A metal statue costs RavenRock plus twice
            // that number of RWc_Bear. A stone statue costs RavenStone plus five times that number
            // of RWc_Deer. The cat, for example, takes 7 rock and 14 bear, or 7 stone and 35 deer.
            BuildPiece cat_metal = new(asset, "Cat_Metal");
            cat_metal.RequiredItems.Add("RavenRock", 7, true);
            cat_metal.RequiredItems.Add("RWc_Bear", 14, true);
            cat_metal.Crafting.Set(CraftingTable.Workbench);
            cat_metal.Category.Set("Ravenwood");
            cat_metal.Snapshot();

            BuildPiece cat_stone = new(asset, "Cat_Stone");
            cat_stone.RequiredItems.Add("RavenStone", 7, true);
            cat_stone.RequiredItems.Add("RWc_Deer", 35, true);
            cat_stone.Crafting.Set(CraftingTable.Workbench);
            cat_stone.Category.Set("Ravenwood");
            cat_stone.Snapshot();

            BuildPiece deer_metal = new(asset, "Deer_Metal");
            deer_metal.RequiredItems.Add("RavenRock", 10, true);
            deer_metal.RequiredItems.Add("RWc_Bear", 20, true);
            deer_metal.Crafting.Set(CraftingTable.Workbench);
            deer_metal.Category.Set("Ravenwood");
            deer_metal.Snapshot();

            BuildPiece deer_stone = new(asset, "Deer_Stone");
            deer_stone.RequiredItems.Add("RavenStone", 10, true);
            deer_stone.RequiredItems.Add("RWc_Deer", 50, true);
            deer_stone.Crafting.Set(CraftingTable.Workbench);
            deer_stone.Category.Set("Ravenwood");
            deer_stone.Snapshot();

            BuildPiece dog_metal = new(asset, "Dog_Metal");
            dog_metal.RequiredItems.Add("RavenRock", 7, true);
            dog_metal.RequiredItems.Add("RWc_Bear", 14, true);
            dog_metal.Crafting.Set(CraftingTable.Workbench);
            dog_metal.Category.Set("Ravenwood");
            dog_metal.Snapshot();

            BuildPiece dog_stone = new(asset, "Dog_Stone");
            dog_stone.RequiredItems.Add("RavenStone", 7, true);
            dog_stone.RequiredItems.Add("RWc_Deer", 35, true);
            dog_stone.Crafting.Set(CraftingTable.Workbench);
            dog_stone.Category.Set("Ravenwood");
            dog_stone.Snapshot();

            BuildPiece dolphin_metal = new(asset, "Dolphin_Metal");
            dolphin_metal.RequiredItems.Add("RavenRock", 10, true);
            dolphin_metal.RequiredItems.Add("RWc_Bear", 20, true);
            dolphin_metal.Crafting.Set(CraftingTable.Workbench);
            dolphin_metal.Category.Set("Ravenwood");
            dolphin_metal.Snapshot();

            BuildPiece dolphin_stone = new(asset, "Dolphin_Stone");
            dolphin_stone.RequiredItems.Add("RavenStone", 10, true);
            dolphin_stone.RequiredItems.Add("RWc_Deer", 50, true);
            dolphin_stone.Crafting.Set(CraftingTable.Workbench);
            dolphin_stone.Category.Set("Ravenwood");
            dolphin_stone.Snapshot();

            BuildPiece eagle_metal = new(asset, "Eagle_Metal");
            eagle_metal.RequiredItems.Add("RavenRock", 10, true);
            eagle_metal.RequiredItems.Add("RWc_Bear", 20, true);
            eagle_metal.Crafting.Set(CraftingTable.Workbench);
            eagle_metal.Category.Set("Ravenwood");
            eagle_metal.Snapshot();

            BuildPiece eagle_stone = new(asset, "Eagle_Stone");
            eagle_stone.RequiredItems.Add("RavenStone", 10, true);
            eagle_stone.RequiredItems.Add("RWc_Deer", 50, true);
            eagle_stone.Crafting.Set(CraftingTable.Workbench);
            eagle_stone.Category.Set("Ravenwood");
            eagle_stone.Snapshot();

            BuildPiece goat_metal = new(asset, "Goat_Metal");
            goat_metal.RequiredItems.Add("RavenRock", 8, true);
            goat_metal.RequiredItems.Add("RWc_Bear", 16, true);
            goat_metal.Crafting.Set(CraftingTable.Workbench);
            goat_metal.Category.Set("Ravenwood");
            goat_metal.Snapshot();

            BuildPiece goat_stone = new(asset, "Goat_Stone");
            goat_stone.RequiredItems.Add("RavenStone", 8, true);
            goat_stone.RequiredItems.Add("RWc_Deer", 40, true);
            goat_stone.Crafting.Set(CraftingTable.Workbench);
            goat_stone.Category.Set("Ravenwood");
            goat_stone.Snapshot();

            BuildPiece raven_metal = new(asset, "Raven_Metal");
            raven_metal.RequiredItems.Add("RavenRock", 5, true);
            raven_metal.RequiredItems.Add("RWc_Bear", 10, true);
            raven_metal.Crafting.Set(CraftingTable.Workbench);
            raven_metal.Category.Set("Ravenwood");
            raven_metal.Snapshot();

            BuildPiece raven_stone = new(asset, "Raven_Stone_Statue");
            raven_stone.RequiredItems.Add("RavenStone", 5, true);
            raven_stone.RequiredItems.Add("RWc_Deer", 25, true);
            raven_stone.Crafting.Set(CraftingTable.Workbench);
            raven_stone.Category.Set("Ravenwood");
            raven_stone.Snapshot();

            BuildPiece snake_metal = new(asset, "Snake_Metal");
            snake_metal.RequiredItems.Add("RavenRock", 6, true);
            snake_metal.RequiredItems.Add("RWc_Bear", 12, true);
            snake_metal.Crafting.Set(CraftingTable.Workbench);
            snake_metal.Category.Set("Ravenwood");
            snake_metal.Snapshot();

            BuildPiece snake_stone = new(asset, "Snake_Stone");
            snake_stone.RequiredItems.Add("RavenStone", 6, true);
            snake_stone.RequiredItems.Add("RWc_Deer", 30, true);
            snake_stone.Crafting.Set(CraftingTable.Workbench);
            snake_stone.Category.Set("Ravenwood");
            snake_stone.Snapshot();

            BuildPiece wolf1_metal = new(asset, "Wolf_1_Metal");
            wolf1_metal.RequiredItems.Add("RavenRock", 7, true);
            wolf1_metal.RequiredItems.Add("RWc_Bear", 14, true);
            wolf1_metal.Crafting.Set(CraftingTable.Workbench);
            wolf1_metal.Category.Set("Ravenwood");
            wolf1_metal.Snapshot();

            BuildPiece wolf1_stone = new(asset, "Wolf_1_Stone");
            wolf1_stone.RequiredItems.Add("RavenStone", 7, true);
            wolf1_stone.RequiredItems.Add("RWc_Deer", 35, true);
            wolf1_stone.Crafting.Set(CraftingTable.Workbench);
            wolf1_stone.Category.Set("Ravenwood");
            wolf1_stone.Snapshot();

            BuildPiece wolf2_metal = new(asset, "Wolf_2_Metal");
            wolf2_metal.RequiredItems.Add("RavenRock", 7, true);
            wolf2_metal.RequiredItems.Add("RWc_Bear", 14, true);
            wolf2_metal.Crafting.Set(CraftingTable.Workbench);
            wolf2_metal.Category.Set("Ravenwood");
            wolf2_metal.Snapshot();

            BuildPiece wolf2_stone = new(asset, "Wolf_2_Stone");
            wolf2_stone.RequiredItems.Add("RavenStone", 7, true);
            wolf2_stone.RequiredItems.Add("RWc_Deer", 35, true);
            wolf2_stone.Crafting.Set(CraftingTable.Workbench);
            wolf2_stone.Category.Set("Ravenwood");
            wolf2_stone.Snapshot();

            #endregion

            #region Farm House Props

            // Every farmhouse costs twice as much RWc_Deer as Ravenwood, ranging from 40 and 80 up
            // to 100 and 200.
            BuildPiece farmHouse1 = new(asset, "Farmhouse1");
            farmHouse1.RequiredItems.Add("Ravenwood", 100, true);
            farmHouse1.RequiredItems.Add("RWc_Deer", 200, true);
            farmHouse1.Crafting.Set(CraftingTable.Workbench);
            farmHouse1.Category.Set("Ravenwood");
            farmHouse1.Snapshot();

            BuildPiece farmHouse2 = new(asset, "Farmhouse2");
            farmHouse2.RequiredItems.Add("Ravenwood", 85, true);
            farmHouse2.RequiredItems.Add("RWc_Deer", 170, true);
            farmHouse2.Crafting.Set(CraftingTable.Workbench);
            farmHouse2.Category.Set("Ravenwood");
            farmHouse2.Snapshot();

            BuildPiece farmHouse3 = new(asset, "Farmhouse3");
            farmHouse3.RequiredItems.Add("Ravenwood", 80, true);
            farmHouse3.RequiredItems.Add("RWc_Deer", 160, true);
            farmHouse3.Crafting.Set(CraftingTable.Workbench);
            farmHouse3.Category.Set("Ravenwood");
            farmHouse3.Snapshot();

            BuildPiece farmHouse4 = new(asset, "Farmhouse4");
            farmHouse4.RequiredItems.Add("Ravenwood", 70, true);
            farmHouse4.RequiredItems.Add("RWc_Deer", 140, true);
            farmHouse4.Crafting.Set(CraftingTable.Workbench);
            farmHouse4.Category.Set("Ravenwood");
            farmHouse4.Snapshot();

            BuildPiece farmHouse5 = new(asset, "Farmhouse5");
            farmHouse5.RequiredItems.Add("Ravenwood", 40, true);
            farmHouse5.RequiredItems.Add("RWc_Deer", 80, true);
            farmHouse5.Crafting.Set(CraftingTable.Workbench);
            farmHouse5.Category.Set("Ravenwood");
            farmHouse5.Snapshot();

            BuildPiece farmHouse6 = new(asset, "Farmhouse6");
            farmHouse6.RequiredItems.Add("Ravenwood", 80, true);
            farmHouse6.RequiredItems.Add("RWc_Deer", 160, true);
            farmHouse6.Crafting.Set(CraftingTable.Workbench);
            farmHouse6.Category.Set("Ravenwood");
            farmHouse6.Snapshot();

            BuildPiece farmHouse7 = new(asset, "Farmhouse7");
            farmHouse7.RequiredItems.Add("Ravenwood", 100, true);
            farmHouse7.RequiredItems.Add("RWc_Deer", 200, true);
            farmHouse7.Crafting.Set(CraftingTable.Workbench);
            farmHouse7.Category.Set("Ravenwood");
            farmHouse7.Snapshot();

            BuildPiece farmHouse8 = new(asset, "Farmhouse8");
            farmHouse8.RequiredItems.Add("Ravenwood", 50, true);
            farmHouse8.RequiredItems.Add("RWc_Deer", 100, true);
            farmHouse8.Crafting.Set(CraftingTable.Workbench);
            farmHouse8.Category.Set("Ravenwood");
            farmHouse8.Snapshot();

            BuildPiece farmHouse9 = new(asset, "Farmhouse9");
            farmHouse9.RequiredItems.Add("Ravenwood", 70, true);
            farmHouse9.RequiredItems.Add("RWc_Deer", 140, true);
            farmHouse9.Crafting.Set(CraftingTable.Workbench);
            farmHouse9.Category.Set("Ravenwood");
            farmHouse9.Snapshot();

            BuildPiece farmHouse10 = new(asset, "Farmhouse10");
            farmHouse10.RequiredItems.Add("Ravenwood", 70, true);
            farmHouse10.RequiredItems.Add("RWc_Deer", 140, true);
            farmHouse10.Crafting.Set(CraftingTable.Workbench);
            farmHouse10.Category.Set("Ravenwood");
            farmHouse10.Snapshot();

            BuildPiece farmHouse11 = new(asset, "Farmhouse11");
            farmHouse11.RequiredItems.Add("Ravenwood", 100, true);
            farmHouse11.RequiredItems.Add("RWc_Deer", 200, true);
            farmHouse11.Crafting.Set(CraftingTable.Workbench);
            farmHouse11.Category.Set("Ravenwood");
            farmHouse11.Snapshot();

            BuildPiece farmHouse12 = new(asset, "Farmhouse12");
            farmHouse12.RequiredItems.Add("Ravenwood", 85, true);
            farmHouse12.RequiredItems.Add("RWc_Deer", 170, true);
            farmHouse12.Crafting.Set(CraftingTable.Workbench);
            farmHouse12.Category.Set("Ravenwood");
            farmHouse12.Snapshot();

            BuildPiece farmHouse13 = new(asset, "Farmhouse13");
            farmHouse13.RequiredItems.Add("Ravenwood", 80, true);
            farmHouse13.RequiredItems.Add("RWc_Deer", 160, true);
            farmHouse13.Crafting.Set(CraftingTable.Workbench);
            farmHouse13.Category.Set("Ravenwood");
            farmHouse13.Snapshot();

            BuildPiece farmHouse14 = new(asset, "Farmhouse14");
            farmHouse14.RequiredItems.Add("Ravenwood", 70, true);
            farmHouse14.RequiredItems.Add("RWc_Deer", 140, true);
            farmHouse14.Crafting.Set(CraftingTable.Workbench);
            farmHouse14.Category.Set("Ravenwood");
            farmHouse14.Snapshot();

            BuildPiece farmHouse15 = new(asset, "Farmhouse15");
            farmHouse15.RequiredItems.Add("Ravenwood", 50, true);
            farmHouse15.RequiredItems.Add("RWc_Deer", 100, true);
            farmHouse15.Crafting.Set(CraftingTable.Workbench);
            farmHouse15.Category.Set("Ravenwood");
            farmHouse15.Snapshot();

            BuildPiece farmHouse16 = new(asset, "Farmhouse16");
            farmHouse16.RequiredItems.Add("Ravenwood", 80, true);
            farmHouse16.RequiredItems.Add("RWc_Deer", 160, true);
            farmHouse16.Crafting.Set(CraftingTable.Workbench);
            farmHouse16.Category.Set("Ravenwood");
            farmHouse16.Snapshot();

            BuildPiece farmHouse17 = new(asset, "Farmhouse17");
            farmHouse17.RequiredItems.Add("Ravenwood", 100, true);
            farmHouse17.RequiredItems.Add("RWc_Deer", 200, true);
            farmHouse17.Crafting.Set(CraftingTable.Workbench);
            farmHouse17.Category.Set("Ravenwood");
            farmHouse17.Snapshot();

            BuildPiece farmHouse18 = new(asset, "Farmhouse18");
            farmHouse18.RequiredItems.Add("Ravenwood", 80, true);
            farmHouse18.RequiredItems.Add("RWc_Deer", 160, true);
            farmHouse18.Crafting.Set(CraftingTable.Workbench);
            farmHouse18.Category.Set("Ravenwood");
            farmHouse18.Snapshot();

            BuildPiece farmHouse19 = new(asset, "Farmhouse19");
            farmHouse19.RequiredItems.Add("Ravenwood", 80, true);
            farmHouse19.RequiredItems.Add("RWc_Deer", 160, true);
            farmHouse19.Crafting.Set(CraftingTable.Workbench);
            farmHouse19.Category.Set("Ravenwood");
            farmHouse19.Snapshot();

            BuildPiece farmHouse20 = new(asset, "Farmhouse20");
            farmHouse20.RequiredItems.Add("Ravenwood", 100, true);
            farmHouse20.RequiredItems.Add("RWc_Deer", 200, true);
            farmHouse20.Crafting.Set(CraftingTable.Workbench);
            farmHouse20.Category.Set("Ravenwood");
            farmHouse20.Snapshot();

            // The signs keep a 1 to 10 ratio of Ravenwood to RWc_Deer: 1 and 10 for most of them,
            // and 3 and 30 for the entrance arch.
            BuildPiece farmSigns1 = new(asset, "Farm_BarnSign");
            farmSigns1.RequiredItems.Add("Ravenwood", 1, true);
            farmSigns1.RequiredItems.Add("RWc_Deer", 10, true);
            farmSigns1.Crafting.Set(CraftingTable.Workbench);
            farmSigns1.Category.Set("Ravenwood");
            farmSigns1.Snapshot();

            BuildPiece farmSigns2 = new(asset, "Farm_ChickenSign");
            farmSigns2.RequiredItems.Add("Ravenwood", 1, true);
            farmSigns2.RequiredItems.Add("RWc_Deer", 10, true);
            farmSigns2.Crafting.Set(CraftingTable.Workbench);
            farmSigns2.Category.Set("Ravenwood");
            farmSigns2.Snapshot();

            BuildPiece farmSigns3 = new(asset, "Farm_CowShedSign");
            farmSigns3.RequiredItems.Add("Ravenwood", 1, true);
            farmSigns3.RequiredItems.Add("RWc_Deer", 10, true);
            farmSigns3.Crafting.Set(CraftingTable.Workbench);
            farmSigns3.Category.Set("Ravenwood");
            farmSigns3.Snapshot();

            BuildPiece farmSigns4 = new(asset, "Farm_DairyBuildingsSign");
            farmSigns4.RequiredItems.Add("Ravenwood", 1, true);
            farmSigns4.RequiredItems.Add("RWc_Deer", 10, true);
            farmSigns4.Crafting.Set(CraftingTable.Workbench);
            farmSigns4.Category.Set("Ravenwood");
            farmSigns4.Snapshot();

            BuildPiece farmSigns5 = new(asset, "Farm_FarmBuildingsSign");
            farmSigns5.RequiredItems.Add("Ravenwood", 1, true);
            farmSigns5.RequiredItems.Add("RWc_Deer", 10, true);
            farmSigns5.Crafting.Set(CraftingTable.Workbench);
            farmSigns5.Category.Set("Ravenwood");
            farmSigns5.Snapshot();

            BuildPiece farmSigns6 = new(asset, "Farm_FarmEntranceArchSign");
            farmSigns6.RequiredItems.Add("Ravenwood", 3, true);
            farmSigns6.RequiredItems.Add("RWc_Deer", 30, true);
            farmSigns6.Crafting.Set(CraftingTable.Workbench);
            farmSigns6.Category.Set("Ravenwood");
            farmSigns6.Snapshot();

            BuildPiece farmSigns7 = new(asset, "Farm_FarmEntranceSign");
            farmSigns7.RequiredItems.Add("Ravenwood", 1, true);
            farmSigns7.RequiredItems.Add("RWc_Deer", 10, true);
            farmSigns7.Crafting.Set(CraftingTable.Workbench);
            farmSigns7.Category.Set("Ravenwood");
            farmSigns7.Snapshot();

            BuildPiece farmSigns8 = new(asset, "Farm_GreenhouseSign");
            farmSigns8.RequiredItems.Add("Ravenwood", 1, true);
            farmSigns8.RequiredItems.Add("RWc_Deer", 10, true);
            farmSigns8.Crafting.Set(CraftingTable.Workbench);
            farmSigns8.Category.Set("Ravenwood");
            farmSigns8.Snapshot();

            BuildPiece farmSigns9 = new(asset, "Farm_ShedSign");
            farmSigns9.RequiredItems.Add("Ravenwood", 1, true);
            farmSigns9.RequiredItems.Add("RWc_Deer", 10, true);
            farmSigns9.Crafting.Set(CraftingTable.Workbench);
            farmSigns9.Category.Set("Ravenwood");
            farmSigns9.Snapshot();

            BuildPiece farmSigns10 = new(asset, "Farm_StableSign");
            farmSigns10.RequiredItems.Add("Ravenwood", 1, true);
            farmSigns10.RequiredItems.Add("RWc_Deer", 10, true);
            farmSigns10.Crafting.Set(CraftingTable.Workbench);
            farmSigns10.Category.Set("Ravenwood");
            farmSigns10.Snapshot();

            #endregion

            #region Stations

            // Stations are placed without a crafting table. RavencoreStation is the only one that
            // needs RWc_Wolf and RWc_Lion, alongside RavenRune and RWc_Snake.
            BuildPiece ravencoreStation = new(asset, "RavencoreStation");
            ravencoreStation.RequiredItems.Add("RavenRune", 10, true);
            ravencoreStation.RequiredItems.Add("RWc_Snake", 10, true);
            ravencoreStation.RequiredItems.Add("RWc_Wolf", 4, true);
            ravencoreStation.RequiredItems.Add("RWc_Lion", 2, true);
            ravencoreStation.Crafting.Set(CraftingTable.None);
            ravencoreStation.Category.Set("Ravenwood");
            ravencoreStation.Snapshot();

            // Each raw-material station costs 10 of each of the four inputs used by the recipe of
            // the item crafted there. This one matches the RavenRation recipe.
            BuildPiece rationStation = new(asset, "RationStation");
            rationStation.RequiredItems.Add("Raspberry", 10, true);
            rationStation.RequiredItems.Add("Blueberries", 10, true);
            rationStation.RequiredItems.Add("Mushroom", 10, true);
            rationStation.RequiredItems.Add("MushroomYellow", 10, true);
            rationStation.Crafting.Set(CraftingTable.None);
            rationStation.Category.Set("Ravenwood");
            rationStation.Snapshot();

            BuildPiece rockStation = new(asset, "RockStation");
            rockStation.RequiredItems.Add("TinOre", 10, true);
            rockStation.RequiredItems.Add("CopperOre", 10, true);
            rockStation.RequiredItems.Add("Coal", 10, true);
            rockStation.RequiredItems.Add("GreydwarfEye", 10, true);
            rockStation.Crafting.Set(CraftingTable.None);
            rockStation.Category.Set("Ravenwood");
            rockStation.Snapshot();

            // Costs 5 of each custom item, half of what one RavenRune recipe asks for.
            BuildPiece runeStation = new(asset, "RuneStation");
            runeStation.RequiredItems.Add("Ravenwood", 5, true);
            runeStation.RequiredItems.Add("RavenStone", 5, true);
            runeStation.RequiredItems.Add("RavenRock", 5, true);
            runeStation.RequiredItems.Add("RavenRation", 5, true);
            runeStation.Crafting.Set(CraftingTable.None);
            runeStation.Category.Set("Ravenwood");
            runeStation.Snapshot();

            BuildPiece stoneStation = new(asset, "StoneStation");
            stoneStation.RequiredItems.Add("Flint", 10, true);
            stoneStation.RequiredItems.Add("BoneFragments", 10, true);
            stoneStation.RequiredItems.Add("Stone", 10, true);
            stoneStation.RequiredItems.Add("Honey", 10, true);
            stoneStation.Crafting.Set(CraftingTable.None);
            stoneStation.Category.Set("Ravenwood");
            stoneStation.Snapshot();

            // The RavenWood item's recipe points at this prefab name as its crafting station, so
            // the two strings must stay equal.
            BuildPiece woodStation = new(asset, "WoodStation");
            woodStation.RequiredItems.Add("Wood", 10, true);
            woodStation.RequiredItems.Add("FineWood", 10, true);
            woodStation.RequiredItems.Add("RoundLog", 10, true);
            woodStation.RequiredItems.Add("Resin", 10, true);
            woodStation.Crafting.Set(CraftingTable.None);
            woodStation.Category.Set("Ravenwood");
            woodStation.Snapshot();

            #endregion

            #region Tiles

            // The 4x tiles cost exactly four times the single tiles: 4 RavenStone and 16 RWc_Deer,
            // against 1 and 4.
            BuildPiece runestone1x = new(asset, "RuneStoneTileFloor");
            runestone1x.RequiredItems.Add("RavenStone", 1, true);
            runestone1x.RequiredItems.Add("RWc_Deer", 4, true);
            runestone1x.Crafting.Set(CraftingTable.Workbench);
            runestone1x.Category.Set("Ravenwood");
            runestone1x.Snapshot();

            BuildPiece runestone1xNoDiamonds = new(asset, "RuneStoneTileFloor_NoDiamonds");
            runestone1xNoDiamonds.RequiredItems.Add("RavenStone", 1, true);
            runestone1xNoDiamonds.RequiredItems.Add("RWc_Deer", 4, true);
            runestone1xNoDiamonds.Crafting.Set(CraftingTable.Workbench);
            runestone1xNoDiamonds.Category.Set("Ravenwood");
            runestone1xNoDiamonds.Snapshot();

            BuildPiece runestone4x = new(asset, "RuneStoneTileFloor4x");
            runestone4x.RequiredItems.Add("RavenStone", 4, true);
            runestone4x.RequiredItems.Add("RWc_Deer", 16, true);
            runestone4x.Crafting.Set(CraftingTable.Workbench);
            runestone4x.Category.Set("Ravenwood");
            runestone4x.Snapshot();

            BuildPiece runestone4xNoDiamonds = new(asset, "RuneStoneTileFloor_NoDiamonds4x");
            runestone4xNoDiamonds.RequiredItems.Add("RavenStone", 4, true);
            runestone4xNoDiamonds.RequiredItems.Add("RWc_Deer", 16, true);
            runestone4xNoDiamonds.Crafting.Set(CraftingTable.Workbench);
            runestone4xNoDiamonds.Category.Set("Ravenwood");
            runestone4xNoDiamonds.Snapshot();

            #endregion

            #region RationCollector

            // Needs 20 RavenRation, one RavenRune, and 4 each of RWc_Wolf and RWc_Lion, and is
            // placed without a station. Its prefab name is also the key passed to RegisterLayout
            // below.
            BuildPiece ravenRationCollector = new(asset, "RavenRationCollector");
            ravenRationCollector.RequiredItems.Add("RavenRation", 20, true);
            ravenRationCollector.RequiredItems.Add("RavenRune", 1, true);
            ravenRationCollector.RequiredItems.Add("RWc_Wolf", 4, true);
            ravenRationCollector.RequiredItems.Add("RWc_Lion", 4, true);
            ravenRationCollector.Crafting.Set(CraftingTable.None);
            ravenRationCollector.Category.Set("Ravenwood");
            ravenRationCollector.Snapshot();

            // Only the collector's wooden altar gets the game's piece shader.
            Transform ravenAltar = ravenRationCollector.Prefab.transform.Find("New/WoodenAltar");
            // Find takes a path relative to the prefab root. If the hierarchy has no
            // New/WoodenAltar, the swap is skipped without an error and the collector is still
            // registered. The call's return value is discarded.
            if (ravenAltar != null)
            {
                _ = MaterialReplacer.RegisterGameObjectForShaderSwap(ravenAltar.gameObject, MaterialReplacer.ShaderType.PieceShader);
            }

            // Register which item belongs in which basket of the collector.
            Collector.Collector.RegisterLayout("RavenRationCollector", new List<Collector.Collector.SlotLayout>
            {
                new() { ItemName = "Mushroom" },
                new() { ItemName = "MushroomYellow" },
                new() { ItemName = "Raspberry", MarkerName = "Raspberries" },
                new() { ItemName = "Blueberries" },
            });

            #endregion

            // Patches every Harmony-annotated class in this assembly. It runs after all
            // registration, so if anything above throws, no patch is applied.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            // Starts watching the config file as the last step of Awake.
            SetupWatcher();
        }

        /// <summary>
        /// Adds CustomText to every direct child of the prefab's "Canvas" child. Enumerating a
        /// Transform yields its children typed as object, hence the cast. A Canvas with no children
        /// adds nothing. If there is no Canvas at all, Find returns null and the foreach throws.
        /// </summary>
        void SetAsBoard(GameObject go)
        {
            foreach(var canvas in go.transform.Find("Canvas"))
            {
                ((Transform)canvas).gameObject.AddComponent<CustomText>();
            }
        }

        /// <summary>
        /// Finds the one embedded resource whose name ends with filename and loads it as an
        /// AssetBundle. Single throws if no name matches or if several do. For example,
        /// "ravenwood_bookshelves" would also match a resource named "extra_ravenwood_bookshelves".
        /// </summary>
        private static AssetBundle GetAssetBundle(string filename)
        {
            Assembly execAssembly = Assembly.GetExecutingAssembly();
            string resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));

            using Stream stream = execAssembly.GetManifestResourceStream(resourceName)!;
            // Loads the bundle synchronously from the resource stream and returns it to Awake.
            return AssetBundle.LoadFromStream(stream);
        }

        /// <summary>
        /// Writes the current config values back to the file when Unity destroys the plugin object.
        /// </summary>
        private void OnDestroy()
        {
            Config.Save();
        }

        /// <summary>
        /// Watches BepInEx's config folder for the plugin's own file and sends change, creation and
        /// rename events to one handler. IncludeSubdirectories also reports a file of the same name
        /// in a subfolder, but the handler only reloads when the top-level file exists.
        /// </summary>
        private void SetupWatcher()
        {
            FileSystemWatcher watcher = new(BepInEx.Paths.ConfigPath, ConfigFileName);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            watcher.IncludeSubdirectories = true;
            // BepInEx's SynchronizingObject marshals the watcher's events onto Unity's main
            // thread. The reload, and any SettingChanged handlers it triggers, therefore run there
            // instead of on a thread-pool thread.
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Returns early when the file no longer exists, for instance after it is renamed away.
        /// Otherwise it rereads every entry from disk.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                RavenwoodRestorationsLogger.LogDebug("ReadConfigValues called");
                // Reload rereads the whole file into the bound entries of this plugin's Config.
                Config.Reload();
            }
            catch
            {
                // Any exception from the reload is caught and logged as two errors, so a malformed
                // file never throws out of the watcher callback.
                RavenwoodRestorationsLogger.LogError($"There was an issue loading your {ConfigFileName}");
                RavenwoodRestorationsLogger.LogError("Please check your config entries for spelling and format!");
            }
        }


        #region ConfigOptions

        /// <summary>
        /// Binds one entry and registers it with ConfigSync. The description gets " [Synced with
        /// Server]" or " [Not Synced with Server]" appended, while its value range and tags are
        /// kept. For fill time, the file shows "Minutes for a basket to go from empty to full.
        /// [Synced with Server]" with the 0.1 to 6000 range. Every entry in Awake uses the default
        /// synchronizedSetting of true.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description,
            bool synchronizedSetting = true)
        {
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            // Binds under section group and key name. A value already present in the file takes
            // precedence, and value serves only as the default.
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            // Registers the local entry with ServerSync. SynchronizedConfig then decides whether
            // the server's value replaces it on clients.
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// String-description overload. It wraps the text in a ConfigDescription with no range or
        /// tags and delegates to the overload above.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, string description,
            bool synchronizedSetting = true) =>
            config(group, name, value, new ConfigDescription(description), synchronizedSetting);

        /// <summary>
        /// Option fields that a config manager UI reads by name when an instance is placed in a
        /// ConfigDescription's tags. Fields left null leave that UI's defaults in place.
        /// UsedImplicitly stops analysers from flagging fields that are only read by reflection.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            [UsedImplicitly] public int? Order = null!;
            [UsedImplicitly] public bool? Browsable = null!;
            [UsedImplicitly] public string? Category = null!;
            [UsedImplicitly] public Action<ConfigEntryBase>? CustomDrawer = null!;
        }

        /// <summary>
        /// Value rule for KeyboardShortcut entries that accepts anything.
        /// </summary>
        class AcceptableShortcuts : AcceptableValueBase
        {
            /// <summary>
            /// Declares KeyboardShortcut as the value type this rule applies to.
            /// </summary>
            public AcceptableShortcuts() : base(typeof(KeyboardShortcut))
            {
            }

            /// <summary>
            /// Clamp returns the value unchanged, and IsValid below reports every value as valid,
            /// so nothing is ever rejected or altered.
            /// </summary>
            public override object Clamp(object value) => value;
            public override bool IsValid(object value) => true;

            /// <summary>
            /// The description text lists every key code supported by the current Unity input
            /// backend, joined with commas.
            /// </summary>
            public override string ToDescriptionString() =>
                "# Acceptable values: " + string.Join(", ", UnityInput.Current.SupportedKeyCodes);
        }
        #endregion
    }
}
