// Stands in for the game's Item asset (ScriptableObject): the shared properties of one kind of
// item: name, prefab, icon, sounds, weight, hand offsets and resting pose, control tips.
using UnityEngine;

public partial class Item : ScriptableObject
{
    public string itemName = "";
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public bool twoHanded;
    // Counted above a base of 1 in the carrier's carryWeight.
    public float weight = 1f;
    public float grabAnimationTime;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public string[] toolTips = new string[0];
    // Height of a resting item above the floor under it.
    public float verticalOffset;
    // Held in hand: offsets from the hand (holder) transform.
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    // Lying on the floor: this pitch and roll, and a yaw offset.
    public Vector3 restingRotation;
    public int floorYOffset;
}
