/*
 * Turns a left mouse click or a new touch into an Animator trigger, then keeps further clicks
 * locked until an Animation Event unlocks them, and runs the dialogue bubble sequences that
 * Animation Events start. Update is the only input path. It runs any deferred requests, clears
 * stale dialogue guards, sets the hint icon, and then sends the press to one of three places: the
 * dialogue, a locked swallow, or the trigger. isClickLocked and isUnlockEventArmed decide together
 * whether the unlock event acts. Static fields record which instance used this frame's press, so
 * other code can ask WasPointerDownConsumedBy.
 */
using Live2D.Cubism.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// Negative execution order runs this Update before scripts with default order, so a press consumed
/// here is already recorded when they check it in the same frame.
/// </summary>
[DefaultExecutionOrder(-100)]
public class Live2DClickAnimationTrigger : MonoBehaviour
{
    /// <summary>
    /// Read by CompleteDialogue. UnlockForNextClick has no case in its switch, so choosing it only
    /// unlocks clicks.
    /// </summary>
    public enum DialogueCompletionAction
    {
        UnlockForNextClick = 0,
        TriggerNextComicPanel = 1,
        GoToNextComicPage = 2
    }

    [Header("Animation")]
    [SerializeField] private Animator targetAnimator;
    /// <summary>
    /// A blank or whitespace name makes TriggerAnimation always fail, and ResetForReplay skips
    /// resetting it.
    /// </summary>
    [SerializeField] private string triggerName = "Click";
    /// <summary>
    /// The same layer is used for the transition check, the state-name check and the dialogue state
    /// hash.
    /// </summary>
    [SerializeField] private int animatorLayerIndex;
    /// <summary>
    /// Left empty, any state is allowed. Otherwise the current state must match this name through
    /// IsName.
    /// </summary>
    [SerializeField] private string onlyAllowFromStateName;
    [Tooltip("Shown only while the page is unlocked and can be clicked.")]
    [SerializeField] private GameObject clickHintIcon;

    [Header("Click")]
    [SerializeField] private bool triggerOnlyWhenClickThisObject;
    [SerializeField] private LayerMask clickableLayers = ~0;
    [SerializeField] private Camera targetCamera;
    [SerializeField] private bool ignoreClicksOverUI = true;
    /// <summary>
    /// Measured against unscaled time, so the cooldown still runs out while timeScale is zero.
    /// </summary>
    [SerializeField] [Min(0f)] private float clickCooldown = 0.15f;

    [Header("Click Lock")]
    [Tooltip("Whether the page can be clicked when this component is enabled.")]
    [SerializeField] private bool startUnlocked = true;

    [Header("Page Navigation")]
    [Tooltip("Comic page controller notified by AnimationEvent_GoToNextPage.")]
    [SerializeField] private Live2DComicPageController comicPageController;

    [Header("Dialogue Bubbles")]
    [Tooltip("What happens when the player clicks after the final bubble.")]
    [SerializeField]
    private DialogueCompletionAction dialogueCompletionAction =
        DialogueCompletionAction.TriggerNextComicPanel;
    [Tooltip("One bubble sequence per comic panel. Animation Events select one by index.")]
    [SerializeField] private DialogueBubbleSequence[] dialogueBubbleSequences;
    [Tooltip("Allow clicks directly on UI bubbles to advance the dialogue.")]
    [SerializeField] private bool dialogueAcceptsClicksOverUI = true;

    public bool IsClickLocked
    {
        get { return isClickLocked; }
    }

    private float nextAllowedClickTime;
    private bool isClickLocked;
    /// <summary>
    /// True only after a lock that expects AnimationEvent_UnlockClick to release it. Dialogue
    /// start, dialogue completion and the ending clear it, so a stray unlock event is ignored then.
    /// </summary>
    private bool isUnlockEventArmed;
    private DialogueBubbleSequence activeDialogueBubbleSequence;
    /// <summary>
    /// These three fields remember the animator state and index of the last accepted StartDialogue.
    /// An event firing again in that same state, for example on a loop, is then dropped.
    /// </summary>
    private int dialogueEventSequenceIndex = -1;
    private bool dialogueEventConsumedForState;
    private int dialogueEventStateHash;
    /// <summary>
    /// -1 means no dialogue start is waiting for look mode to end.
    /// </summary>
    private int deferredDialogueIndex = -1;
    private bool deferredPageRequest;
    private bool endingShown;

    /// <summary>
    /// Static, so these are shared by every instance. Only one consumer per frame is remembered,
    /// and the last one to write wins.
    /// </summary>
    private static int lastConsumedPointerDownFrame = -1;
    private static Live2DClickAnimationTrigger lastPointerDownConsumer;

    /// <summary>
    /// Returns true only if the press was consumed during the current frame by an instance on
    /// pageRoot or one of its descendants. For example, a press consumed at frame 120 reads as
    /// false at frame 121.
    /// </summary>
    public static bool WasPointerDownConsumedBy(GameObject pageRoot)
    {
        if (lastConsumedPointerDownFrame != Time.frameCount ||
            lastPointerDownConsumer == null ||
            pageRoot == null)
        {
            return false;
        }

        Transform consumer = lastPointerDownConsumer.transform;

        return consumer == pageRoot.transform ||
               consumer.IsChildOf(pageRoot.transform);
    }

    /// <summary>
    /// Falls back to an Animator on the same GameObject and to the main camera when none is
    /// assigned.
    /// </summary>
    private void Awake()
    {
        if (targetAnimator == null)
        {
            targetAnimator = GetComponent<Animator>();
        }

        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }

        // Turning off raycastTarget keeps the hint icon from being reported as UI under the
        // pointer, which would otherwise make IsPointerOverUI reject clicks on it.
        if (clickHintIcon != null &&
            clickHintIcon.TryGetComponent(out UnityEngine.UI.Graphic graphic))
        {
            graphic.raycastTarget = false;
        }
    }


    private void OnEnable()
    {
        ApplyInitialClickState();
    }

    /// <summary>
    /// Also clears the dialogue repeat guard, so the first dialogue event after enabling is never
    /// dropped.
    /// </summary>
    private void ApplyInitialClickState()
    {
        bool shouldLock = !startUnlocked;

        SetClickLocked(shouldLock);
        isUnlockEventArmed = shouldLock;

        dialogueEventConsumedForState = false;
        dialogueEventSequenceIndex = -1;
    }

    private void OnDisable()
    {
        // Deferred requests are left untouched here and can still run after re-enabling.
        if (activeDialogueBubbleSequence != null)
        {
            activeDialogueBubbleSequence.Cancel();
            activeDialogueBubbleSequence = null;
        }
    }

    private void Update()
    {
        // While a menu or look mode is open, no input is read and deferred requests wait. This
        // early return is how deferred page and dialogue requests get postponed until look mode
        // ends.
        if (SettingsMenuController.IsAnySettingsMenuOpen ||
            Live2DLookModeController.IsLookModeActive)
        {
            SetClickHintVisible(false);
            return;
        }

        if (endingShown)
        {
            SetClickHintVisible(false);
            return;
        }

        // A deferred page change runs before a deferred dialogue start when both are pending in
        // the same frame.
        if (deferredPageRequest)
        {
            deferredPageRequest = false;
            GoToNextComicPage();
        }

        if (deferredDialogueIndex >= 0)
        {
            int dialogueIndex = deferredDialogueIndex;
            deferredDialogueIndex = -1;
            AnimationEvent_StartDialogue(dialogueIndex);
        }

        // This must run before dialogueIsActive is read, so a guard left over from a previous
        // animator state does not block a dialogue started later in this method.
        RefreshDialogueEventState();

        bool dialogueIsActive = activeDialogueBubbleSequence != null &&
                                activeDialogueBubbleSequence.IsPlaying;

        if (dialogueIsActive)
        {
            SetClickHintVisible(activeDialogueBubbleSequence.CanManuallyAdvance);
        }
        else
        {
            SetClickHintVisible(!isClickLocked);
        }

        // While the sequence advances on its own in a frame, the method returns early, so no press
        // is read in that frame.
        if (dialogueIsActive &&
            activeDialogueBubbleSequence.TryAdvanceAutomatically(
                out bool automaticDialogueCompleted))
        {
            if (automaticDialogueCompleted)
            {
                activeDialogueBubbleSequence = null;
                CompleteDialogue();
            }
            else
            {
                SetClickHintVisible(activeDialogueBubbleSequence.CanManuallyAdvance);
            }

            return;
        }

        // Presses over UI are accepted only when a dialogue is playing and
        // dialogueAcceptsClicksOverUI is set.
        if (!TryGetPointerDown(
            out Vector2 screenPosition,
            dialogueIsActive && dialogueAcceptsClicksOverUI))
        {
            return;
        }

        if (dialogueIsActive)
        {
            // Advance returns true once the final bubble has been passed. The press is marked
            // consumed in either case.
            bool dialogueCompleted = activeDialogueBubbleSequence.Advance();
            ConsumePointerDown();

            if (dialogueCompleted)
            {
                activeDialogueBubbleSequence = null;
                CompleteDialogue();
            }
            else
            {
                SetClickHintVisible(activeDialogueBubbleSequence.CanManuallyAdvance);
            }

            return;
        }

        // A locked page still consumes the press, so other scripts see it as handled and do not
        // react to it.
        if (isClickLocked)
        {
            ConsumePointerDown();
            return;
        }

        bool shouldTrigger =
            !triggerOnlyWhenClickThisObject ||
            IsPointerOnThisObject(screenPosition);

        // If TriggerAnimation refuses because of the cooldown, a transition or the wrong state,
        // the press is left unconsumed for other scripts.
        if (shouldTrigger && TriggerAnimation())
        {
            ConsumePointerDown();
        }
    }

    private void ConsumePointerDown()
    {
        lastConsumedPointerDownFrame = Time.frameCount;
        lastPointerDownConsumer = this;
    }

    /// <summary>
    /// Once the animator leaves the state recorded at the last dialogue start, the guard is
    /// cleared, so re-entering that state can start the same index again.
    /// </summary>
    private void RefreshDialogueEventState()
    {
        if (!dialogueEventConsumedForState || targetAnimator == null)
        {
            return;
        }

        AnimatorStateInfo stateInfo =
            targetAnimator.GetCurrentAnimatorStateInfo(animatorLayerIndex);

        if (stateInfo.fullPathHash != dialogueEventStateHash)
        {
            dialogueEventConsumedForState = false;
            dialogueEventSequenceIndex = -1;
        }
    }

    /// <summary>
    /// The mouse is checked first, and touches are ignored in a frame with a new mouse press. Only
    /// the first touch pressed this frame is used. screenPosition is filled in even when the result
    /// is false because the press is over UI.
    /// </summary>
    private bool TryGetPointerDown(
        out Vector2 screenPosition,
        bool acceptClicksOverUI = false)
    {
        screenPosition = default;

        Mouse mouse = Mouse.current;

        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            screenPosition = mouse.position.ReadValue();

            return acceptClicksOverUI || !IsPointerOverUI();
        }

        Touchscreen touchscreen = Touchscreen.current;

        if (touchscreen != null)
        {
            foreach (var touch in touchscreen.touches)
            {
                if (touch.press.wasPressedThisFrame)
                {
                    screenPosition = touch.position.ReadValue();
                    return acceptClicksOverUI ||
                           !IsPointerOverUI(touch.touchId.ReadValue());
                }
            }
        }

        return false;
    }

    /// <summary>
    /// -1 means mouse input. When ignoreClicksOverUI is off or there is no EventSystem, nothing
    /// counts as being over UI.
    /// </summary>
    private bool IsPointerOverUI(int pointerId = -1)
    {
        if (!ignoreClicksOverUI || EventSystem.current == null)
        {
            return false;
        }

        // No stable touch ID means this is mouse input.
        if (pointerId < 0)
        {
            return EventSystem.current.IsPointerOverGameObject();
        }

        return EventSystem.current.IsPointerOverGameObject(pointerId);
    }

    /// <summary>
    /// Without a camera this returns false, so with triggerOnlyWhenClickThisObject enabled no click
    /// can trigger anything. A 2D hit on some other object does not stop the 3D raycast.
    /// </summary>
    private bool IsPointerOnThisObject(Vector2 screenPosition)
    {
        if (targetCamera == null)
        {
            return false;
        }

        Ray ray = targetCamera.ScreenPointToRay(screenPosition);

        // Check 2D colliders so UI/Image and other 2D colliders on child Drawables can be clicked.
        RaycastHit2D hit2D = Physics2D.GetRayIntersection(
            ray,
            Mathf.Infinity,
            clickableLayers);

        if (hit2D.collider != null && IsThisOrChild(hit2D.transform))
        {
            return true;
        }

        // Check 3D colliders too, so SphereCollider or MeshCollider also works.
        if (Physics.Raycast(
            ray,
            out RaycastHit hit,
            Mathf.Infinity,
            clickableLayers))
        {
            return IsThisOrChild(hit.transform);
        }

        return false;
    }

    private bool IsThisOrChild(Transform hitTransform)
    {
        return hitTransform == transform || hitTransform.IsChildOf(transform);
    }

    /// <summary>
    /// Checks run in this order: configuration, cooldown, then animator readiness. For example,
    /// with a cooldown of 0.15 and a click at 10.00, the next allowed time is 10.15, so a click at
    /// 10.10 returns false.
    /// </summary>
    private bool TriggerAnimation()
    {
        if (targetAnimator == null || string.IsNullOrWhiteSpace(triggerName))
        {
            return false;
        }

        if (Time.unscaledTime < nextAllowedClickTime)
        {
            return false;
        }

        if (!CanTriggerAnimation())
        {
            return false;
        }

        nextAllowedClickTime = Time.unscaledTime + clickCooldown;

        // Lock immediately, before the animator state changes, so a second click cannot fire.
        SetClickLocked(true);
        isUnlockEventArmed = true;

        targetAnimator.ResetTrigger(triggerName);
        targetAnimator.SetTrigger(triggerName);

        return true;
    }

    /// <summary>
    /// This also rejects a locked page, so anything that triggers after a lock must unlock first,
    /// as CompleteDialogue does.
    /// </summary>
    private bool CanTriggerAnimation()
    {
        if (targetAnimator == null || isClickLocked)
        {
            return false;
        }

        if (targetAnimator.IsInTransition(animatorLayerIndex))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(onlyAllowFromStateName))
        {
            return true;
        }

        AnimatorStateInfo stateInfo =
            targetAnimator.GetCurrentAnimatorStateInfo(animatorLayerIndex);

        return stateInfo.IsName(onlyAllowFromStateName);
    }

    /// <summary>
    /// The hint always follows the lock here. Update may override it each frame with dialogue
    /// state.
    /// </summary>
    private void SetClickLocked(bool locked)
    {
        isClickLocked = locked;
        SetClickHintVisible(!locked);
    }

    private void SetClickHintVisible(bool visible)
    {
        if (clickHintIcon != null)
        {
            clickHintIcon.SetActive(visible);
        }
    }

    /// <summary>
    /// Call this from an Animation Event near the end of a clip.
    /// It unlocks only after the Click animation has reached its authored end.
    /// </summary>
    public void AnimationEvent_UnlockClick()
    {
        // A lock made by a dialogue start is not armed, so this event cannot reopen clicks while a
        // dialogue is running.
        if (!isClickLocked || !isUnlockEventArmed)
        {
            return;
        }

        isUnlockEventArmed = false;
        SetClickLocked(false);
    }

    /// <summary>
    /// Call this at the point in the timeline where the current panel should switch to the next one.
    /// </summary>
    public void AnimationEvent_GoToNextPage()
    {
        // The request is kept until Update finds both look mode and the menus closed.
        if (Live2DLookModeController.IsLookModeActive)
        {
            deferredPageRequest = true;
            return;
        }

        GoToNextComicPage();
    }

    public void AnimationEvent_ShowLookButtons()
    {
        // Looks up the controller on every call and logs a warning if none exists.
        Live2DLookModeController lookModeController = GetLookModeController();

        if (lookModeController != null)
        {
            lookModeController.AnimationEvent_ShowLookButtons();
        }
    }

    public void AnimationEvent_HideLookButtons()
    {
        Live2DLookModeController lookModeController = GetLookModeController();

        if (lookModeController != null)
        {
            lookModeController.AnimationEvent_HideLookButtons();
        }
    }

    public void AnimationEvent_ShowTheEnd()
    {
        // endingShown makes Update return early every frame, so no input is read until
        // ResetForReplay clears it.
        endingShown = true;

        if (activeDialogueBubbleSequence != null)
        {
            activeDialogueBubbleSequence.Cancel();
            activeDialogueBubbleSequence = null;
        }

        SetClickLocked(true);
        isUnlockEventArmed = false;
        SetClickHintVisible(false);

        // A controller found in the scene is cached for later calls.
        if (comicPageController == null)
        {
            comicPageController =
                FindFirstObjectByType<Live2DComicPageController>();
        }

        if (comicPageController != null)
        {
            comicPageController.ShowTheEnd();
            return;
        }

        Debug.LogWarning(
            "Live2DComicPageController was not found in the scene.",
            this);
    }

    /// <summary>
    /// No result is cached, so each Animation Event searches the scene again.
    /// </summary>
    private Live2DLookModeController GetLookModeController()
    {
        Live2DLookModeController lookModeController =
            FindFirstObjectByType<Live2DLookModeController>();

        if (lookModeController == null)
        {
            Debug.LogWarning(
                "Live2DLookModeController was not found in the scene.",
                this);
        }

        return lookModeController;
    }

    /// <summary>
    /// Starts one of this component's serialized dialogue bubble sequences
    /// by its per-panel sequence index.
    /// </summary>
    public void AnimationEvent_StartDialogue(int dialogueIndex)
    {
        // The index is kept, and Update replays this call once look mode ends.
        if (Live2DLookModeController.IsLookModeActive)
        {
            deferredDialogueIndex = dialogueIndex;
            return;
        }

        if (dialogueBubbleSequences == null ||
            dialogueIndex < 0 ||
            dialogueIndex >= dialogueBubbleSequences.Length ||
            dialogueBubbleSequences[dialogueIndex] == null)
        {
            Debug.LogWarning(
                $"Dialogue sequence index {dialogueIndex} is not configured.",
                this);
            return;
        }

        AnimatorStateInfo stateInfo =
            targetAnimator.GetCurrentAnimatorStateInfo(animatorLayerIndex);

        // For example, index 1 fired twice in the same state starts only once, while index 2 in
        // that state still starts.
        if (dialogueEventConsumedForState &&
            dialogueEventStateHash == stateInfo.fullPathHash &&
            dialogueEventSequenceIndex == dialogueIndex)
        {
            return;
        }

        dialogueEventConsumedForState = true;
        dialogueEventStateHash = stateInfo.fullPathHash;
        dialogueEventSequenceIndex = dialogueIndex;

        if (activeDialogueBubbleSequence != null)
        {
            activeDialogueBubbleSequence.Cancel();
        }

        activeDialogueBubbleSequence = dialogueBubbleSequences[dialogueIndex];

        // Locks without arming, because only dialogue completion or a failed Begin unlocks here.
        SetClickLocked(true);
        isUnlockEventArmed = false;

        // Begin returning false means the sequence has no bubbles, so clicks are unlocked again
        // and nothing stays active.
        if (!activeDialogueBubbleSequence.Begin())
        {
            activeDialogueBubbleSequence = null;
            SetClickLocked(false);
            Debug.LogWarning(
                "The dialogue bubble sequence has no bubbles.",
                this);
            return;
        }

        SetClickHintVisible(activeDialogueBubbleSequence.CanManuallyAdvance);
    }

    private void CompleteDialogue()
    {
        // Do not rely on the separate unlock Animation Event.
        isUnlockEventArmed = false;
        // The page is unlocked before the switch, because TriggerAnimation refuses while clicks
        // are locked.
        SetClickLocked(false);

        switch (dialogueCompletionAction)
        {
            case DialogueCompletionAction.TriggerNextComicPanel:
                TriggerAnimation();
                break;

            case DialogueCompletionAction.GoToNextComicPage:
                GoToNextComicPage();
                break;
        }
    }

    private void GoToNextComicPage()
    {
        // A controller found in the scene is kept for later calls.
        if (comicPageController == null)
        {
            comicPageController =
                FindFirstObjectByType<Live2DComicPageController>();
        }

        if (comicPageController == null)
        {
            Debug.LogWarning(
                "Live2DClickAnimationTrigger could not find a Live2DComicPageController.",
                this);
            return;
        }

        comicPageController.GoToNextPageFromAnimationEvent();
    }

    /// <summary>
    /// Useful from another script if a clicked animation starts a timed page change.
    /// </summary>
    public void LockClick()
    {
        SetClickLocked(true);
        isUnlockEventArmed = true;
    }

    /// <summary>
    /// Cancels every sequence, not just the active one, then clears the timers, guards and deferred
    /// requests before reapplying the start lock state.
    /// </summary>
    public void ResetForReplay()
    {
        if (activeDialogueBubbleSequence != null)
        {
            activeDialogueBubbleSequence.Cancel();
            activeDialogueBubbleSequence = null;
        }

        if (dialogueBubbleSequences != null)
        {
            for (int index = 0; index < dialogueBubbleSequences.Length; index++)
            {
                if (dialogueBubbleSequences[index] != null)
                {
                    dialogueBubbleSequences[index].Cancel();
                }
            }
        }

        // Zero lets the first click after a replay pass the cooldown check.
        nextAllowedClickTime = 0f;
        dialogueEventConsumedForState = false;
        dialogueEventStateHash = 0;
        dialogueEventSequenceIndex = -1;
        deferredDialogueIndex = -1;
        deferredPageRequest = false;
        endingShown = false;

        if (targetAnimator != null && !string.IsNullOrWhiteSpace(triggerName))
        {
            targetAnimator.ResetTrigger(triggerName);
        }

        ApplyInitialClickState();
    }
}
