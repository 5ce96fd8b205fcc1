using UnityEngine;

/// <summary>
/// Shows one panel's dialogue bubbles one at a time, in order. Live2DClickAnimationTrigger drives
/// it every frame and with each click; look mode hides and holds it.
/// </summary>
public class DialogueBubbleSequence : MonoBehaviour
{
    [System.Serializable]
    public class DialogueBubble
    {
        public GameObject bubbleObject;
        [Min(0f), Tooltip("Seconds before this bubble moves on by itself. 0 waits for a click.")]
        public float autoAdvanceDelay;
    }

    [Header("Bubbles")]
    [Tooltip("Shown one at a time, in this order.")]
    [SerializeField] private DialogueBubble[] bubbles;

    private int currentBubbleIndex = -1;
    private float currentBubbleShownTime;
    private bool isPaused;

    public bool IsPlaying { get; private set; }

    /// <summary>
    /// A timed bubble moves on only by itself, so a click advances only a bubble that waits for one,
    /// and never while look mode holds the sequence.
    /// </summary>
    public bool CanManuallyAdvance => IsPlaying && !isPaused && CurrentBubble.autoAdvanceDelay <= 0f;

    private DialogueBubble CurrentBubble => bubbles[currentBubbleIndex];

    public bool Begin()
    {
        if (bubbles == null || bubbles.Length == 0)
        {
            return false;
        }

        // Cancelling first hides whatever an earlier run left shown, so the sequence restarts from
        // the first bubble.
        Cancel();
        IsPlaying = true;
        ShowBubble(0);
        return true;
    }

    /// <summary>
    /// Returns true when this click ended the sequence.
    /// </summary>
    public bool Advance()
    {
        return CanManuallyAdvance && ShowNextBubble();
    }

    public bool TryAdvanceAutomatically(out bool completed)
    {
        completed = false;
        if (!IsPlaying || isPaused || CurrentBubble.autoAdvanceDelay <= 0f)
        {
            return false;
        }

        // Scaled time, so a bubble's time stands still while the settings menu has paused the
        // game. The trigger calls this once per frame.
        currentBubbleShownTime += Time.deltaTime;
        if (currentBubbleShownTime < CurrentBubble.autoAdvanceDelay)
        {
            return false;
        }

        completed = ShowNextBubble();
        return true;
    }

    public void Cancel()
    {
        IsPlaying = false;
        isPaused = false;
        currentBubbleIndex = -1;

        if (bubbles == null)
        {
            return;
        }

        for (int index = 0; index < bubbles.Length; index++)
        {
            SetBubbleVisible(index, false);
        }
    }

    public void PauseAndHide()
    {
        if (!IsPlaying)
        {
            return;
        }

        isPaused = true;
        SetBubbleVisible(currentBubbleIndex, false);
    }

    public void ResumeFromPause()
    {
        if (!IsPlaying || !isPaused)
        {
            return;
        }

        isPaused = false;
        SetBubbleVisible(currentBubbleIndex, true);
    }

    private bool ShowNextBubble()
    {
        if (currentBubbleIndex + 1 >= bubbles.Length)
        {
            Cancel();
            return true;
        }

        SetBubbleVisible(currentBubbleIndex, false);
        ShowBubble(currentBubbleIndex + 1);
        return false;
    }

    private void ShowBubble(int index)
    {
        currentBubbleIndex = index;
        currentBubbleShownTime = 0f;
        SetBubbleVisible(index, true);
    }

    private void SetBubbleVisible(int index, bool visible)
    {
        if (bubbles[index] != null && bubbles[index].bubbleObject != null)
        {
            bubbles[index].bubbleObject.SetActive(visible);
        }
    }
}
