// Stand-in for the game's enemy classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using GameNetcodeStuff;

public class EnemyType : ScriptableObject
{
    public string enemyName; public GameObject enemyPrefab; public GameObject nestSpawnPrefab; public float PowerLevel; public int MaxCount, numberSpawned, spawnInGroupsOf;
    public bool canDie, canBeDestroyed, hasSpawnedAtLeastOne, isOutsideEnemy, requireNestObjectsToSpawn, spawningDisabled;
    public AudioClip hitBodySFX, hitEnemyVoiceSFX, deathSFX, stunSFX; public AudioClip[] audioClips = new AudioClip[0];
    public float stunTimeMultiplier, loudnessMultiplier, timeToPlayAudio;
}
public class EnemyBehaviourState { public string name; public AudioClip SFXClip, VoiceClip; public bool playOneShotVoice; }
public class EnemyAICollisionDetect : MonoBehaviour, IHittable { public EnemyAI mainScript; public bool onlyCollideWhenGrounded, alwaysAllowHitting; }
public class EnemyAnimationEvent : MonoBehaviour { public EnemyAI mainScript; }
public class Threat { public IVisibleThreat threatScript; }
public interface IVisibleThreat { }

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType; public int enemyHP; public bool isEnemyDead, isOutside, inSpecialAnimation, moveTowardsDestination, movingTowardsTargetPlayer, removedPowerLevel;
    public NavMeshAgent agent; public int agentMask; public NavMeshPath path1 = new NavMeshPath(); public float AIIntervalTime, stunNormalizedTimer;
    public Animator creatureAnimator; public AudioSource creatureSFX, creatureVoice; public AudioClip dieSFX; public Transform eye;
    public int currentBehaviourStateIndex; public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public PlayerControllerB targetPlayer, inSpecialAnimationWithPlayer;
    public MeshRenderer[] meshRenderers = new MeshRenderer[0]; public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void DoAIInterval() { }
    public override void OnDestroy() => base.OnDestroy();
    /// <summary>
    /// The base HitEnemy has an empty body here, so no hit sound plays; in the game the base method
    /// plays the enemy's hit sound when playHitSFX is set.
    /// </summary>
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    /// <summary>
    /// Does nothing in this stub; in the game it applies the hit on this client and sends it on to
    /// the other clients.
    /// </summary>
    public void HitEnemyOnLocalClient(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID = -1) { }
    /// <summary>
    /// Empty here, so isEnemyDead stays false after a kill; the game's base KillEnemy marks the
    /// enemy dead and plays its death sound.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false) { }
    /// <summary>
    /// Empty here; in the game it kills the enemy on the client that owns it.
    /// </summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy) { }
    /// <summary>
    /// Leaves stunNormalizedTimer unchanged in this stub; the game sets the stun timer from the
    /// stun time and the type's stunTimeMultiplier.
    /// </summary>
    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime) { }
    public virtual void CancelSpecialAnimationWithPlayer() { }
    public virtual void OnCollideWithPlayer(Collider other) { }
    public virtual void OnCollideWithEnemy(Collider other, EnemyAI enemyScript = null) { }
    public virtual void DetectNoise(float noiseLoudness) { }
    /// <summary>
    /// Shows or hides nothing here; in the game it switches the enemy's mesh renderers on or off.
    /// </summary>
    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet, bool onlyRenderers) { }
    /// <summary>
    /// Plays nothing here; the game plays the clips of the current behaviour state.
    /// </summary>
    public void PlayAudioOfCurrentState() { }
    /// <summary>
    /// Empty in this stub; the game lowers the level's current power by the enemy type's
    /// PowerLevel.
    /// </summary>
    public void SubtractFromPowerLevel() { }
    /// <summary>
    /// Always false here and sets no destination; the game sets the agent's destination and returns
    /// true, giving false only when checkForPath finds no complete path.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) => false;
    /// <summary>
    /// Always false in this stub; the game returns true for a living player whom the enemy can
    /// target.
    /// </summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript) => false;
    /// <summary>
    /// Always null here; the game returns a player within range and view width, and null only when
    /// none is seen.
    /// </summary>
    public PlayerControllerB CheckLineOfSightForPlayer(float width, int range) => null;
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width, int range) => null;
    /// <summary>
    /// Always false in this stub; the game returns true when the position is within range and view
    /// with nothing blocking the line.
    /// </summary>
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width, int range) => false;
}

public class PlayerInfection : MonoBehaviour { public GameObject backFlowers; public float burstMeter; }
public class TileWithGrowth { public bool eradicated; }
public class MoldSpreadManager : NetworkBehaviour { public AudioSource destroyAudio; int mostSurroundingSpores; Vector3 aggressivePosition, mostHiddenPosition; }
public class SandSpiderWebTrap : MonoBehaviour { bool hinderingLocalPlayer; }

public class BaboonBirdAI : EnemyAI
{
    public bool focusingOnThreat; public Threat focusedThreat; public Transform focusedThreatTransform; float fearLevel; int aggressiveMode;
    public override void DoAIInterval() => base.DoAIInterval();
    public override void OnCollideWithPlayer(Collider other) { }
    void StopFocusingThreat() { }
    public void SetAggressiveModeServerRpc(int mode) { }
}
public class BlobAI : EnemyAI { public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { } }
public class BushWolfEnemy : EnemyAI
{
    public bool isHiding; public float dragForce; public AudioClip hitBushWolfSFX, snarlSFX; public ParticleSystem spitParticle; bool dragging, inKillAnimation;
    public override void Start() => base.Start();
    public override void Update() => base.Update();
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public void HitTongue() { }
    public void HitTongueLocalClient() { }
    public void CancelReelingPlayerIn() { }
    public void DoKillPlayerAnimationClientRpc(int playerId) { }
}
public class ButlerEnemyAI : EnemyAI
{
    public EnemyType butlerBeesEnemyType; public AudioSource buzzingAmbience; public GameObject knifePrefab;
    public override void Start() => base.Start();
    public override void Update() => base.Update();
}
public class CadaverBloomAI : EnemyAI
{
    public AudioSource breathingSFX, burstSource;
    public override void Start() => base.Start();
    void GetPhysicsParentAtEnemyPosition() { }
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
}
public class CadaverGrowthAI : EnemyAI
{
    public List<TileWithGrowth> GrowthTiles = new List<TileWithGrowth>(); public PlayerInfection[] playerInfections = new PlayerInfection[0]; public AudioSource destroyAudio; public GameObject scanNodePrefab; float infectInterval, localPlayerImmunityTimer;
    public override void Start() => base.Start();
    void OnEnable() { }
    void OnDisable() { }
    public void InfectPlayer(PlayerControllerB playerScript) { }
    public void CurePlayer(int playerId) { }
    public void IncreaseBackFlowers(int playerId) { }
    public void HealPlayerSporeEffect(int clipIndex) { }
    public void CoughSporesRpc() { }
    public void OnLocalPlayerTalk() { }
    public void ProgressPlayerInfections() { }
    public void RemoveWeedFromTile(int tileIndex) { }
}
public class CaveDwellerAI : EnemyAI
{
    public bool babyCrying; public GameObject adultContainer; public CaveDwellerPhysicsProp propScript; public AudioSource clickingAudio1, clickingAudio2, walkingAudio, screamAudio, screamAudioNonDiagetic;
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
    public void TurnIntoAdultServerRpc() { }
}
public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer; public AudioSource clingingToPlayer2DAudio; AudioClip[] shriekClips = new AudioClip[0]; bool clingingToCeiling, triggeredFall;
    public override void Update() => base.Update();
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
    public void StopClingingToPlayer() { }
    public void TriggerCentipedeFallServerRpc(ulong playerId) { }
    IEnumerator delayedShriek() { yield break; }
    IEnumerator fallFromCeiling() { yield break; }
}
public class ClaySurgeonAI : EnemyAI { public float currentInterval, startingInterval, endingInterval; }
public class CrawlerAI : EnemyAI { float agentSpeedWithNegative; void CalculateAgentSpeed() { } }
public class DressGirlAI : EnemyAI
{
    public bool hauntingLocalPlayer, staringInHaunt; public PlayerControllerB hauntingPlayer; int timesSeenByPlayer;
    public override void Start() => base.Start();
    public override void Update() => base.Update();
    void BeginChasing() { }
    public void FlipLightsBreakerServerRpc() { }
    public void ChooseNewHauntingPlayerClientRpc() { }
}
public class FlowerSnakeEnemy : EnemyAI
{
    public PlayerControllerB clingingToPlayer; public AudioSource flappingAudio; public float flightPower, leapSpeedMultiplier, leapVerticalMultiplier; bool flapping;
    public override void Start() => base.Start();
    public override void Update() => base.Update();
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
    public void MakeChuckleClientRpc() { }
    public void SetFlappingLocalClient(bool isMainSnake) { }
    public void StopClingingOnLocalClient() { }
    public void StopLeapOnLocalClient(bool landOnGround) { }
}
public class FlowermanAI : EnemyAI
{
    public float angerMeter, angerCheckInterval; public bool isInAngerMode;
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
    public void AddToAngerMeter(float amountToAdd) { }
    public void AvoidClosestPlayer() { }
    public void EnterAngerModeServerRpc(float time) { }
}
public class ForestGiantAI : EnemyAI
{
    public Transform animationContainer; public AudioClip giantFall; public AudioSource giantBurningAudio; public float[] playerStealthMeters = new float[0];
    public override void Update() => base.Update();
    public override void OnCollideWithPlayer(Collider other) { }
    public void AnimationEventA() { }
    public IEnumerator EatPlayerAnimation() { yield break; }
    public void StopKillAnimation() { }
    void GiantSeePlayerEffect() { }
}
public class GiantKiwiAI : EnemyAI
{
    public KiwiBabyItem[] eggs; public GameObject feathersPrefab; bool hasSpawnedEggs;
    public override void Update() => base.Update();
    public void SpawnNestEggs() { }
    public void SpawnEggsClientRpc() { }
    void AttackIfThreatened() { }
    void CheckLOSForCreatures() { }
    bool IsEggInsideClosedTruck() => false;
    void NavigateTowardsTargetPlayer() { }
}
public class HoarderBugAI : EnemyAI
{
    public PlayerControllerB angryAtPlayer; public float angryTimer;
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
}
public class JesterAI : EnemyAI { public float popUpTimer; float noPlayersToChaseTimer; public override void Update() => base.Update(); }
public class MaskedPlayerEnemy : EnemyAI
{
    public GameObject[] maskTypes = new GameObject[0]; public PlayerControllerB mimickingPlayer; public AudioSource movementAudio;
    public override void Start() => base.Start();
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
    public void SetEnemyOutside() { }
    public void TeleportMaskedEnemy() { }
}
public class MouthDogAI : EnemyAI
{
    public int suspicionLevel; bool inKillAnimation, hasEnteredChaseModeFully; float timeSinceHittingOtherEnemy; AudioSource breathingSFX;
    public override void Start() => base.Start();
    public override void Update() => base.Update();
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
    public override void OnCollideWithPlayer(Collider other) { }
    public override void OnCollideWithEnemy(Collider other, EnemyAI enemyScript = null) { }
    public override void DetectNoise(float noiseLoudness) { }
    public void KillPlayerClientRpc() { }
    public void EnrageDogOnLocalClient(Vector3 position, float distance, bool a, bool b) { }
    IEnumerator enterChaseMode() { yield break; }
}
public class NutcrackerEnemyAI : EnemyAI
{
    public ShotgunItem gun; public int lastPlayerSeenMoving; float timeSinceSeeingTarget; bool aimingGun, reloadingGun, isLeaderScript;
    public override void Start() => base.Start();
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
    public void ReloadGunClientRpc() { }
    public void FireGunServerRpc() { }
    public void SwitchTargetServerRpc(int playerId) { }
    public void GrabGun() { }
    bool CheckLineOfSightForLocalPlayer() => false;
}
public class PufferAI : EnemyAI { public void ShakeTailServerRpc() { } public void StompServerRpc() { } }
public class PumaAI : EnemyAI
{
    public AudioSource footstepSource, growlSource;
    public override void Start() => base.Start();
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
}
public class RadMechAI : EnemyAI
{
    public float fireRate, fov; public bool attemptingGrab, inTorchPlayerAnimation; public Transform focusedThreatTransform; public Threat targetedThreat; public ParticleSystem smokeLeftLeg, smokeRightLeg; bool finishingFlight, inFlyingMode, disableWalking;
    public override void Start() => base.Start();
    public override void Update() => base.Update();
    public override void DoAIInterval() => base.DoAIInterval();
    public void MoveTowardsThreat() { }
    public void SetExplosion(Vector3 position, Vector3 direction) { }
    void Stomp() { }
}
public class RedLocustBees : EnemyAI
{
    public GrabbableObject hive; float beesZapTimer, lostLOSTimer; bool hasSpawnedHive;
    public void SpawnHiveNearEnemy() { }
    public void SpawnHiveClientRpc(NetworkObjectReference hiveObject, int hiveScrapValue, Vector3 hivePosition) { }
    public void ResetBeeZapTimer() { }
}
public class SandSpiderAI : EnemyAI
{
    public Vector3 floorPosition, wallPosition, wallNormal, meshContainerPosition, meshContainerTarget; public Transform meshContainer; public float spiderSpeed; public bool lookingForWallPosition;
    bool onWall, gotWallPositionInLOS, overrideSpiderLookRotation, watchFromDistance; Quaternion meshContainerTargetRotation; RaycastHit rayHit;
    public override void Start() => base.Start();
    public override void Update() => base.Update();
    void CalculateMeshMovement() { }
    void CalculateSpiderPathToPosition() { }
    bool GetWallPositionForSpiderMesh() => false;
    public void TriggerChaseWithPlayer(PlayerControllerB playerScript) { }
}
public class SandWormAI : EnemyAI
{
    public bool emerged, inEmergingState;
    public override void OnCollideWithEnemy(Collider other, EnemyAI enemyScript = null) { }
    public void EatPlayer(PlayerControllerB playerScript) { }
    public void EmergeFromGround() { }
    public void StartEmergeAnimation() { }
}
public class SpringManAI : EnemyAI { bool stoppingMovement, hasStopped; float currentChaseSpeed; }
public class StingrayAI : EnemyAI
{
    public AudioSource floppingAudio, slidingAudio, whiningAudio;
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
}
