// Stand-in for the dungeon generator that the game ships.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour { public void Generate() { } }
    public class TileSet : ScriptableObject { }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}
