/*
 * Holds audio clips assigned in the Unity inspector for character actions, mostly arrays of
 * variants, and on Start passes the whole component to Net.RegisterClips unless a debug flag skips
 * initializations.
 */
using UnityEngine;

[AddComponentMenu("Char/CharacterSounds")]
public class CharacterSounds : MonoBehaviour
{
    public AudioClip[] climb;
    public AudioClip[] fall;
    public AudioClip[] footsteps;
    public AudioClip[] damaged;
    public AudioClip[] jump;
    public AudioClip ladder;
    public AudioClip[] laddersteps;
    public AudioClip[] landstep;
    public AudioClip[] landgrunt;
    public AudioClip[] ledgeHang;
    public AudioClip[] death;

    // singles

    public AudioClip respawn;
    public AudioClip checkpoint;

    public AudioClip extraLife;
    public AudioClip extraTime;
    public AudioClip lose;
    public AudioClip win;

    public void Start()
    {
        // When this returns early, Start never registers this instance's clips.
        if (DebugEx.Instance != null && DebugEx.Instance.debugSkipInitializations)
            return;
        Net.RegisterClips(this);
    }

}
