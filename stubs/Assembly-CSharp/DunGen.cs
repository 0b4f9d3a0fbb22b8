// Stand-in for the dungeon generator that the game ships.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    /// <summary>
    /// Generate has an empty body here, so no tiles are built; in DunGen it runs the generator to
    /// build the dungeon.
    /// </summary>
    public class RuntimeDungeon : MonoBehaviour { public DungeonGenerator Generator = new DungeonGenerator(); public GameObject Root; public void Generate() { } }
    public class DungeonGenerator { public GameObject Root; public DunGen.Graph.DungeonFlow DungeonFlow; }
    public class Tile : MonoBehaviour { public bool OverrideAutomaticTileBounds; public Bounds TileBoundsOverride, Bounds; }
    public class Doorway : MonoBehaviour { public List<GameObjectWeight> ConnectorPrefabWeights = new List<GameObjectWeight>(); }
    public class GameObjectWeight { public GameObject GameObject; }
    public class TileSet : ScriptableObject { public GameObjectChanceTable TileWeights = new GameObjectChanceTable(); }
    public class GameObjectChanceTable { public List<GameObjectChance> Weights = new List<GameObjectChance>(); }
    public class GameObjectChance { public GameObject Value; }
    public class DungeonArchetype : ScriptableObject { public List<TileSet> TileSets = new List<TileSet>(), BranchStartTileSets = new List<TileSet>(), BranchCapTileSets = new List<TileSet>(); }
    /// <summary>
    /// Hands back the bounds unchanged, unlike DunGen, where they are moved into world space by the
    /// transform.
    /// </summary>
    public static class UnityUtil { public static Bounds TransformBounds(Transform transform, Bounds bounds) => bounds; }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { public List<GraphNode> Nodes = new List<GraphNode>(); public List<GraphLine> Lines = new List<GraphLine>(); }
    public class GraphNode { public List<TileSet> TileSets = new List<TileSet>(); }
    public class GraphLine { public List<DungeonArchetype> DungeonArchetypes = new List<DungeonArchetype>(); }
}

// src/ only opens this namespace; one type keeps it in existence.
namespace DunGen.Adapters
{
    public abstract class BaseAdapter : MonoBehaviour { }
}
