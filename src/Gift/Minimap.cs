/*
 * Draws a client-side minimap while the local player is alive on a landed moon, and tracks which
 * ground cells they have walked near, kept apart for inside and outside the facility. Update gates
 * on Active, clears the cells when the level or map seed changes, and records cells near the
 * player. It then sets the shared view centre and half-size, which place the copied map camera and
 * feed the fog mask and markers. OnGUI draws the camera texture, the mask, the markers and the
 * player puck from that same shared view.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace RENLELIO.Gift
{
    /// <summary>
    /// Client-side minimap: a live top-down RenderTexture rendered by a copy of
    /// the game's own map camera, plus a fog-of-war overlay built from the cells
    /// the player has walked near, kept apart for inside and outside. Entrance
    /// and ship markers are drawn on top. Active while alive, landed and with
    /// the Minimap card.
    /// </summary>
    public class Minimap : MonoBehaviour
    {
        /// <summary>
        /// Single instance created by Ensure; it is never reset here, so later calls do nothing.
        /// </summary>
        static Minimap inst;

        /// <summary>
        /// Cell is the grid size in metres; RevealR and DarkR are metre radii; MiniHalf is the
        /// orthographic half-size used outside fullscreen; CamUp is the camera height above the
        /// player.
        /// </summary>
        const float Cell = 3f, RevealR = 14f, DarkR = 10f, MiniHalf = 28f, CamUp = 60f;
        static readonly Texture2D white = Texture2D.whiteTexture;

        // Cells the player has walked near, keyed by whether they were inside the facility.
        readonly Dictionary<bool, HashSet<long>> seen = new() { { true, new() }, { false, new() } };

        /// <summary>
        /// Marker world positions, label keys for Loc.T and colours, rebuilt every 2 s by
        /// BuildMarks.
        /// </summary>
        readonly List<(Vector3 pos, string k, Color c)> marks = new();
        Camera cam;
        RenderTexture rt;
        Texture2D mask;
        /// <summary>
        /// maskT, revealT and markT are countdowns; Update lowers them each frame and reruns the
        /// matching work when they reach zero.
        /// </summary>
        float maskT;
        string roundKey;
        float revealT;
        bool full;
        float markT;

        /// <summary>
        /// View centre and orthographic half-size, both in metres. Update sets them, and BuildMask
        /// and OnGUI both read them so the texture, mask and markers line up.
        /// </summary>
        Vector3 viewC;
        float viewS;

        public static void Ensure()
        {
            if (inst != null) return;
            var go = new GameObject("RENLELIO_Minimap");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<Minimap>();
        }

        /// <summary>
        /// Packs x into the high 32 bits and z into the low 32 bits. Casting z to uint stops a
        /// negative z from filling the high bits, so (int)(k &gt;&gt; 32) gives x back. Example: x
        /// = -1, z = 2 packs to 0xFFFFFFFF00000002 and unpacks to -1 and 2.
        /// </summary>
        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        static bool Active(out PlayerControllerB p)
        {
            p = GameNetworkManager.Instance?.localPlayerController;
            var sr = StartOfRound.Instance;
            // All conditions must hold: a local player and round exist, the ship has landed and is
            // out of ship phase, the player is alive, and Plugin.Has reports the Minimap card.
            return p != null && sr != null && !sr.inShipPhase && sr.shipHasLanded && !p.isPlayerDead && Plugin.Has(c => c.Minimap);
        }

        void BuildCam()
        {
            if (cam != null) return;
            Camera src = null;
            // Reads the game's private map camera by reflection. Any failure leaves src null, and
            // the fallback below builds a bare camera instead.
            try { src = Traverse.Create(StartOfRound.Instance.mapScreen).Field("mapCamera").GetValue<Camera>(); }
            catch { }
            GameObject go;
            if (src != null)
            {
                go = Instantiate(src.gameObject);
                // Removes every script from the game's own assembly on the clone. Only Unity and
                // HDRP components from other assemblies stay.
                foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (m.GetType().Assembly == typeof(StartOfRound).Assembly) Destroy(m);
            }
            else
            {
                go = new GameObject("RENLELIO_MinimapCam");
                go.AddComponent<Camera>();
                go.AddComponent<HDAdditionalCameraData>();
            }
            go.name = "RENLELIO_MinimapCam";
            DontDestroyOnLoad(go);
            cam = go.GetComponent<Camera>();
            rt = new RenderTexture(512, 512, 16);
            rt.Create();
            cam.targetTexture = rt;
            cam.orthographic = true;
            cam.enabled = true;
            // A 90° pitch looks straight down, with world +z at the top of the image; OnGUI's 1 -
            // v flip depends on this.
            cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        }

        void Update()
        {
            // When inactive the camera stops rendering and fullscreen resets, so the map always
            // reopens in mini mode.
            if (!Active(out var p)) { if (cam != null) cam.enabled = false; full = false; return; }

            // A new level name or seed clears both cell sets. If there is no level, the key is
            // just "#" plus the seed.
            var lvl = StartOfRound.Instance.currentLevel?.name + "#" + StartOfRound.Instance.randomMapSeed;
            if (lvl != roundKey) { roundKey = lvl; seen[true].Clear(); seen[false].Clear(); }

            BuildCam();
            cam.enabled = true;
            bool inside = p.isInsideFactory;
            var me = p.transform.position;

            if ((revealT -= Time.deltaTime) <= 0)
            {
                revealT = 0.3f;
                // r = ceil(14 / 3) = 5 cells, so the filled disc covers the 81 cells with x² + z²
                // ≤ 25, about 15 m around the player.
                int r = Mathf.CeilToInt(RevealR / Cell);
                int cx = Mathf.FloorToInt(me.x / Cell), cz = Mathf.FloorToInt(me.z / Cell);
                for (int x = -r; x <= r; x++)
                    for (int z = -r; z <= r; z++)
                        if (x * x + z * z <= r * r) seen[inside].Add(Key(cx + x, cz + z));
            }

            var kb = Keyboard.current;
            // The M toggle is ignored while chat, the terminal or the quick menu is open.
            if (kb != null && kb.mKey.wasPressedThisFrame && !p.isTypingChat && !p.inTerminalMenu && !p.quickMenuManager.isMenuOpen) full = !full;

            // Scope: whole known floor while fullscreen (auto-zoom), else ~28m around
            if (full && !Plugin.Has(c => c.LightsOut) && seen[inside].Count > 0)
            {
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                foreach (long k in seen[inside])
                {
                    // Unpacks the Key packing; these bounds are cell indices, not metres.
                    int kx = (int)(k >> 32), kz = (int)(uint)k;
                    minX = Mathf.Min(minX, kx);
                    maxX = Mathf.Max(maxX, kx);
                    minZ = Mathf.Min(minZ, kz);
                    maxZ = Mathf.Max(maxZ, kz);
                }
                // The centre comes from cell bounds. Example: cells 0 to 9 give (0 + 9 + 1) / 2 ×
                // 3 = 15 m.
                viewC = new((minX + maxX + 1) / 2 * Cell, me.y, (minZ + maxZ + 1) / 2 * Cell);
                // The half-size covers the widest span plus an 8 m margin, clamped to 30–260 m.
                // Example: 10 cells give 10 × 3 / 2 + 8 = 23, raised to 30.
                viewS = Mathf.Clamp(Mathf.Max(maxX - minX + 1, maxZ - minZ + 1) * Cell / 2 + 8f, 30f, 260f);
            }
            else { viewC = me; viewS = MiniHalf; }
            cam.orthographicSize = viewS;
            cam.transform.position = new(viewC.x, me.y + CamUp, viewC.z);
            // With the camera 60 m up, the inside planes start 3 m above the player and reach 25 m
            // below, so geometry above that is left out. Outside, 20–180 m is used.
            cam.nearClipPlane = inside ? CamUp - 3f : 20f;
            cam.farClipPlane = inside ? CamUp + 25f : 180f;

            // The mask is refreshed only every 0.25 s, so it can trail the current view by up to
            // that long.
            if ((maskT -= Time.deltaTime) <= 0) { maskT = 0.25f; BuildMask(inside, me); }
            if ((markT -= Time.deltaTime) <= 0) { markT = 2f; BuildMarks(inside); }
        }

        void BuildMarks(bool inside)
        {
            marks.Clear();
            foreach (var t in Object.FindObjectsOfType<EntranceTeleport>())
                if (t != null && t.isEntranceToBuilding != inside)
                    marks.Add((t.transform.position, t.entranceId == 0 ? "정문" : "비상구",
                        t.entranceId == 0 ? new Color(0.3f, 1f, 0.4f) : new Color(1f, 0.6f, 0.2f)));
            if (!inside && StartOfRound.Instance?.elevatorTransform != null)
                marks.Add((StartOfRound.Instance.elevatorTransform.position, "함선", new Color(0.4f, 0.75f, 1f)));
        }

        bool Visible(Vector3 w, Vector3 me)
        {
            // With LightsOut, a marker counts as visible only within 10 m horizontally of the
            // player. Otherwise every marker shows outside, and inside a marker needs its cell in
            // the inside set.
            if (Plugin.Has(c => c.LightsOut)) return new Vector2(w.x - me.x, w.z - me.z).sqrMagnitude <= DarkR * DarkR;
            return !GameNetworkManager.Instance.localPlayerController.isInsideFactory || seen[true].Contains(Key(Mathf.FloorToInt(w.x / Cell), Mathf.FloorToInt(w.z / Cell)));
        }

        void BuildMask(bool inside, Vector3 pos)
        {
            // The mask is 128² in fullscreen and 64² in mini mode. It is recreated only when that
            // size changes.
            int size = full ? 128 : 64;
            if (mask == null || mask.width != size) { if (mask != null) Destroy(mask); mask = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp }; }
            bool lo = Plugin.Has(c => c.LightsOut);
            var seen = this.seen[inside];
            var px = new Color32[size * size];
            for (int z = 0; z < size; z++)
                for (int x = 0; x < size; x++)
                {
                    // Maps each pixel centre to world metres across the view. Example: size 64 and
                    // viewS 28 put pixel 0 at viewC.x − 27.56 m.
                    float wx = viewC.x + ((x + .5f) / size - .5f) * 2 * viewS, wz = viewC.z + ((z + .5f) / size - .5f) * 2 * viewS;
                    bool lit = lo ? new Vector2(wx - pos.x, wz - pos.z).sqrMagnitude <= DarkR * DarkR : seen.Contains(Key(Mathf.FloorToInt(wx / Cell), Mathf.FloorToInt(wz / Cell)));
                    // Lit pixels are fully transparent, so the camera image shows through; unlit
                    // pixels are opaque near-black.
                    px[z * size + x] = lit ? new Color32(0, 0, 0, 0) : new Color32(4, 8, 12, 255);
                }
            mask.SetPixels32(px);
            mask.Apply();
        }

        void OnGUI()
        {
            // Drawing is skipped while Vote.Offer is set, or while the terminal or quick menu is
            // open.
            if (cam == null || !cam.enabled || rt == null || Vote.Offer != null || !Active(out var p) || p.inTerminalMenu || p.quickMenuManager.isMenuOpen) return;

            // Fullscreen takes 80% of the shorter screen side, centred; mini mode takes 26%,
            // placed 20 px from the bottom-right corner.
            float size = full ? Mathf.Min(Screen.width, Screen.height) * 0.8f : Mathf.Min(Screen.width, Screen.height) * 0.26f;
            var box = full
                ? new Rect((Screen.width - size) / 2, (Screen.height - size) / 2, size, size)
                : new Rect(Screen.width - size - 20, Screen.height - size - 20, size, size);
            var oldG = GUI.color;
            GUI.color = new Color(0.41f, 0.85f, 0.8f, 0.9f);
            GUI.DrawTexture(new Rect(box.x - 3, box.y - 3, box.width + 6, box.height + 6), white);
            GUI.color = Color.white;
            // The camera image is drawn without alpha blending; the mask is then alpha-blended
            // over it.
            GUI.DrawTexture(box, rt, ScaleMode.StretchToFill, false);
            if (mask != null) { GUI.DrawTexture(box, mask, ScaleMode.StretchToFill, true); }

            var me = p.transform.position;
            var lbl = new GUIStyle(GUI.skin.label) { fontSize = full ? 15 : 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            foreach (var (w, k, c) in marks)
            {
                if (!Visible(w, me)) continue;
                // Markers outside the view are clamped to 3–97% of the box, so they stay pinned at
                // the edge.
                float u = Mathf.Clamp((w.x - viewC.x) / (2 * viewS) + 0.5f, 0.03f, 0.97f), v = Mathf.Clamp((w.z - viewC.z) / (2 * viewS) + 0.5f, 0.03f, 0.97f);
                var sp = new Vector2(box.x + u * box.width, box.y + (1 - v) * box.height);
                float r = full ? 14 : 10;
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(sp.x - r / 2 - 2, sp.y - r / 2 - 2, r + 4, r + 4), white);
                GUI.color = c;
                GUI.DrawTexture(new Rect(sp.x - r / 2, sp.y - r / 2, r, r), white);
                GUI.color = Color.white;
                lbl.normal.textColor = c;
                GUI.Label(new Rect(sp.x - 40, sp.y - r - 16, 80, 18), Loc.T(k), lbl);
            }

            // player puck: yellow with a heading tick
            float du = (me.x - viewC.x) / (2 * viewS) + .5f, dv = (me.z - viewC.z) / (2 * viewS) + .5f;
            var dp = new Vector2(box.x + du * box.width, box.y + (1 - dv) * box.height);
            var oldM = GUI.matrix;
            // Turns the puck and heading tick by the player's yaw. GUI.matrix is restored
            // afterwards so later drawing is not rotated.
            GUIUtility.RotateAroundPivot(p.transform.eulerAngles.y, dp);
            GUI.color = new Color(1f, 0.85f, 0.3f);
            GUI.DrawTexture(new Rect(dp.x - DarkR / 2, dp.y - DarkR / 2, DarkR, DarkR), white);
            GUI.DrawTexture(new Rect(dp.x - 2, dp.y - DarkR - 3, 4, DarkR / 2 + 4), white);
            GUI.matrix = oldM;
            GUI.color = oldG;
            var tag = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.UpperLeft };
            tag.normal.textColor = new Color(.7f, .8f, .8f);
            // The "[M]" hint is added only in mini mode.
            GUI.Label(new Rect(box.x + 6, box.y + 4, box.width, 20), Loc.T(p.isInsideFactory ? "시설 내부" : "외부") + (full ? "" : "   [M]"), tag);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    static class MinimapBoot
    {
        static void Postfix()
        {
            // Ensure returns early once an instance exists, so this can run on every Start.
            // Failures are only logged.
            try { Minimap.Ensure(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("minimap: " + e.Message); }
        }
    }
}
