// Stand-in for the game's Landmine.SpawnExplosion: kills players inside the kill range,
// hurts those inside the damage range, shows the effect, and keeps each explosion readable.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// One explosion.
public sealed record Explosion(Vector3 Position);

public class Landmine : NetworkBehaviour
{
    // Every explosion since the round was set up, oldest first.
    public static readonly List<Explosion> Explosions = new List<Explosion>();

    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        if (spawnExplosionEffect)
        {
            // With no override prefab the effect is an empty object, where the game instantiates
            // its explosion prefab.
            GameObject effect = overridePrefab != null
                ? Instantiate(overridePrefab, explosionPosition, Quaternion.Euler(-90f, 0f, 0f))
                : new GameObject("Explosion");
            effect.transform.position = explosionPosition;
            effect.SetActive(true);
            Destroy(effect, 5f);
        }
        Explosions.Add(new Explosion(explosionPosition));

        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return;
        // Only players are hit here; the game's explosions also damage enemies in range.
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            Vector3 body = player.transform.position + Vector3.up;
            float distance = Vector3.Distance(player.transform.position, explosionPosition);
            Vector3 away = (body - explosionPosition).normalized;
            Vector3 blow = away * Mathf.Max(10f, physicsForce * 0.2f);
            if (distance < killRange)
                player.KillPlayer(blow, true, CauseOfDeath.Blast);
            else if (distance < damageRange)
                player.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast, 0, false, blow);
        }
    }
}
