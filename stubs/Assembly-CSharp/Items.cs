// Stand-in for the game's item and hazard classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

public class GrabbableObject : NetworkBehaviour { public void Start() { } }
public class Item : ScriptableObject { }
public class Landmine : NetworkBehaviour, IHittable { }
public class Turret : NetworkBehaviour, IHittable { }
public class SpikeRoofTrap : NetworkBehaviour { public void ToggleSpikesEnabledLocalClient() { } public void Update() { } }
public class LoopShapeKey : MonoBehaviour { }
public class RandomFlyParticle : MonoBehaviour { }
public class MicrowaveItem : NetworkBehaviour { }
public class AnimatedItem : GrabbableObject { }
public class ExtensionLadderItem : GrabbableObject { }
public class FlashlightItem : GrabbableObject { }
public class GiftBoxItem : GrabbableObject { }
public class JetpackItem : GrabbableObject { }
public class KnifeItem : GrabbableObject { public void HitKnife() { } public void ItemActivate() { } }
public class NoisemakerProp : GrabbableObject { }
public class RagdollGrabbableObject : GrabbableObject { }
public class Shovel : GrabbableObject { public void ItemActivate() { } }
public class ShotgunItem : GrabbableObject { public void ShootGun() { } public void ShootGunAndSync() { } }
public class SprayPaintItem : GrabbableObject { }
public class StunGrenadeItem : GrabbableObject { }
public class WalkieTalkie : GrabbableObject { }
