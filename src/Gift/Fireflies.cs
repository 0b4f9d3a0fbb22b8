/*
 * Turns a Ping Scan into a guiding swarm. A postfix on the scan callback raises a static flag, and
 * the local owner's PlayerControllerB.Update postfix consumes it once its guards pass. TryCast
 * then picks a target, builds a NavMesh path and spawns one Fireflies object. Init spreads green
 * spheres along the path and parks red ones over nearby hazards. Each frame, Update slides the
 * green spheres along the looped path and circles the red ones until the object destroys itself.
 * The static cooldown and cached material are shared by every cast.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace RENLELIO.Gift;

/// <summary>
/// Fireflies: a swarm of green lights leads you back to the exit or ship.
/// Red lights hover over up to ten of the nearest mines, turrets, roof traps or live monsters.
/// </summary>
public class Fireflies : MonoBehaviour
{
    static readonly Color Green = new(0.75f, 1f, 0.35f);
    static readonly Color Red = new(1f, 0.25f, 0.2f);
    /// <summary>
    /// Cooldown runs from the cast and is longer than Life, so a swarm always ends before the next
    /// can start; Speed is units per second along the path.
    /// </summary>
    const float Life = 18f, Cooldown = 30f, Speed = 5f, DangerRadius = 30f;
    /// <summary>
    /// Starts at zero, so the first cast is never on cooldown.
    /// </summary>
    static float nextUse;
    public static float NextUse => nextUse;
    static Material mat;

    /// <summary>
    /// A green phase is both its distance offset along the path and a jitter seed; red entries keep
    /// a fixed hover anchor.
    /// </summary>
    readonly List<(Transform t, float phase)> swarm = new();
    readonly List<(Transform t, Vector3 anchor, float phase)> danger = new();
    Vector3[] path;
    /// <summary>
    /// len is the summed path length used to wrap positions; t0 is the spawn time that age counts
    /// from.
    /// </summary>
    float len, t0;

    public static void TryCast(GameNetcodeStuff.PlayerControllerB p)
    {
        if (Time.time < nextUse)
        {
            // Seconds are rounded up, so 12.2 remaining shows as 13.
            HUDManager.Instance?.DisplayTip(Loc.T("어둠 속 반딧불"), Loc.T($"재사용 대기 {Mathf.CeilToInt(nextUse - Time.time)}초"));
            return;
        }
        var target = Target(p);
        if (target == null) return;
        var path = new NavMeshPath();
        // Both ends are snapped to the NavMesh, within 5 units of the player and 8 of the target;
        // any failure returns without starting the cooldown.
        if (!NavMesh.SamplePosition(p.transform.position, out var near, 5f, NavMesh.AllAreas)
            || !NavMesh.SamplePosition(target.Value, out var to, 8f, NavMesh.AllAreas)) return;
        if (!NavMesh.CalculatePath(near.position, to.position, NavMesh.AllAreas, path) || path.corners.Length < 2) return;
        // The cooldown starts only once a path of at least two corners exists.
        nextUse = Time.time + Cooldown;
        var go = new GameObject("RENLELIO_Fireflies");
        // The caster's position becomes the centre of the danger search.
        go.AddComponent<Fireflies>().Init(path.corners, p.transform.position);
    }

    static Vector3? Target(GameNetcodeStuff.PlayerControllerB p)
    {
        if (p.isInsideFactory)
        {
            // Inside, head for the exit with the shortest walking path. Outside, head for the ship.
            var doors = Object.FindObjectsOfType<EntranceTeleport>().Where(e => e != null && !e.isEntranceToBuilding).ToList();
            // Doors not flagged isEntranceToBuilding are the ones leading out; with none, no cast
            // happens.
            if (doors.Count == 0) return null;
            return doors.OrderBy(e => PathLen(p.transform.position, e.transform.position)).First().transform.position;
        }
        var ship = StartOfRound.Instance?.elevatorTransform;
        // A missing round or elevator transform yields null, and TryCast then does nothing.
        return ship != null ? ship.position : null;
    }

    static float PathLen(Vector3 from, Vector3 to)
    {
        var path = new NavMeshPath();
        if (NavMesh.SamplePosition(from, out var a, 5f, NavMesh.AllAreas)
            && NavMesh.SamplePosition(to, out var b, 8f, NavMesh.AllAreas)
            && NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path) && path.corners.Length > 1)
        {
            float d = 0f;
            for (int i = 1; i < path.corners.Length; i++) d += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            return d;
        }
        // Unreachable targets score three times the straight distance, so a door 20 units away
        // with no path ranks as 60 and loses to a reachable door with a 50-unit path.
        return Vector3.Distance(from, to) * 3f;
    }

    void Init(Vector3[] corners, Vector3 origin)
    {
        // Corners are raised 1.1 units so the lights float above the floor.
        path = corners.Select(c => c + Vector3.up * 1.1f).ToArray();
        for (int i = 1; i < path.Length; i++) len += Vector3.Distance(path[i - 1], path[i]);
        t0 = Time.time;
        // One bug per 3 units of path, kept between 8 and 40: a 50-unit path gives ceil(16.7) =
        // 17, a 10-unit path is raised to 8, and a 200-unit path is cut to 40.
        int n = Mathf.Clamp(Mathf.CeilToInt(len / 3f), 8, 40);
        // Phases of i*3 space the bugs 3 units apart; only every fourth bug (0, 4, 8...) carries a
        // real light.
        for (int i = 0; i < n; i++) swarm.Add((Bug(Green, i % 4 == 0), i * 3f));

        // Danger markers: mines, turrets, roof traps and live enemies near the caster.
        var hazards = new List<Vector3>();
        foreach (var mine in Object.FindObjectsOfType<Landmine>()) if (mine != null && !mine.hasExploded) hazards.Add(mine.transform.position);
        foreach (var tur in Object.FindObjectsOfType<Turret>()) if (tur != null) hazards.Add(tur.transform.position);
        foreach (var spk in Object.FindObjectsOfType<SpikeRoofTrap>()) if (spk != null) hazards.Add(spk.transform.position);
        var rm = RoundManager.Instance;
        foreach (var e in rm != null ? rm.SpawnedEnemies : new List<EnemyAI>()) if (e != null && !e.isEnemyDead) hazards.Add(e.transform.position);
        // Only hazards within 30 units of the cast point count, nearest first and ten at most.
        // Each gets a lit red bug 1.3 units above it, with a random phase from 0 to 10.
        foreach (var h in hazards.Where(s => Vector3.Distance(s, origin) <= DangerRadius)
                                 .OrderBy(s => Vector3.Distance(s, origin)).Take(10))
            danger.Add((Bug(Red, true), h + Vector3.up * 1.3f, Random.value * 10f));
    }

    Transform Bug(Color c, bool light)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Removing the collider keeps the sphere from blocking anything. Parenting it makes
        // destroying the swarm object remove every bug.
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(transform);
        go.transform.localScale = Vector3.one * 0.07f;
        var rend = go.GetComponent<Renderer>();
        if (mat == null)
        {
            // If the HDRP unlit shader is not found, the renderer's own material becomes the
            // template.
            var sh = Shader.Find("HDRP/Unlit");
            mat = sh != null ? new Material(sh) : rend.material;
        }
        rend.material = new Material(mat);
        // The unlit colour is scaled by 4 for a brighter glow; color is also set for shaders that
        // read that property.
        rend.material.SetColor("_UnlitColor", c * 4f);
        rend.material.color = c;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        if (light)
        {
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = c; l.range = 4f; l.shadows = LightShadows.None;
            var a = go.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            a.intensity = 60f; a.range = 4f;
        }
        return go.transform;
    }

    void OnDestroy()
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true))
            if (r != null && r.sharedMaterial != null) Destroy(r.sharedMaterial);
    }

    Vector3 At(float d)
    {
        // Distance wraps around the total length, so bugs that pass the end restart at the first
        // corner. With segments 4 and 6 (len 10), d 13 becomes 3 and lands three quarters along
        // the first segment.
        d = Mathf.Repeat(d, len);
        for (int i = 1; i < path.Length; i++)
        {
            float s = Vector3.Distance(path[i - 1], path[i]);
            if (d <= s) return Vector3.Lerp(path[i - 1], path[i], s <= 0 ? 0 : d / s);
            d -= s;
        }
        return path[path.Length - 1];
    }

    void Update()
    {
        float age = Time.time - t0;
        // The swarm also ends as soon as inShipPhase turns true or StartOfRound is gone.
        if (age > Life || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
        { Destroy(gameObject); return; }
        // Full size until 2 seconds remain, then linear to zero: at age 17, fade is 0.5.
        float fade = Mathf.Clamp01((Life - age) / 2f);
        foreach (var (t, phase) in swarm)
        {
            if (t == null) continue;
            float at = phase + age * Speed;
            // Jitter reaches 0.25 units on x and z and 0.125 on y around the path point.
            var jig = new Vector3(
                Mathf.Sin(age * 3f + phase),
                Mathf.Sin(age * 4.3f + phase * 1.7f) * 0.5f,
                Mathf.Cos(age * 2.6f + phase)) * 0.25f;
            t.position = At(at) + jig;
            // Size pulses between 0.8 and 1.2 of 0.07, times fade.
            t.localScale = Vector3.one * 0.07f * fade * (0.8f + 0.4f * Mathf.Sin(age * 9f + phase));
        }
        foreach (var (t, anchor, phase) in danger)
        {
            if (t == null) continue;
            float k = age * 2.2f + phase;
            // Red bugs circle their anchor at a 0.5-unit radius and bob up to 0.25 units.
            t.position = anchor + new Vector3(Mathf.Cos(k) * 0.5f, Mathf.Sin(k * 1.7f) * 0.25f, Mathf.Sin(k) * 0.5f);
            t.localScale = Vector3.one * 0.09f * fade;
        }
    }
}

/// <summary>Listens to Ping Scan. Patching the InputAction callback follows the player's key rebinding.</summary>
[HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
static class FirefliesScan
{
    /// <summary>
    /// Only raises the flag; the cast waits for the local player's next Update.
    /// </summary>
    static void Postfix() => FirefliesInput.Scanned = true;
}

/// <summary>Casts the fireflies after a scan when the local player holds the card.</summary>
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
static class FirefliesInput
{
    public static bool Scanned;
    static void Postfix(GameNetcodeStuff.PlayerControllerB __instance)
    {
        try
        {
            var p = __instance;
            // Only the local, living, controlled player's instance acts on the flag.
            if (!p.IsOwner || !p.isPlayerControlled || p.isPlayerDead) return;
            if (p.inTerminalMenu || p.isTypingChat || p.quickMenuManager.isMenuOpen) return;
            if (Vote.Offer != null) return;
            if (!Plugin.Has(c => c.Fireflies)) return;
            // The flag is cleared only after the earlier guards pass, so a scan made while typing,
            // in the terminal or during an offer fires once those clear.
            if (!Scanned) return;
            Scanned = false;
            // A scan during cooldown is consumed here and ignored without a tip.
            if (Time.time < Fireflies.NextUse) return;
            Fireflies.TryCast(p);
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("fireflies: " + ex.Message); }
    }
}
