// Stand-in for the game's enemy classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

public class EnemyAI : NetworkBehaviour { public void CancelSpecialAnimationWithPlayer() { } public void DoAIInterval() { } public void HitEnemy() { } public void SetDestinationToPosition() { } }
public class EnemyType : ScriptableObject { }
public class PlayerInfection : MonoBehaviour { }
public class MoldSpreadManager : NetworkBehaviour { }
public class BaboonBirdAI : EnemyAI { }
public class BlobAI : EnemyAI { }
public class BushWolfEnemy : EnemyAI { public void HitEnemy() { } public void Update() { } }
public class ButlerEnemyAI : EnemyAI { }
public class CadaverBloomAI : EnemyAI { }
public class CadaverGrowthAI : EnemyAI { }
public class CaveDwellerAI : EnemyAI { }
public class CentipedeAI : EnemyAI { }
public class CrawlerAI : EnemyAI { }
public class DressGirlAI : EnemyAI { }
public class FlowerSnakeEnemy : EnemyAI { public void KillEnemy() { } public void MakeChuckleClientRpc() { } public void StopClingingOnLocalClient() { } public void StopLeapOnLocalClient() { } public void Update() { } }
public class FlowermanAI : EnemyAI { }
public class ForestGiantAI : EnemyAI { public void AnimationEventA() { } public void EatPlayerAnimation() { } public void StopKillAnimation() { } public void Update() { } }
public class GiantKiwiAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class JesterAI : EnemyAI { }
public class MaskedPlayerEnemy : EnemyAI { public void SetEnemyOutside() { } }
public class MouthDogAI : EnemyAI { }
public class NutcrackerEnemyAI : EnemyAI { }
public class PumaAI : EnemyAI { public void KillEnemy() { } }
public class RadMechAI : EnemyAI { }
public class RedLocustBees : EnemyAI { }
public class SandSpiderAI : EnemyAI { }
public class SandWormAI : EnemyAI { }
public class StingrayAI : EnemyAI { public void KillEnemy() { } }
