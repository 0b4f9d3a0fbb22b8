// Stand-in for Unity's physics and navigation: Raycast and OverlapSphere test colliders' bounds,
// the other queries answer "no hit".

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// Move only shifts the position by the full motion, with no collision or sliding, and it
        /// leaves isGrounded unchanged, unlike Unity, where Move stops at colliders and sets
        /// isGrounded.
        /// </summary>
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
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Room", null, null, "Colliders", null, null, null, null, null, null, null, "Enemies", null, null, null, null, "DecalStickableSurface", "Terrain", null, null, null, null, null, null };
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        /// <summary>Stand-in: the nearest live collider whose bounds the ray enters within maxDistance (a ray starting inside a box misses it).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default; var d = direction.normalized; float best = maxDistance;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds; float near = 0f, far = float.MaxValue; int axis = -1; bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Mathf.Abs(d[i]) < 1e-6f) { miss = origin[i] < b.min[i] || origin[i] > b.max[i]; continue; }
                    float t1 = (b.min[i] - origin[i]) / d[i], t2 = (b.max[i] - origin[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; axis = i; }
                    far = Mathf.Min(far, t2); miss = near > far;
                }
                if (miss || axis < 0 || near > best) continue;
                var n = Vector3.zero; n[axis] = d[axis] > 0f ? -1f : 1f;
                best = near; hitInfo = new RaycastHit { point = origin + d * near, normal = n, distance = near, collider = c };
            }
            return hitInfo.collider != null;
        }
        /// <summary>
        /// Both Linecast overloads always give false in this stub, while Unity reports any collider
        /// on the segment.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        /// <summary>Stand-in: the live colliders whose bounds meet the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Live(layerMask, queryTriggerInteraction).Where(c => { var b = c.bounds; return (Vector3.Max(b.min, Vector3.Min(position, b.max)) - position).sqrMagnitude <= radius * radius; }).ToArray();
        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        /// <summary>
        /// CheckSphere always gives false in this stub, while Unity gives true if any collider on
        /// the mask overlaps the sphere, even where OverlapSphere above would find one.
        /// </summary>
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
        /// <summary>
        /// SamplePosition always hits, at the source position itself, unlike Unity, which snaps to
        /// the nearest navmesh point within maxDistance and can fail.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = new NavMeshHit { position = sourcePosition, hit = true }; return true; }
        /// <summary>
        /// The path is always the straight two-corner segment with status PathComplete, while Unity
        /// follows the navmesh and can give a partial or invalid path.
        /// </summary>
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
        /// <summary>
        /// The straight path is ready at once, unlike Unity, where SetDestination may compute the
        /// path over later frames.
        /// </summary>
        public bool SetDestination(Vector3 target) { destination = target; return path.Straight(transform.position, target); }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => path.Straight(transform.position, targetPosition);
    }
    public class NavMeshObstacle : Behaviour { public bool carving { get; set; } }
}
