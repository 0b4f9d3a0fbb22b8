// Stand-in for Unity's physics and navigation: queries answer "no hit".

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class Collider : Component { }
    public struct RaycastHit { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}

namespace UnityEngine.AI
{
    public struct NavMeshBuildSource { }
    public class NavMeshPath { }
    public class NavMeshObstacle : Behaviour { }
}
