// Stand-in for the game's terminal (its buyable vehicle list, info pages) and the Cruiser,
// VehicleController, holding the parts that src/Borrowed.cs copies.
using System;
using Unity.Netcode;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

[Serializable]
public class BuyableVehicle
{
    public GameObject vehiclePrefab;
}

// The Cruiser: its seats, sounds, lights, fire and explosion.
public class VehicleController : NetworkBehaviour
{
    public InteractTrigger driverSeatTrigger;
    public InteractTrigger passengerSeatTrigger;
    public AudioSource miscAudio;
    public AudioClip[] minCollisions;
    public AudioClip[] medCollisions;
    public AudioClip[] maxCollisions;
    public AudioClip[] gearStickAudios;
    public AudioSource hornAudio;
    public AudioClip headlightsToggleSFX;
    public Material headlightsOnMat;
    public GameObject truckDestroyedExplosion;
    public GameObject headlightsContainer;
    public ParticleSystem hoodFireParticle;
    public AudioSource hoodFireAudio;
}
