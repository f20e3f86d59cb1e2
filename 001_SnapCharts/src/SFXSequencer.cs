using UnityEngine;

// Plays sounds through AudioSource according to the pattern:
//
// intro -> loop [...] -> outro
//
// The intro and outros play one-time as is, while loop will play repeatedly until stopped.
// If any clip is null it will be skipped and proceed to the next stage in the sequence.
internal class SFXSequencer : MonoBehaviour
{
    [SerializeField] private AudioSource player;
    [SerializeField] private AudioClip intro;
    [SerializeField] private AudioClip loop;
    [SerializeField] private AudioClip outro;

    private Sequence currentPosition;

    public float Volume
    {
        get { return player.volume; }
        set { player.volume = value; }
    }

    public float StartingVolume { get; private set; }

    /// <summary>
    /// Outro counts as not playing, so EnsurePlaying during an outro restarts the sequence from the
    /// intro.
    /// </summary>
    public bool IsPlaying { get { return currentPosition == Sequence.Intro || currentPosition == Sequence.Loop; } }

    public float SpatialBlend
    {
        get { return player.spatialBlend; }
        set { player.spatialBlend = value; }
    }

    public void EnsurePlaying()
    {
        if (!IsPlaying)
        {
            StepSequence(Sequence.Intro);
        }
    }

    public void Stop()
    {
        if (IsPlaying)
        {
            StepSequence(Sequence.Outro);
        }
    }

    private void Awake()
    {
        // The volume set in the inspector is kept before anything at runtime changes it.
        StartingVolume = player.volume;
    }

    private void OnDisable()
    {
        player.Stop();
        currentPosition = Sequence.Stopped;
    }

    private void Update()
    {
        switch (currentPosition)
        {
            case Sequence.Intro:
                // This waits for the intro clip to end. A null intro leaves the player stopped, so
                // the sequence moves to the loop on the next frame.
                if (!player.isPlaying)
                {
                    StepSequence(Sequence.Loop);
                }
                break;
            case Sequence.Stopped:
            case Sequence.Loop:
                break;
            case Sequence.Outro:
                if (!player.isPlaying)
                {
                    // The sequence only counts as stopped once the outro has finished, or right
                    // away if the outro is null.
                    currentPosition = Sequence.Stopped;
                }
                break;
        }
    }

    private void StepSequence(Sequence newStep)
    {
        player.Stop();
        // Stopped never reaches this point, so any step that is not Intro or Loop plays the outro.
        player.clip = newStep == Sequence.Intro ? intro : newStep == Sequence.Loop ? loop : outro;
        player.loop = newStep == Sequence.Loop;
        player.Play();
        currentPosition = newStep;
    }

    private enum Sequence
    {
        Stopped,
        Intro,
        Loop,
        Outro
    }
}
