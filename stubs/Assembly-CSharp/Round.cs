// Stand-in for the game's round, level and ship classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

public class StartOfRound : NetworkBehaviour { public void Awake() { } public void FirePlayersAfterDeadlineClientRpc() { } public void KickPlayer() { } public void LateUpdate() { } public void LoadShipGrabbableItems() { } public void PassTimeToNextDay() { } public void PositionSuitsOnRack() { } public void ResetShip() { } public void ResetShipFurniture() { } public void ResetStats() { } public void ReviveDeadPlayers() { } public void SetMagnetOn() { } public void SetMagnetOnClientRpc() { } public void SetPlanetsMold() { } public void ShipHasLeft() { } public void Start() { } public void StartGame() { } }
public class RoundManager : NetworkBehaviour { public void AssignRandomEnemyToVent() { } public void Awake() { } public void FinishGeneratingNewLevelClientRpc() { } public void PlayAudibleNoise() { } public void PlotOutEnemiesForNextHour() { } public void ResetEnemyVariables() { } }
public class TimeOfDay : NetworkBehaviour { }
public class GameNetworkManager : MonoBehaviour { public void LeaveLobbyAtGameStart() { } public void SaveGame() { } }
public class SelectableLevel : ScriptableObject { }
[System.Serializable] public class SpawnableEnemyWithRarity { }
[System.Serializable] public class IntWithRarity { }
[System.Serializable] public class IndoorMapType { }
public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }
public class StormyWeather : MonoBehaviour { }
public class MeteorShowers : NetworkBehaviour { }
public class EntranceTeleport : NetworkBehaviour { }
public class DoorLock : NetworkBehaviour { public void UnlockDoor() { } }
public class EnemyVent : NetworkBehaviour { }
public class BreakerBox : NetworkBehaviour { }
public class HangarShipDoor : NetworkBehaviour { }
public class StartMatchLever : NetworkBehaviour { }
public class ItemDropship : NetworkBehaviour { }
[System.Serializable] public class UnlockableItem { }
public class VehicleController : NetworkBehaviour { }
public class CozyLights : NetworkBehaviour { }
public class ShipTeleporter : NetworkBehaviour { public void SpikeTrapsReactToInverseTeleport() { } }
public class DepositItemsDesk : NetworkBehaviour { public void PlaceItemOnCounter() { } }
public class InteractTrigger : NetworkBehaviour { }
public class AnimatedObjectTrigger : NetworkBehaviour { }
public class MineshaftElevatorController : NetworkBehaviour { }
public class SoundManager : NetworkBehaviour { }
public class PlayAudioAnimationEvent : MonoBehaviour { public void PlayAudio2() { } public void PlayParticle() { } }
public class KillLocalPlayer : MonoBehaviour { public void KillPlayer() { } }
public class InitializeGame : MonoBehaviour { }
public class PreInitSceneScript : MonoBehaviour { }
public class FoliageDetailDistance : MonoBehaviour { }
public class MoveToExitSpecialAnimation : MonoBehaviour { }
