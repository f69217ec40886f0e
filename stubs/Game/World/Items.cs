// Stand-in for the game's items that src/ reads: the spray paint can (its sounds) and the
// walkie-talkie's one-shot transmission (no walkie-talkie plays it here).
using UnityEngine;

public class SprayPaintItem : GrabbableObject
{
    public AudioClip spraySFX;
    public AudioClip[] sprayCanShakeSFX;
}

public class WalkieTalkie : GrabbableObject
{
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}
