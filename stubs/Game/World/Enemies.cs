// Stand-in for the game's enemies: EnemyAI with its type and size, the collision detector
// on its collider, and the ghost girl (DressGirlAI). Hits are kept readable.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum EnemySize
{
    Tiny,
    Medium,
    Giant
}

public class EnemyType : ScriptableObject
{
    public EnemySize EnemySize;
}

// One hit taken through HitEnemyOnLocalClient.
public sealed record EnemyHit(int Force);

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;

    // Every hit taken, oldest first.
    public readonly List<EnemyHit> Hits = new List<EnemyHit>();

    // A hit lowers its health by the force; at 0 it dies.
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        Hits.Add(new EnemyHit(force));
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) isEnemyDead = true;
    }
}

// Sits on an enemy's collider (enemies layer, 19) and points at its EnemyAI.
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

// The ghost girl.
public class DressGirlAI : EnemyAI
{
}
