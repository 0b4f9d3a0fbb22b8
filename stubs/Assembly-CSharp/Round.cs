// Stand-in for the game's round, level and ship classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public int currentLevelID;
    public bool inShipPhase = true, shipHasLanded;
    public UnlockablesList unlockablesList;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int connectedPlayersAmount, livingPlayers;
    public AudioClip[] shipCreakSFX = new AudioClip[0];
    public Transform elevatorTransform, playersContainer, shipLandingPosition, magnetPoint;
    public Transform[] playerSpawnPositions = new Transform[0];
    public ManualCameraRenderer mapScreen;
    public int randomMapSeed, collidersAndRoomMask, collidersAndRoomMaskAndDefault, daysPlayersSurvivedInARow;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public bool allPlayersDead, shipIsLeaving, shipDoorsEnabled, isChallengeFile, hangarDoorsClosed, firingPlayersCutsceneRunning, magnetOn, isObjectAttachedToMagnet, travellingToNewLevel;
    public AllItemsList allItemsList;
    public Collider shipInnerRoomBounds, shipBounds;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public VehicleController attachedVehicle;
    public float drowningTimer, companyBuyingRate = 1f;
    public List<ulong> fullyLoadedPlayers = new List<ulong>();
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public GameObject shipAnimatorObject;
    public AnimatedObjectTrigger magnetLever;
    public AudioSource magnetAudio;
    public Camera activeCamera;
    public Dissonance.DissonanceComms voiceChatModule;
    public void SetMapScreenInfoToCurrentLevel() { }
    public void SetPlayerSafeInShip() { }
    public void ShipLeaveAutomatically(bool midnight) { }
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount) { }
    public void Awake() { Instance = this; }
    public void Start() { }
    public void Update() { }
    public void LateUpdate() { }
    private void OnDestroy() { }
    public void StartGame() { }
    public void LoadShipGrabbableItems() { }
    public void ResetShipFurniture() { }
    public void ResetStats() { }
    public void ReviveDeadPlayers() { }
    public void ShipHasLeft() { }
    public void ResetShip() { }
    public void PositionSuitsOnRack() { }
    public void SetMagnetOn(bool on) { }
    public void SetMagnetOnClientRpc(bool on) { }
    public void SetPlanetsMold() { }
    public void SetPlanetsWeather() { }
    public void PassTimeToNextDay() { }
    public void FirePlayersAfterDeadlineClientRpc() { }
    public void KickPlayer() { }
    public void OnPlayerConnectedClientRpc(int assignedPlayerObjectId) { }
    private void OnPlayerDC() { }
    public void PlayerLoadedServerRpc() { }
    public void EndOfGameClientRpc() { }
    public void PlayerHasRevivedServerRpc() { }
    public void AllPlayersHaveRevivedClientRpc() { }
    public void SetShipReadyToLand() { }
    public void SyncShipUnlockablesClientRpc() { }
    public void ResetMoldStates() { }
}
public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public float scrapValueMultiplier = 1f, scrapAmountMultiplier = 1f;
    public List<int> enemySpawnTimes = new List<int>();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public System.Random EnemySpawnRandom, IndoorEnemySpawnPlacementRandom;
    private int currentHour;
    private bool powerOffPermanently;
    public int currentDungeonType, minEnemiesToSpawn, valueOfFoundScrapItems, currentEnemySpawnIndex;
    public float currentEnemyPower, currentEnemyPowerNoDeaths, currentMaxInsidePower, currentOutsideEnemyPower, currentOutsideEnemyPowerNoDeaths, currentMaxOutsidePower, totalScrapValueInLevel, scrapCollectedInLevel;
    public MineshaftElevatorController currentMineshaftElevator;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public List<GrabbableObject> scrapDroppedInShip = new List<GrabbableObject>();
    public UnityEngine.AI.NavMeshHit navHit;
    public System.Random AnomalyRandom = new System.Random();
    public GameObject mapPropsContainer;
    public Transform spawnedScrapContainer;
    public GameObject[] spawnDenialPoints = new GameObject[0], insideAINodes = new GameObject[0], outsideAINodes = new GameObject[0];
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public TimeOfDay timeScript;
    public List<ulong> playersFinishedGeneratingFloor = new List<ulong>();
    public void CollectNewScrapForThisRound(GrabbableObject scrapObject) { }
    /// <summary>
    /// This stub returns pos unchanged and ignores the other arguments, whereas the game's version
    /// samples the NavMesh near pos within sampleRadius and returns the hit point when one is
    /// found.
    /// </summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, UnityEngine.AI.NavMeshHit navMeshHit, float sampleRadius, int areaMask) => pos;
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius, UnityEngine.AI.NavMeshHit navHit, System.Random randomSeed, int layerMask, float verticalScale) => pos;
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool outside, int size) => -1;
    /// <summary>
    /// This stub ignores enemyNumber and never adds the spawned enemy to SpawnedEnemies, whereas
    /// the game's version records each enemy it spawns in that list.
    /// </summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType)
    {
        if (enemyType?.enemyPrefab == null) return default;
        var no = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f)).GetComponentInChildren<NetworkObject>();
        no?.Spawn(true); return no;
    }
    public void Awake() { Instance = this; }
    private void Update() { }
    public bool AssignRandomEnemyToVent(EnemyVent vent) => false;
    public void PlotOutEnemiesForNextHour() { }
    public void ResetEnemyVariables() { }
    public void PredictAllOutsideEnemies() { }
    public void FlickerLights(bool flickerFlashlights, bool disableFlashlights) { }
    public void SpawnOutsideHazards() { }
    public Vector3 PositionWithDenialPointsChecked(Vector3 spawnPosition, GameObject[] spawnPoints, EnemyType enemyType, float distanceFromShip) => spawnPosition;
    public void PowerSwitchOffClientRpc() { }
    public void RefreshLightsList() { }
    public void FinishGeneratingNewLevelClientRpc() { }
    public void FinishedGeneratingLevelServerRpc() { }
    public void GenerateNewLevelClientRpc() { }
    public void GenerateNewFloor() { }
    public void DespawnPropsAtEndOfRound() { }
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue) { }
    public void SpawnRandomOutsideEnemy() { }
    public void AdvanceHourAndSpawnNewBatchOfEnemies() { }
    public void RefreshEnemiesList() { }
    public void SpawnWeedEnemies() { }
    public void SpawnScrapInLevel() { }
    public void SwitchPower(bool on) { }
    public void TurnOnAllLights(bool on) { }
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange, float noiseLoudness, int playedInSameSpot = 0, bool insideClosedShip = false, int noiseID = 0) { }
    /// <summary>
    /// This stub plays nothing and always returns -1, whereas the game's version picks a clip from
    /// clipsArray, plays it as a one-shot on audioSource and returns the chosen index.
    /// </summary>
    public static int PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, bool randomize, float volume, int noiseID, int maxIndex) => -1;
    private IEnumerator turnOnLights(bool turnOn) { yield break; }
    private IEnumerator FlickerPoweredLights() { yield break; }
}
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public int quotaFulfilled, profitQuota, daysUntilDeadline, timesFulfilledQuota;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float globalTimeSpeedMultiplier = 1f;
    private bool placedFloodNavMesh;
    public int hour;
    public bool currentDayTimeStarted, insideLighting;
    public float currentDayTime, totalTime, normalizedTimeOfDay, luckValue, currentWeatherVariable, currentWeatherVariable2;
    public WeatherEffect[] effects = new WeatherEffect[0];
    public List<int> furniturePlacedAtQuotaStart = new List<int>();
    public void UpdateProfitQuotaCurrentTime() { }
    public void VoteShipToLeaveEarly() { }
    public void Awake() { Instance = this; }
    private void Update() { }
    private void SetWeatherBasedOnVariables() { }
    public void SetBeginMeteorShowerClientRpc() { }
    public void SetNewProfitQuota() { }
    public void SetBuyingRateForDay() { }
    public void SyncNewProfitQuotaClientRpc(int newProfitQuota, int overtimeBonus, int fulfilledQuota) { }
}
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "SaveFile1";
    public bool isHostingGame, isDisconnecting, gameHasStarted, disableSteam, firstTimeInMenu;
    public int gameVersionNum;
    public AudioClip buttonTuneSFX;
    public void InviteFriendsUI() { }
    public void SetLobbyJoinable(bool joinable) { }
    private void Awake() { Instance = this; }
    private void ConnectionApproval() { }
    public void Disconnect() { }
    public void LeaveLobbyAtGameStart() { }
    public void SaveGame() { }
    public void SaveGameValues() { }
    private int GetWeekNumber() => 0;
}
public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "", sceneName = "", LevelDescription = "";
    public int levelID;
    public bool planetHasTime;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>(), OutsideEnemies = new List<SpawnableEnemyWithRarity>(), DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
    public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
    public LevelAmbienceLibrary levelAmbienceClips;
    public UnityEngine.Object videoReel;
}
[System.Serializable] public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }
[System.Serializable] public class IntWithRarity { public int id, rarity; public AnimationCurve curve; public IntWithRarity(int id, int rarity, AnimationCurve curve) { this.id = id; this.rarity = rarity; this.curve = curve; } }
[System.Serializable] public class IndoorMapType { public DunGen.Graph.DungeonFlow dungeonFlow; }
[System.Serializable] public class SpawnableMapObject { public GameObject prefabToSpawn; }
[System.Serializable] public class SpawnableOutsideObjectWithRarity { public SpawnableOutsideObject spawnableObject; }
public class SpawnableOutsideObject : ScriptableObject { public GameObject prefabToSpawn; public int objectWidth; }
public class LevelAmbienceLibrary : ScriptableObject { }
[System.Serializable] public class WeatherEffect { public bool effectEnabled; }
[System.Serializable] public class FootstepSurface { public string surfaceTag; public AudioClip[] clips = new AudioClip[0]; public AudioClip hitSurfaceSFX; }
public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }
[System.Serializable] public class EndOfGameStats { public int daysSpent; public PlayerStats[] allPlayerStats = new PlayerStats[0]; }
[System.Serializable] public class PlayerStats { public int profitable; }
public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }
public class StormyWeather : MonoBehaviour
{
    private List<GrabbableObject> metalObjects = new List<GrabbableObject>();
    private GrabbableObject targetingMetalObject;
    private float getObjectToTargetInterval;
    private bool hasShownStrikeWarning;
    public ParticleSystem explosionEffectParticle, staticElectricityParticle;
    private void OnEnable() { }
    private void OnDisable() { }
    private void Update() { }
    private void BeginDay() { }
    private void LightningStrike(Vector3 strikePosition) { }
    private void PlayThunderEffects() { }
    private void SetStaticElectricityWarning() { }
}
public class MeteorShowers : NetworkBehaviour { public void ResetMeteorWeather() { } }
public class EntranceTeleport : NetworkBehaviour { public int entranceId; public bool isEntranceToBuilding; public Transform entrancePoint; public EntranceTeleport exitScript; public AudioSource entrancePointAudio; public float timeAtLastUse; public void TeleportPlayer() { } public void PlayAudioAtTeleportPositions() { } }
public class DoorLock : NetworkBehaviour
{
    private UnityEngine.AI.NavMeshObstacle navMeshObstacle;
    public bool isLocked, isPickingLock;
    public InteractTrigger doorTrigger, doorTriggerB;
    public void LockDoor(float lockPickTime) { }
    public void UnlockDoorSyncWithServer() { }
    public void UnlockDoor() { }
    public void OpenOrCloseDoor() { }
    private void OnTriggerStay(Collider other) { }
}
public class EnemyVent : NetworkBehaviour { private bool isPlayingAudio; public bool occupied, ventIsOpen, caveVent; public EnemyType enemyType; public int enemyTypeIndex; public float spawnTime; public AudioSource ventAudio; public void OpenVentClientRpc() { } public void SyncVentSpawnTimeClientRpc(int time, int enemyIndex) { } }
public class BreakerBox : NetworkBehaviour { public AudioSource breakerBoxHum; public bool isPowerOn; }
public class HangarShipDoor : NetworkBehaviour { public bool buttonsEnabled; public float doorPowerDuration; }
public class StartMatchLever : NetworkBehaviour { private bool clientSentRPC; public InteractTrigger triggerScript; public StartOfRound playersManager; private void Start() { } public void BeginHoldingInteractOnLever() { } public void PullLever() { } }
public class ItemDropship : NetworkBehaviour { public bool deliveringOrder, shipLanded; public float shipTimer; public Transform[] itemSpawnPositions = new Transform[0]; private Terminal terminalScript; private void Start() { terminalScript = FindObjectOfType<Terminal>(); } private void Update() { } private void OpenShipDoorsOnServer() { } private void LandShipOnServer() { } }
[System.Serializable] public class UnlockableItem { public string unlockableName = ""; public int unlockableType; public bool alreadyUnlocked, alwaysInStock, hasBeenUnlockedByPlayer; public GameObject prefabObject, headCostumeObject, lowerTorsoCostumeObject; public Material suitMaterial; public TerminalNode shopSelectionNode; public float luckValue; }
public class UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }
public class VehicleController : NetworkBehaviour
{
    private int turboBoosts;
    private bool jumpingInCar, keyIsInDriverHand;
    private string[] carTooltips = new string[0];
    private float steeringWheelAnimFloat, chanceToStartIgnition;
    public PlayerControllerB currentDriver;
    public bool magnetedToShip, carDestroyed, drivePedalPressed, brakePedalPressed, localPlayerInControl, honkingHorn, ignitionStarted, testingVehicleInEditor;
    public int vehicleID;
    public GameObject turboMeter, healthMeter, headlightsContainer, keyObject;
    public AudioSource hoodAudio, springAudio, engineAudio1, engineAudio2;
    public AudioClip jumpInCarSFX, engineRun, engineRun2;
    public CarGearShift gear = CarGearShift.Park;
    public Vector2 moveInputVector;
    public float steeringInput, steeringAnimValue, steeringWheelTurnSpeed;
    public UnityEngine.InputSystem.PlayerInput input;
    public ParticleSystem turboBoostParticle;
    public InteractTrigger driverSeatTrigger;
    public Vector3 positionOffset;
    public void ShiftToGearAndSync(int setGear) { }
    public void SetHonkingLocalClient(bool honk) { }
    public void ToggleHeadlightsLocalClient() { }
    public void UseTurboBoostServerRpc() { }
    private void Awake() { }
    private void Start() { }
    private void Update() { }
    private void LateUpdate() { }
    public void ActivateControl() { }
    public void DisableControl() { }
    private void GetVehicleInput() { }
    private void TryIgnition() { }
    public void RemoveKeyFromIgnition() { }
    private void SetCarEffects(float setSteering) { }
    public void SetPassengerInCar(PlayerControllerB player) { }
    public void TakeControlOfVehicle() { }
    public void AddTurboBoost() { }
    private void ReactToDamage() { }
    public void DestroyCar() { }
    private void StartMagneting() { }
    private void AddTurboBoostOnLocalClient() { }
    public void UseTurboBoostLocalClient(Vector2 dir) { }
    private void CollectItemsInTruck() { }
    private IEnumerator jerkCarUpward(Vector3 dir) { yield break; }
    private void DoTurboBoost(UnityEngine.InputSystem.InputAction.CallbackContext context) { }
}
public enum CarGearShift { Park = 1, Reverse = 2, Drive = 3 }
public class CozyLights : NetworkBehaviour { private bool cozyLightsOn; public Animator cozyLightsAnimator; public AudioSource turnOnAudio; private void Update() { } public void SetAudio() { } }
public class ShipTeleporter : NetworkBehaviour { public InteractTrigger buttonTrigger; public float cooldownAmount; public void SpikeTrapsReactToInverseTeleport() { } }
public class DepositItemsDesk : NetworkBehaviour { private System.Random CompanyLevelRandom; public GameObject[] deskObjectsContainer = new GameObject[0]; private void Start() { } public void PlaceItemOnCounter() { } }
public class InteractTrigger : NetworkBehaviour { private bool hasTriggered; public string hoverTip = ""; public bool twoHandedItemAllowed; public float timeToHold, cooldownTime, animationWaitTime; private PlayerControllerB playerScriptInSpecialAnimation; private void OnDestroy() { } }
public class AnimatedObjectTrigger : NetworkBehaviour { public AudioSource thisAudioSource; public AudioClip[] boolTrueAudios = new AudioClip[0], boolFalseAudios = new AudioClip[0]; public Animator triggerAnimator; public bool boolValue; private void Start() { } public void TriggerAnimation(PlayerControllerB playerWhoTriggered) { } }
public class MineshaftElevatorController : NetworkBehaviour { public AudioSource elevatorJingleMusic; public Transform elevatorBottomPoint; private void OnEnable() { } }
public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;
    public AudioSource ambienceAudioNonDiagetic, musicSource, ringingEarsAudio;
    private bool isInsanityMusicPlaying;
    private float timeSincePlayingLastMusic;
    public bool alternateEarsRinging, echoEnabled;
    public float earsRingingTimer;
    public int currentMixerSnapshotID;
    public AudioClip[] woodDoorOpenSFX = new AudioClip[0], woodDoorCloseSFX = new AudioClip[0];
    public UnityEngine.Audio.AudioMixer diageticMixer;
    public LevelAmbienceLibrary currentLevelAmbience;
    public void SetDiageticMixerSnapshot(int snapshotID, float transitionTime) { }
    public void SetEchoFilter(bool setEcho) { }
    private void Awake() { Instance = this; }
    private void Start() { }
    private void Update() { }
    private void PlayRandomOutsideMusic() { }
    private void ServerSoundTimer() { }
    private void LocalPlayerSoundTimer() { }
    public void PlayNonDiageticSound() { }
}
public class PlayAudioAnimationEvent : MonoBehaviour { public AudioSource audioToPlay; public AudioClip audioClip, audioClip2; public ParticleSystem particle; public void PlayAudio2() { } public void PlayParticle() { } }
public class KillLocalPlayer : MonoBehaviour { public CauseOfDeath causeOfDeath; public bool justDamage, disallowKillingInShip; public void KillPlayer(PlayerControllerB playerWhoTriggered) { } }
public class InitializeGame : MonoBehaviour { public bool runBootUpScreen; private void Start() { } }
public class PreInitSceneScript : MonoBehaviour { private void Start() { } public void ChooseLaunchOption(bool online) { } public void SkipToFinalSetting() { } }
public class FoliageDetailDistance : MonoBehaviour { public Material highDetailMaterial, lowDetailMaterial; private void Start() { } }
public class MoveToExitSpecialAnimation : MonoBehaviour { private bool listeningForInput; private float timeSinceAnimationStarted; }
public class AutoParentToShip : MonoBehaviour { private void Awake() { } }
public class HighAndLowAltitudeAudio : MonoBehaviour { private void OnEnable() { } }
public class PlaceableObjectsSurface : NetworkBehaviour { }
public class RandomScrapSpawn : MonoBehaviour { }
public class ShowerTrigger : NetworkBehaviour { private void Update() { } public void AddPlayerToShower() { } public void RemovePlayerFromShower() { } }
public class StoryLog : NetworkBehaviour { public int storyLogID; public void CollectLog() { } }
public class ShakeRigidbodies : MonoBehaviour { public Rigidbody[] rigidBodies = new Rigidbody[0]; public float shakeTimer, shakeIntensity; }
public class SpawnSyncedObject : MonoBehaviour { public GameObject spawnPrefab; }
public class ShipLights : NetworkBehaviour { public bool areLightsOn; public void SetShipLightsBoolean(bool setLights) { } }
public class ShipBuildModeManager : NetworkBehaviour { public static ShipBuildModeManager Instance; private void Awake() { Instance = this; } public void CancelBuildMode(bool cancel) { } }
