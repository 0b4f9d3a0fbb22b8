// Stand-in for the game's player classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable { public void DamagePlayer() { } public void DamagePlayerFromOtherClientClientRpc() { } public void DestroyItemInSlot() { } public void PlayerLookInput() { } }
}

public class DeadBodyInfo : MonoBehaviour { public void ChangeMesh() { } public void SetRagdollPositionSafely() { } }
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }
public interface IHittable { }
public class UnlockableSuit : NetworkBehaviour { public void ChangePlayerCostumeElement() { } public void SwitchSuitForPlayer() { } }
