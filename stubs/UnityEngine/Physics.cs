// Stand-in for Unity's physics and navigation: queries answer "no hit".

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }
    public class CharacterController : Collider
    {
        public bool isGrounded { get; set; } = true;
        public void Move(Vector3 motion) => transform.position += motion;
    }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class Rigidbody : Component { public bool isKinematic { get; set; } }
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }
    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null };
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new Collider[0];
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }
    public struct NavMeshHit { public Vector3 position { get; set; } public Vector3 normal { get; set; } public float distance { get; set; } public bool hit { get; set; } }
    public struct NavMeshBuildSource { public NavMeshBuildSourceShape shape { get; set; } public Object sourceObject { get; set; } }
    public struct OffMeshLinkData { public Vector3 endPos { get; set; } }
    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
        internal bool Straight(Vector3 a, Vector3 b) { corners = new[] { a, b }; status = NavMeshPathStatus.PathComplete; return true; }
    }
    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly string[] areas = { "Walkable", "Not Walkable", "Jump" };
        public static int GetAreaFromName(string areaName) => Array.IndexOf(areas, areaName);
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = new NavMeshHit { position = sourcePosition, hit = true }; return true; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) => path.Straight(sourcePosition, targetPosition);
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask) { hit = new NavMeshHit { position = targetPosition }; return false; }
    }
    public static class NavMeshBuilder
    {
        public static void UpdateNavMeshData(List<NavMeshBuildSource> sources) { }
    }
    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public int avoidancePriority { get; set; } = 50;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public bool isOnNavMesh { get; set; } = true;
        public bool isOnOffMeshLink { get; set; }
        public OffMeshLinkData currentOffMeshLinkData { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 destination { get; set; }
        public Vector3 steeringTarget => path.corners.Length > 1 ? path.corners[1] : destination;
        public NavMeshPath path { get; set; } = new NavMeshPath();
        public bool hasPath => path.corners.Length > 0;
        public bool SetDestination(Vector3 target) { destination = target; return path.Straight(transform.position, target); }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => path.Straight(transform.position, targetPosition);
    }
    public class NavMeshObstacle : Behaviour { public bool carving { get; set; } }
}
