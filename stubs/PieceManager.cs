// Stand-in for the PieceManager helper library normally compiled into such plugins: build pieces go into the scene's
// prefab list and onto the hammer's piece table, in their tab, with their requirements and crafting station. Material
// and shader swaps are the renderer's part and change nothing here.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PieceManager
{
    /// <summary>
    /// Only two tables exist in this stub; the library's enum also names the game's other crafting
    /// stations.
    /// </summary>
    public enum CraftingTable { None, Workbench }

    public class Requirement
    {
        public string itemName = "";
        public int amount = 1;
        public bool recover;
    }

    public class RequiredItemList
    {
        public readonly List<Requirement> Requirements = new();

        public void Add(string itemName, int amount, bool recover) =>
            Requirements.Add(new Requirement { itemName = itemName, amount = amount, recover = recover });
    }

    public class CraftingStationList
    {
        public CraftingTable Table = CraftingTable.None;
        public void Set(CraftingTable table) => Table = table;
    }

    public class BuildingPieceCategory
    {
        public string Name = "Misc";
        public void Set(string categoryName) => Name = categoryName;
    }

    public class BuildPiece
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("PieceManager");
        internal static readonly List<BuildPiece> registeredPieces = new();
        public readonly GameObject Prefab;
        public readonly RequiredItemList RequiredItems = new();
        public readonly CraftingStationList Crafting = new();
        public readonly BuildingPieceCategory Category = new();

        static BuildPiece()
        {
            var harmony = new Harmony("org.bepinex.helpers.PieceManager");
            foreach (string method in new[] { nameof(ObjectDB.Awake), nameof(ObjectDB.CopyOtherDB) })
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), method),
                    postfix: new HarmonyMethod(typeof(BuildPiece), nameof(Patch_ObjectDB)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.Awake)),
                new HarmonyMethod(typeof(BuildPiece), nameof(Patch_ZNetSceneAwake)));
        }

        public BuildPiece(AssetBundle bundle, string prefabName)
        {
            Prefab = bundle.LoadAsset<GameObject>(prefabName);
            registeredPieces.Add(this);
        }

        /// <summary>Renders the piece's icon: the renderer's part, so nothing is drawn here.</summary>
        public void Snapshot() { }

        /// <summary>
        /// Puts each piece on the hammer's table in its tab, with the requirements that name items (others are left
        /// out with a warning) and the workbench when one is asked for.
        /// </summary>
        private static void Patch_ObjectDB(ObjectDB __instance)
        {
            PieceTable table = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (table == null) return;
            CraftingStation workbench = table.m_pieces.Find(p => p.name == "piece_workbench")?.GetComponent<CraftingStation>();
            foreach (BuildPiece buildPiece in registeredPieces)
            {
                var piece = buildPiece.Prefab.GetComponent<Piece>();
                piece.m_craftingStation = buildPiece.Crafting.Table == CraftingTable.Workbench ? workbench : null;
                piece.m_category = buildPiece.Category.Name;
                piece.m_resources = buildPiece.RequiredItems.Requirements.Select(r => Resolve(__instance, buildPiece, r))
                    .Where(r => r != null).ToArray();
                if (!table.m_categories.Contains(piece.m_category)) table.m_categories.Add(piece.m_category);
                if (!table.m_pieces.Contains(buildPiece.Prefab)) table.m_pieces.Add(buildPiece.Prefab);
            }
        }

        private static readonly HashSet<string> s_warned = new();

        private static Piece.Requirement Resolve(ObjectDB db, BuildPiece piece, Requirement requirement)
        {
            ItemDrop resource = db.GetItemPrefab(requirement.itemName)?.GetComponent<ItemDrop>();
            if (resource != null)
                return new Piece.Requirement { m_resItem = resource, m_amount = requirement.amount, m_recover = requirement.recover };
            if (s_warned.Add(piece.Prefab.name + requirement.itemName))
                Log.LogWarning($"{piece.Prefab.name}: no item named {requirement.itemName}, left out of its requirements");
            return null;
        }

        private static void Patch_ZNetSceneAwake(ZNetScene __instance)
        {
            foreach (BuildPiece piece in registeredPieces.Where(p => !__instance.m_prefabs.Contains(p.Prefab)))
                __instance.m_prefabs.Add(piece.Prefab);
        }
    }

    public static class MaterialReplacer
    {
        public enum ShaderType { PieceShader }

        public static GameObject RegisterGameObjectForShaderSwap(GameObject go, ShaderType type) => go;
        public static GameObject RegisterGameObjectForMatSwap(GameObject go, bool mockMaterials = false) => go;
    }
}
