/*
 * Plays sounds driven by animation events and by pointer input. Animation events either request a
 * looping clip, which is crossfaded between two sources that swap roles, or fire a one-shot
 * through a shared source. Loop requests are deduplicated per animator state by tracking the layer
 * 0 state hash. Each frame, Update refreshes that tracking, advances any crossfade, then measures
 * pointer speed and passes it to every mouse rule, which either fades its own looping source or
 * fires spaced one-shots. Awake creates any missing sources and sets up the active/inactive loop
 * pair, and OnEnable and OnDisable silence everything.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[DisallowMultipleComponent]
public class Live2DAudioEventController : MonoBehaviour
{
    /// <summary>
    /// HoldShakeLoop fades a loop in while the pointer is pressed and recently shaken.
    /// HoldShakeInterval fires repeated one-shots under the same condition. NoHoldLoop plays while
    /// interaction is allowed and the pointer is not pressed, regardless of shake.
    /// </summary>
    public enum MousePlayMode
    {
        HoldShakeLoop,
        HoldShakeInterval,
        NoHoldLoop
    }

    [System.Serializable]
    public class LoopSound
    {
        public string name;
        public AudioClip clip;
        [Range(0f, 1f)] public float volume = 1f;
    }

    [System.Serializable]
    public class OneShotSound
    {
        public string name;
        public AudioClip clip;
        [Range(0f, 1f)] public float volume = 1f;
        [Min(0f), Tooltip("Prevents accidental duplicate events in the same frame while still allowing every animation loop to play.")]
        public float minimumReplayInterval = 0.05f;
        /// <summary>
        /// Time is kept in unscaled seconds, so the gate still works when timeScale is zero.
        /// </summary>
        [HideInInspector] public float nextAllowedPlayTime;
    }

    [System.Serializable]
    public class MouseAudioRule
    {
        public string name;
        public MousePlayMode playMode;
        public AudioClip clip;
        public AudioSource source;
        [Range(0f, 1f)] public float volume = 0.5f;
        [Header("Shake Detection")]
        [Min(0f)] public float shakeSensitivity = 300f;
        /// <summary>
        /// Seconds after the last shake during which the rule still counts as shaking.
        /// </summary>
        [Min(0f)] public float keepPlayingAfterShake = 0.25f;

        [Header("Dynamic Volume")]
        [Min(0f)] public float shakeToVolume = 0.004f;
        [Range(0f, 1f)] public float minimumVolume = 0.05f;
        [Range(0f, 1f)] public float maximumVolume = 1f;

        [Header("Interval Mode")]
        [Min(0.01f)] public float baseInterval = 0.6f;
        /// <summary>
        /// Example: with a shake of 300, the interval is 0.6 - 300 × 0.001 = 0.3 s. With a shake of
        /// 600 it would be 0, so it is raised to minimumInterval.
        /// </summary>
        [Min(0f)] public float speedToIntervalReduction = 0.001f;
        [Min(0.01f)] public float minimumInterval = 0.12f;
        [Header("Loop Fade")]
        [Min(0.01f)] public float fadeTime = 0.15f;
        [HideInInspector] public float targetVolume;
        /// <summary>
        /// Starting far in the past keeps recentShake false until a real shake happens.
        /// </summary>
        [HideInInspector] public float lastShakeTime = -999f;
        [HideInInspector] public float nextPlayTime;
    }

    [Header("General")]
    [SerializeField] private Animator targetAnimator;
    [Range(0f, 1f), SerializeField] private float masterVolume = 1f;

    [Header("Animation Loop Sounds")]
    [SerializeField] private List<LoopSound> loopSounds = new List<LoopSound>();
    [SerializeField] private AudioSource loopSourceA;
    [SerializeField] private AudioSource loopSourceB;
    [Min(0.01f), SerializeField] private float loopTransitionTime = 0.25f;

    [Header("Animation One Shot Sounds")]
    [SerializeField] private List<OneShotSound> oneShotSounds = new List<OneShotSound>();
    [SerializeField] private AudioSource oneShotSource;

    [Header("Mouse Interaction Sounds")]
    [Tooltip("Prevents mouse audio outside Live2D look mode.")]
    [SerializeField] private bool mouseAudioOnlyInLookMode = true;
    [SerializeField] private List<MouseAudioRule> mouseRules = new List<MouseAudioRule>();

    /// <summary>
    /// The two loop sources swap these roles after each completed crossfade to a new clip.
    /// </summary>
    private AudioSource activeLoopSource;
    private AudioSource inactiveLoopSource;
    /// <summary>
    /// A value of -1 means no loop is playing or being requested.
    /// </summary>
    private int activeLoopIndex = -1;
    private int requestedLoopIndex = -1;
    private float loopFadeElapsed;
    private float outgoingStartVolume;
    private float incomingTargetVolume;
    private bool loopTransitioning;
    private int observedAnimatorStateHash;
    private bool hasObservedAnimatorState;
    /// <summary>
    /// Holds the loop indices already started in the current animator state. It is cleared whenever
    /// the state hash changes.
    /// </summary>
    private readonly HashSet<int> loopEventsConsumedInState = new HashSet<int>();
    private Vector2 lastPointerPosition;
    private bool hasPointerPosition;

    private void Awake()
    {
        // Falls back to an Animator on the same GameObject.
        if (targetAnimator == null)
            targetAnimator = GetComponent<Animator>();

        loopSourceA = GetOrCreateSource(loopSourceA);
        loopSourceB = GetOrCreateSource(loopSourceB);
        oneShotSource = GetOrCreateSource(oneShotSource);
        ConfigureLoopSource(loopSourceA);
        ConfigureLoopSource(loopSourceB);
        oneShotSource.playOnAwake = false;
        oneShotSource.loop = false;
        activeLoopSource = loopSourceA;
        inactiveLoopSource = loopSourceB;

        // Interval rules use PlayOneShot, so their source does not loop. The other modes rely on
        // the source itself looping.
        foreach (MouseAudioRule rule in mouseRules)
        {
            if (rule == null) continue;
            rule.source = GetOrCreateSource(rule.source);
            rule.source.playOnAwake = false;
            rule.source.clip = rule.clip;
            rule.source.volume = 0f;
            rule.source.loop = rule.playMode != MousePlayMode.HoldShakeInterval;
        }
    }

    private void OnEnable()
    {
        // Forgetting the last position stops the first frame after re-enabling from reading a
        // large jump as shake.
        hasPointerPosition = false;
        ResetEventStateTracking();
        StopAllAudioImmediately();
    }

    private void Update()
    {
        // Tracking is refreshed first, so a state change clears consumed loop events before
        // anything else this frame.
        RefreshAnimatorStateTracking();
        UpdateLoopTransition();
        UpdateMouseAudio();
    }

    /// <summary>
    /// A repeat of the same index within one animator state is ignored, even if
    /// AnimationEvent_StopLoop ran in between. Stop requests are not recorded.
    /// </summary>
    public void AnimationEvent_StartLoop(int index)
    {
        if (!IsValidLoopIndex(index) || !ConsumeLoopEvent(index)) return;
        RequestLoop(index);
    }

    /// <summary>
    /// Goes through the same deduplicating path as AnimationEvent_StartLoop.
    /// </summary>
    public void AnimationEvent_TransitionLoop(int index)
    {
        if (!IsValidLoopIndex(index) || !ConsumeLoopEvent(index)) return;
        RequestLoop(index);
    }

    public void AnimationEvent_StopLoop()
    {
        RequestLoop(-1);
    }

    public void AnimationEvent_PlayOneShot(int index)
    {
        RefreshAnimatorStateTracking();

        if (index < 0 || index >= oneShotSounds.Count ||
            oneShotSounds[index] == null || oneShotSounds[index].clip == null)
            return;

        OneShotSound sound = oneShotSounds[index];
        // Example: with an interval of 0.05, an event at 10.00 s blocks replays until 10.05 s.
        if (Time.unscaledTime < sound.nextAllowedPlayTime) return;

        sound.nextAllowedPlayTime = Time.unscaledTime + Mathf.Max(0f, sound.minimumReplayInterval);
        oneShotSource.PlayOneShot(sound.clip, sound.volume * masterVolume);
    }

    private void RequestLoop(int index)
    {
        // Repeated clips (clip A in state X, clip B in state Y, clip A in state Z) need a real switch.
        // This also prevents duplicate events from restarting the audio from its beginning.
        if (index == activeLoopIndex && !loopTransitioning &&
            activeLoopSource != null && activeLoopSource.isPlaying)
            return;

        // The same target is already fading in, so restarting the fade would only reset its
        // progress.
        if (index == requestedLoopIndex && loopTransitioning) return;

        requestedLoopIndex = index;
        loopFadeElapsed = 0f;
        // The outgoing fade starts from the current volume. If this request interrupts a
        // crossfade, the half-faded incoming source is stopped and reloaded, while the outgoing
        // one continues down from where it was.
        outgoingStartVolume = activeLoopSource != null ? activeLoopSource.volume : 0f;
        incomingTargetVolume = 0f;

        // Indices reaching here have passed IsValidLoopIndex. A value of -1 means fading to
        // silence with nothing incoming.
        if (index >= 0)
        {
            LoopSound sound = loopSounds[index];
            incomingTargetVolume = sound.volume * masterVolume;
            inactiveLoopSource.Stop();
            inactiveLoopSource.clip = sound.clip;
            inactiveLoopSource.loop = true;
            inactiveLoopSource.volume = 0f;
            inactiveLoopSource.Play();
        }
        else if (inactiveLoopSource != null)
        {
            inactiveLoopSource.Stop();
            inactiveLoopSource.volume = 0f;
        }

        loopTransitioning = true;
    }

    private void UpdateLoopTransition()
    {
        if (!loopTransitioning) return;

        loopFadeElapsed += Time.unscaledDeltaTime;
        // Example: with loopTransitionTime 0.25, after 0.1 s the progress is 0.4. An outgoing
        // volume of 1 drops to 0.6, and an incoming target of 0.8 rises to 0.32.
        float progress = Mathf.Clamp01(loopFadeElapsed / loopTransitionTime);

        if (activeLoopSource != null)
            activeLoopSource.volume = Mathf.Lerp(outgoingStartVolume, 0f, progress);

        if (requestedLoopIndex >= 0 && inactiveLoopSource != null)
            inactiveLoopSource.volume = Mathf.Lerp(0f, incomingTargetVolume, progress);

        // Until the fade completes, roles and indices stay as they are, so RequestLoop still sees
        // the old active loop.
        if (progress < 1f) return;

        if (activeLoopSource != null)
        {
            activeLoopSource.Stop();
            activeLoopSource.volume = 0f;
        }

        // Roles swap only when a new clip came in. On a stop, the silenced source stays active.
        if (requestedLoopIndex >= 0)
        {
            AudioSource swap = activeLoopSource;
            activeLoopSource = inactiveLoopSource;
            inactiveLoopSource = swap;
            activeLoopIndex = requestedLoopIndex;
        }
        else
        {
            activeLoopIndex = -1;
        }

        loopTransitioning = false;
    }

    private void RefreshAnimatorStateTracking()
    {
        if (targetAnimator == null || !targetAnimator.isActiveAndEnabled) return;

        // Only layer 0 is observed, using the full path hash of its current state.
        int stateHash = targetAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash;
        // The flag is needed because the initial stored hash of 0 could otherwise match a real
        // state.
        if (hasObservedAnimatorState && stateHash == observedAnimatorStateHash) return;

        observedAnimatorStateHash = stateHash;
        hasObservedAnimatorState = true;
        loopEventsConsumedInState.Clear();
    }

    private bool ConsumeLoopEvent(int index)
    {
        RefreshAnimatorStateTracking();
        // HashSet.Add returns false when the index is already present, which rejects the
        // duplicate.
        return loopEventsConsumedInState.Add(index);
    }

    private bool IsValidLoopIndex(int index)
    {
        return index >= 0 && index < loopSounds.Count && loopSounds[index] != null && loopSounds[index].clip != null;
    }

    private void UpdateMouseAudio()
    {
        bool interactionEnabled = !mouseAudioOnlyInLookMode || Live2DLookModeController.IsLookModeActive;
        // The press state is read even when interaction is disabled, but it is only used on the
        // enabled paths.
        bool pointerPressed = IsPointerPressed();
        if (!interactionEnabled || !TryGetPointerPosition(out Vector2 position))
        {
            hasPointerPosition = false;
            UpdateMouseRules(false, 0f, false);
            return;
        }

        if (!hasPointerPosition)
        {
            lastPointerPosition = position;
            hasPointerPosition = true;
            UpdateMouseRules(pointerPressed, 0f, true);
            return;
        }

        // The frame time is floored at 0.01 s so that tiny frames cannot inflate speed. Example: a
        // 6 px move in 0.004 s gives 6 / 0.01 = 600 px/s.
        float shake = (position - lastPointerPosition).magnitude / Mathf.Max(Time.unscaledDeltaTime, 0.01f);
        lastPointerPosition = position;
        UpdateMouseRules(pointerPressed, shake, true);
    }

    private void UpdateMouseRules(bool pointerPressed, float speed, bool interactionEnabled)
    {
        foreach (MouseAudioRule rule in mouseRules)
        {
            if (rule == null || rule.clip == null || rule.source == null) continue;

            // Example: a speed of 750 with sensitivity 300 gives a shake of 450.
            float shake = Mathf.Max(0f, speed - rule.shakeSensitivity);
            if (interactionEnabled && shake > 0.1f)
                rule.lastShakeTime = Time.unscaledTime;

            // With interaction off this is false, so both hold modes fall silent.
            bool recentShake = interactionEnabled && Time.unscaledTime - rule.lastShakeTime <= rule.keepPlayingAfterShake;
            switch (rule.playMode)
            {
                case MousePlayMode.HoldShakeLoop:
                    UpdateMouseLoop(rule, pointerPressed && recentShake);
                    break;
                case MousePlayMode.HoldShakeInterval:
                    UpdateMouseInterval(rule, pointerPressed && recentShake, shake);
                    break;
                case MousePlayMode.NoHoldLoop:
                    UpdateMouseLoop(rule, interactionEnabled && !pointerPressed);
                    break;
            }
        }
    }

    private void UpdateMouseLoop(MouseAudioRule rule, bool shouldPlay)
    {
        // The target is recomputed every frame, so changes to volume or masterVolume take effect
        // while playing.
        rule.targetVolume = shouldPlay ? rule.volume * masterVolume : 0f;
        // A source that was stopped after fading out is restarted at its current near-zero volume
        // and fades back in.
        if (shouldPlay && !rule.source.isPlaying)
        {
            rule.source.clip = rule.clip;
            rule.source.Play();
        }

        float speed = 1f / Mathf.Max(rule.fadeTime, 0.01f);
        rule.source.volume = Mathf.MoveTowards(rule.source.volume, rule.targetVolume, speed * Time.unscaledDeltaTime);
        // Stopping only near silence lets the fade-out finish first.
        if (!shouldPlay && rule.source.isPlaying && rule.source.volume <= 0.001f)
            rule.source.Stop();
    }

    private void UpdateMouseInterval(MouseAudioRule rule, bool shouldPlay, float shake)
    {
        // Outside the window, nothing fires. The next shot waits for nextPlayTime even if shaking
        // resumes.
        if (!shouldPlay || Time.unscaledTime < rule.nextPlayTime) return;

        // With the defaults and a shake of 450, the level is 0.05 + 450 × 0.004 = 1.85, clamped to
        // 1. This is then scaled by the rule and master volumes. The one-shot is heard at the
        // source's volume times this scale, so the source, silenced on enable, plays at full volume.
        float volume = Mathf.Clamp(
            rule.minimumVolume + shake * rule.shakeToVolume,
            rule.minimumVolume,
            rule.maximumVolume);
        rule.source.volume = 1f;
        rule.source.PlayOneShot(rule.clip, volume * rule.volume * masterVolume);

        // Example with the defaults and a shake of 450: 0.6 - 0.45 = 0.15 s, which is above the
        // 0.12 floor, so the next shot comes 0.15 s later.
        float interval = rule.baseInterval - shake * rule.speedToIntervalReduction;
        rule.nextPlayTime = Time.unscaledTime + Mathf.Max(rule.minimumInterval, interval);
    }

    private static bool IsPointerPressed()
    {
        // A touch press or the left mouse button counts as pressed.
        return Touchscreen.current != null && Touchscreen.current.primaryTouch.press.isPressed || Mouse.current != null && Mouse.current.leftButton.isPressed;
    }

    /// <summary>
    /// Touch position is used only while a touch is pressed. Otherwise the mouse position is
    /// returned whether or not a button is down. The method returns false only when neither source
    /// is available.
    /// </summary>
    private static bool TryGetPointerPosition(out Vector2 position)
    {
        if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.isPressed)
        {
            position = Touchscreen.current.primaryTouch.position.ReadValue();
            return true;
        }

        if (Mouse.current != null)
        {
            position = Mouse.current.position.ReadValue();
            return true;
        }

        position = default;
        return false;
    }

    private AudioSource GetOrCreateSource(AudioSource source)
    {
        if (source != null)
            return source;

        // Sources created here are added to this GameObject.
        AudioSource created = gameObject.AddComponent<AudioSource>();
        created.playOnAwake = false;
        return created;
    }

    private static void ConfigureLoopSource(AudioSource source)
    {
        source.playOnAwake = false;
        source.loop = true;
        source.volume = 0f;
    }

    private void ResetEventStateTracking()
    {
        // Clearing the flag makes the next observed state count as new, so loop events are
        // accepted again.
        hasObservedAnimatorState = false;
        observedAnimatorStateHash = 0;
        loopEventsConsumedInState.Clear();
    }

    private void OnDisable()
    {
        StopAllAudioImmediately();
    }

    /// <summary>
    /// Public so other code can silence everything at once. The mouse rule timers are reset too, so
    /// stale shake windows or interval delays do not carry over.
    /// </summary>
    public void StopAllAudioImmediately()
    {
        loopTransitioning = false;
        activeLoopIndex = -1;
        requestedLoopIndex = -1;

        if (loopSourceA != null)
        {
            loopSourceA.Stop();
            loopSourceA.volume = 0f;
        }

        if (loopSourceB != null)
        {
            loopSourceB.Stop();
            loopSourceB.volume = 0f;
        }

        if (oneShotSource != null)
            oneShotSource.Stop();

        foreach (MouseAudioRule rule in mouseRules)
        {
            if (rule == null || rule.source == null) continue;
            rule.targetVolume = 0f;
            rule.lastShakeTime = -999f;
            rule.nextPlayTime = 0f;
            rule.source.Stop();
            rule.source.volume = 0f;
        }
    }
}
