// Stand-in for the game's item and hazard classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using UnityEngine.Rendering.HighDefinition;

public class Item : ScriptableObject
{
    public string itemName; public int itemId, creditsWorth, minValue, maxValue; public float weight, verticalOffset; public GameObject spawnPrefab; public string[] toolTips = new string[0];
    public float batteryUsage; public bool isScrap, twoHanded, requiresBattery, disallowUtilitySlot, isConductiveMetal, canBeGrabbedBeforeGameStart, canBeInspected, syncDiscardFunction;
}
public class Battery { public float charge; }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties; public int scrapValue; public PlayerControllerB playerHeldBy; public Battery insertedBattery; public float useCooldown, fallTime;
    public bool isHeld, isHeldByEnemy, isPocketed, isBeingUsed, isInShipRoom, isInElevator, isInFactory, deactivated, hasBeenHeld, hasHitGround, rotateObject, scrapPersistedThroughRounds;
    public virtual void Start() { }
    public virtual void Update() { }
    public override void OnDestroy() => base.OnDestroy();
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void DiscardItem() { }
    public virtual void OnHitGround() { }
    public void PlayDropSFX() { }
    public virtual void SetScrapValue(int setValueTo) { }
}
public class AnimatedItem : GrabbableObject { System.Random itemRandomChance; }
public class CaveDwellerPhysicsProp : GrabbableObject { }
public class ClipboardItem : GrabbableObject { public override void Update() => base.Update(); }
public class ExtensionLadderItem : GrabbableObject { bool ladderActivated, ladderBlinkWarning; void StartLadderAnimation() { } }
public class FlashlightItem : GrabbableObject
{
    public int flashlightTypeID; public MeshRenderer flashlightMesh; public Material bulbDark; AudioSource flashlightAudio; PlayerControllerB previousPlayerHeldBy;
    public override void ItemActivate(bool used, bool buttonDown = true) { }
    public void SwitchFlashlight(bool on) { }
}
public class GiftBoxItem : GrabbableObject
{
    bool hasUsedGift, loadedItemFromSave; int objectInPresentValue;
    public void OpenGiftBoxClientRpc() { }
    public void OpenGiftBoxNoPresentClientRpc() { }
}
public class JetpackItem : GrabbableObject
{
    public AudioSource jetpackAudio, jetpackBeepsAudio; public AudioClip jetpackLowBatteriesSFX, jetpackWarningBeepSFX; bool jetpackActivated; Vector3 forces; float jetpackPower, noiseInterval; PlayerControllerB previousPlayerHeldBy;
    public override void Update() => base.Update();
    public override void DiscardItem() => base.DiscardItem();
    public void DeactivateJetpack() { }
    void SetJetpackAudios() { }
    void JetpackEffect() { }
}
public class KiwiBabyItem : GrabbableObject { }
public class KnifeItem : GrabbableObject
{
    public int knifeHitForce; int knifeMask; List<RaycastHit> objectsHitByKnifeList = new List<RaycastHit>();
    public override void ItemActivate(bool used, bool buttonDown = true) { }
    public void HitKnife() { }
}
public class LockPicker : GrabbableObject { public bool isOnDoor; }
public class LungProp : GrabbableObject { public bool isLungDocked; }
public class NoisemakerProp : GrabbableObject { System.Random noisemakerRandom; }
public class PhysicsProp : GrabbableObject { }
public class RadarBoosterItem : GrabbableObject { public GameObject radarDot; }
public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll; public bool heldByEnemy;
    public override void Start() => base.Start();
    public override void Update() => base.Update();
}
public class Shovel : GrabbableObject
{
    public int shovelHitForce; public bool reelingUp, isHoldingButton; int shovelMask; PlayerControllerB previousPlayerHeldBy; Coroutine reelingUpCoroutine; List<RaycastHit> objectsHitByShovelList = new List<RaycastHit>();
    public override void ItemActivate(bool used, bool buttonDown = true) { }
    public void HitShovel() { }
}
public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded; public AudioSource gunAudio; public AudioClip noAmmoSFX; public MeshRenderer shotgunShellLeft, shotgunShellRight; RaycastHit[] enemyColliders = new RaycastHit[0]; EnemyAI heldByEnemy;
    public void ShootGun() { }
    public void ShootGunAndSync() { }
}
public class SprayPaintItem : GrabbableObject { float sprayInterval, sprayCanTank; DecalProjector delayedSprayPaintDecal; int sprayCanMatsIndex, sprayPaintMask, addSprayPaintWithFrameDelay; bool isSpraying; }
public class StunGrenadeItem : GrabbableObject { public bool explodeOnCollision, pinPulled; bool explodeOnThrow; PlayerControllerB playerThrownBy; int stunGrenadeMask; void SetControlTipForGrenade() { } }
public class WalkieTalkie : GrabbableObject
{
    public AudioClip talkingOnWalkieTalkieNotHeldSFX;
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol) { }
}
public class MicrowaveItem : NetworkBehaviour { Coroutine microwaveOnDelay; }

public class Landmine : NetworkBehaviour, IHittable
{
    public bool hasExploded; public AudioSource mineAudio, mineFarAudio; public AudioClip mineDeactivate, mineDetonateFar;
    public void Detonate() { }
    void TriggerMineOnLocalClientByExiting() { }
    /// <summary>
    /// This stub spawns nothing and hurts no one, whereas the game's Landmine.SpawnExplosion can
    /// create the explosion effect and damages or kills players within the given ranges.
    /// </summary>
    public static void SpawnExplosion(Vector3 position, bool effect, float killRange, float damageRange) { }
}
public class Turret : NetworkBehaviour, IHittable { public float rotationRange; RaycastHit hit; }
public class SpikeRoofTrap : NetworkBehaviour
{
    public bool trapActive, slammingDown; public float timeSinceMovingUp; public AudioSource spikeTrapAudio; EntranceTeleport nearEntrance;
    public void Update() { }
    public void ToggleSpikesEnabledLocalClient(bool enabled) { }
}
public class SteamValveHazard : NetworkBehaviour { public GameObject fixInteract; void BurstValve() { } }
public class LoopShapeKey : MonoBehaviour { float fearMultiplier; SkinnedMeshRenderer skinnedMeshRenderer; }
public class RandomFlyParticle : MonoBehaviour { ParticleSystem flyParticle; }
