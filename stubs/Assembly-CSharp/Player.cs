// Stand-in for the game's player classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public ulong playerClientId, actualClientId;
        public string playerUsername = "";
        public bool isPlayerDead, isPlayerControlled, isInsideFactory, isInHangarShipRoom, isInElevator, parentedToElevatorLastFrame;
        public bool isSprinting, isCrouching, isClimbingLadder, isUnderwater, isSinking, isTypingChat, inTerminalMenu, inSpecialInteractAnimation;
        public bool isHoldingObject, twoHanded, activatingItem, isGrabbingObjectAnimation, performingEmote, criticallyInjured;
        public bool holdingWalkieTalkie, speakingToWalkieTalkie, jetpackControls, disablingJetpackControls, bleedingHeavily;
        public int health = 100, currentItemSlot, currentSuitID, playerLevelNumber, isMovementHindered;
        public float movementSpeed = 1f, sprintMeter = 1f, sprintTime = 1f, carryWeight = 1f, climbSpeed = 1f, jumpForce = 1f, hinderedMultiplier = 1f;
        public float averageVelocity, timeSincePlayerMoving, grabObjectAnimationTime, drunkness, drunknessInertia, sinkingValue, sinkingSpeedMultiplier, maxJetpackAngle, jetpackRandomIntensity;
        public Vector2 moveInputVector;
        public Vector3 externalForceAutoFade;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer, ItemOnlySlot;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public EnemyAI redirectToEnemy, inAnimationWithEnemy;
        public InteractTrigger currentTriggerInAnimationWith;
        public Collider underwaterCollider;
        public PlayerControllerB spectatedPlayerScript;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Animator playerBodyAnimator, mapRadarDotAnimator;
        public AudioSource movementAudio;
        public Light[] allHelmetLights = new Light[0];
        public Transform headCostumeContainer, headCostumeContainerLocal, lowerTorsoCostumeContainer, localVisor, localArmsTransform, playerModelArmsMetarig, localItemHolder, serverItemHolder, jetpackTurnCompass;
        public MeshFilter playerBadgeMesh, playerBetaBadgeMesh;
        bool throwingObject, isWalking; Vector3 positionOfDeath; float timeSinceSwitchingSlots, timeSinceStartingEmote;
        void Start() { }
        void Update() { }
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default) { }
        public void DamagePlayerFromOtherClientClientRpc() { }
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false) { }
        public void KillPlayerClientRpc() { }
        public void SpawnDeadBody() { }
        public void SendNewPlayerValuesClientRpc() { }
        public void DestroyItemInSlot(int itemSlot) { }
        public void PlayerLookInput() { }
        public void PlayFootstepSound() { }
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject) { }
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default) { }
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null) { }
        public void SwitchItemSlotsServerRpc(bool forward) { }
        public void StartPerformingEmoteServerRpc() { }
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject) { }
        /// <summary>
        /// This stub only moves the transform and ignores every other argument, whereas the game's
        /// version also turns the player to the given rotation when withRotation is set.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) => transform.position = pos;
        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true) { }
        public void CancelSpecialTriggerAnimations() { }
        public void DropAllHeldItems() { }
        public void DropAllHeldItemsAndSyncNonexact() { }
        public void SetSpectatedPlayerEffects(bool allPlayersDead = false) { }
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public CauseOfDeath causeOfDeath;
    public bool deactivated, isInShip, setMaterialToPlayerSuit;
    public Transform detachedHeadObject, radarDot;
    public RagdollGrabbableObject grabBodyObject;
    void Start() { }
    public void ChangeMesh(Mesh changeMesh, Material changeMaterial = null) { }
    public void SetRagdollPositionSafely(Vector3 newPosition) { }
    public void MakeCorpseBloody() { }
    public void StopFloatingBody() { }
    public void DeactivateBody(bool setActive) { }
}
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }
public interface IHittable { }
public class UnlockableSuit : NetworkBehaviour
{
    public int suitID;
    public NetworkVariable<int> syncedSuitID = new NetworkVariable<int>();
    public static void ChangePlayerCostumeElement(Transform costumeContainer, GameObject newCostume) { }
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID) { }
}
