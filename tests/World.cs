// A small game scene for the tests: the host's network manager, the round objects, a terminal and
// the local player, made the way the game makes them (objects with components, then a frame so
// their Start runs). Dispose removes every object it made and clears the cards the host owns.
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Controller;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RENLELIO.Tests
{
    public sealed class World : IDisposable
    {
        readonly List<GameObject> made = new List<GameObject>();
        public NetworkManager Net;
        public GameNetworkManager Game;
        public StartOfRound Round;
        public RoundManager Manager;
        public TimeOfDay Time;
        public HUDManager Hud;
        public Terminal Terminal;
        public PlayerControllerB Me;

        /// <summary>A scene on the host (client id 0), or on client `clientId` when host is false.</summary>
        public static World Start(bool host = true, ulong clientId = 1, int players = 4)
        {
            var w = new World();
            w.Net = w.Add<NetworkManager>();
            if (host) w.Net.StartHost(); else w.Net.StartClient(clientId);
            var all = new PlayerControllerB[players];
            for (int i = 0; i < players; i++)
            {
                all[i] = w.Add<PlayerControllerB>("Player" + i);
                all[i].playerClientId = (ulong)i;
                all[i].actualClientId = (ulong)i;
            }
            w.Me = all[host ? 0 : (int)clientId];
            w.Me.isPlayerControlled = true;
            // The game gives each player's object to its client.
            if (!host) { var no = w.Me.gameObject.AddComponent<NetworkObject>(); no.Spawn(); no.ChangeOwnership(clientId); }
            w.Game = w.Add<GameNetworkManager>();
            w.Game.localPlayerController = w.Me;
            w.Game.isHostingGame = host;
            w.Time = w.Add<TimeOfDay>();
            w.Manager = w.Add<RoundManager>();
            w.Hud = w.Add<HUDManager>();
            w.Terminal = w.Add<Terminal>();
            // The round's scene data is in place before its Awake, as the engine loads it.
            var round = new GameObject("StartOfRound");
            w.made.Add(round);
            round.SetActive(false);
            w.Round = round.AddComponent<StartOfRound>();
            w.Round.allPlayerScripts = all;
            w.Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            round.SetActive(true);
            Engine.Step();
            return w;
        }

        public static bool ControllerPatched(MethodBase m) => Harmony.GetPatchInfo(m)?.Owners.Contains("renlelio.controller") == true;

        /// <summary>Runs the controller's Awake again from a clean state, as a new start would.</summary>
        public static void RestartController()
        {
            new Harmony("renlelio.controller").UnpatchAll("renlelio.controller");
            ((System.Collections.IDictionary)typeof(Ctl).GetField("state", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            new GameObject("restart").AddComponent<ControllerPlugin>();
        }

        public T Add<T>(string name = null) where T : Component
        {
            var g = new GameObject(name ?? typeof(T).Name);
            made.Add(g);
            return g.AddComponent<T>();
        }

        public void Dispose()
        {
            foreach (var g in made) Object.Destroy(g);
            Plugin.Owned.Clear();
            Vote.Close();
        }
    }
}
