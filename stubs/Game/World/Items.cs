// Stand-in for the game's items that src/ reads: the spray paint can (its sounds) and the
// walkie-talkie's one-shot transmission (kept readable).
using System.Collections.Generic;
using UnityEngine;

public class SprayPaintItem : GrabbableObject
{
    public AudioClip spraySFX;
    public AudioClip[] sprayCanShakeSFX;
}

// One sound sent over the walkie-talkies.
public sealed record WalkieTransmission(AudioSource Source, AudioClip Clip, float Volume);

public class WalkieTalkie : GrabbableObject
{
    // Every one-shot sent, oldest first (no walkie-talkie plays them here).
    public static readonly List<WalkieTransmission> Transmissions = new List<WalkieTransmission>();

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        Transmissions.Add(new WalkieTransmission(audioSource, clip, vol));
    }
}
