// Stand-in for Jotunn: configs and entities for custom prefabs and pieces, the prefab manager with
// its vanilla-prefabs event and clones kept under an inactive holder (so they never wake), the piece
// manager that joins pieces to the hammer's table with requirements resolved through the item
// database, and a render manager that has no renderer to use.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Holds the namespace the plug-in imports; none of its helpers are used here.</summary>
    public static class GameObjectExtensions { }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string PieceTable = "";
        public string Category = "";
        public string CraftingStation = "";
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>
        /// The fixReference flag is ignored in this stub; in Jotunn it has the manager swap mock
        /// references in the prefab for the vanilla objects they name.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly List<GameObject> added = new();
        private GameObject holder;

        internal IEnumerable<GameObject> Added => added;
        internal static void InvokeVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => added.LastOrDefault(p => p.name == name) ?? Content.Prefab(name);

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));

        /// <summary>The clone lies under an inactive holder, so it never wakes.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!holder)
            {
                holder = new GameObject("Jotunn prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            var clone = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (!added.Contains(customPrefab.Prefab)) added.Add(customPrefab.Prefab);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();

        /// <summary>
        /// Joins the piece to the named piece table with its category, crafting station and
        /// requirements; false for a piece whose name is taken.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            // The piece joins the table at once, so ObjectDB must already hold the table's item;
            // Jotunn instead keeps the piece and adds it when the game's piece tables come up.
            var config = customPiece.Config;
            var table = ObjectDB.instance.GetItemPrefab(config.PieceTable).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (table.m_pieces.Any(p => p.name == customPiece.PiecePrefab.name)) return false;
            var piece = customPiece.Piece;
            // A category that names no vanilla PieceCategory falls back to Misc here, where Jotunn
            // would add it as a custom category.
            piece.m_category = Enum.TryParse<Piece.PieceCategory>(config.Category, true, out var category) ? category : Piece.PieceCategory.Misc;
            var station = PrefabManager.Instance.GetPrefab(config.CraftingStation);
            piece.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
            piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover
            }).Where(r => r.m_resItem).ToArray();
            table.m_pieces.Add(customPiece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, false));
            return true;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width = 128, Height = 128;
            public Quaternion Rotation = Quaternion.identity;
            public float ParticleSimulationTime = 5f;
            public RenderRequest(GameObject target) => Target = target;
        }

        /// <summary>
        /// Render always throws in this stub, where Jotunn renders the target to a sprite icon.
        /// </summary>
        public Sprite Render(RenderRequest request) => throw new NotSupportedException("There is no renderer here to render an icon with.");
    }
}
