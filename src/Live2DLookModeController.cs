/*
 * Switches a Live2D scene into a look mode, in which Cubism look controllers follow a target and
 * Animators receive pointer-driven parameters, and then switches it back. Awake gathers the look
 * controllers and Animators once, hooks up the open and close buttons, and forces the off state.
 * OpenLookMode and CloseLookMode then change the controllers, the look target, the Animator flags
 * and the button visibility together, and pause or resume every DialogueBubbleSequence in the
 * scene. While the mode is on, Update turns pointer motion into a rising and falling float and
 * copies the pointer press into a Bool. The active flag is static, so it is shared by every
 * instance and readable by other scripts.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

using Live2D.Cubism.Framework.LookAt;
using Live2D.Cubism.Samples.OriginalWorkflow.Demo;

public class Live2DLookModeController : MonoBehaviour
{
    /// <summary>
    /// Static, so there is one flag for the whole program. OpenLookMode is the only code that sets
    /// it, and CloseLookMode or OnDestroy clear it. It gates Update in every instance.
    /// </summary>
    public static bool IsLookModeActive { get; private set; }

    [Header("Buttons")]
    [Tooltip("Parent object containing both the open and close look buttons.")]
    [SerializeField] private GameObject lookButtonGroup;
    [SerializeField] private Button openButton;
    [SerializeField] private Button closeButton;

    [Header("Live2D Look Components")]
    [Tooltip("All CubismLookControllers that should react in look mode.")]
    [SerializeField] private CubismLookController[] lookControllers;

    [Tooltip("Also find CubismLookControllers below this object, including inactive models.")]
    [SerializeField] private bool includeChildLookControllers = true;

    [Tooltip("One shared CubismLookTarget used by every Look Controller.")]
    [SerializeField] private CubismLookTarget sharedLookTarget;

    [Header("Look Animation")]
    [Tooltip("Optional extra Animators. Animators on the Look Controller objects are found automatically.")]
    [SerializeField] private Animator[] lookAnimators;

    [Tooltip("Animator Bool set to true while look mode is active.")]
    [SerializeField] private string lookModeBoolParameter = "LookMode";

    [Tooltip("Animator Float driven by mouse movement.")]
    [SerializeField] private string mouseMovementFloatParameter = "LookMovement";

    [Tooltip("Animator Bool that is true while the left mouse button is held in look mode.")]
    [SerializeField] private string mousePressedBoolParameter = "LookPressed";

    [Tooltip("Fixed increase per second while mouse movement is detected.")]
    [SerializeField, Min(0f)] private float movementRiseSpeed = 60f;

    [Tooltip("Float decrease per second when the mouse stops moving.")]
    [SerializeField, Min(0f)] private float movementFallSpeed = 25f;

    /// <summary>
    /// The movement float rises toward this value and falls toward 0, and MoveTowards never steps
    /// past either target within one frame.
    /// </summary>
    [SerializeField, Min(0.01f)] private float movementValueMaximum = 100f;

    [Tooltip("Movement below this many pixels per frame is ignored.")]
    [SerializeField, Min(0f)] private float movementDeadZone = 0.5f;

    [Header("Button Display")]
    [SerializeField] private bool hideOpenButtonWhileActive = true;
    /// <summary>
    /// When a hide flag is false, RefreshButtons leaves that button's active state untouched.
    /// </summary>
    [SerializeField] private bool hideCloseButtonWhileInactive = true;

    /// <summary>
    /// Holds the dialogues paused by the last OpenLookMode, so only those are resumed. It is
    /// emptied after resuming.
    /// </summary>
    private readonly List<DialogueBubbleSequence> pausedDialogues = new List<DialogueBubbleSequence>();
    private CubismLookController[] resolvedLookControllers;
    private Animator[] resolvedLookAnimators;
    /// <summary>
    /// Only meaningful while hasPreviousPointerPosition is true. That flag is cleared on open, on
    /// close and whenever no pointer exists, so the first sample after a gap measures zero distance
    /// instead of a jump from a stale position.
    /// </summary>
    private Vector2 previousPointerPosition;
    private bool hasPreviousPointerPosition;
    /// <summary>
    /// The smoothed movement level sent to the Animator float. It is reset to 0 on open and on
    /// close.
    /// </summary>
    private float currentMovementValue;

    /// <summary>
    /// Controllers must be resolved before Animators, because ResolveLookAnimators searches the
    /// resolved controllers. The trailing calls force the off state regardless of how the
    /// components were left in the scene.
    /// </summary>
    private void Awake()
    {
        ResolveLookControllers();
        ResolveLookAnimators();

        if (openButton != null)
        {
            openButton.onClick.AddListener(OpenLookMode);
        }

        if (closeButton != null)
        {
            closeButton.onClick.AddListener(CloseLookMode);
        }

        ApplyLookComponents(false);
        ApplyAnimatorLookMode(false);
        RefreshButtons();
    }

    /// <summary>
    /// Unity calls Update on every instance, and the static flag lets each one skip the pointer
    /// work while look mode is off.
    /// </summary>
    private void Update()
    {
        if (!IsLookModeActive)
        {
            return;
        }

        UpdateMouseMovementValue();
        SetAnimatorMousePressed(IsPrimaryPointerPressed());
    }

    /// <summary>
    /// If look mode is still on, dialogues are resumed and the static flag is cleared, so other
    /// scripts do not keep seeing look mode as active after this object is gone.
    /// </summary>
    private void OnDestroy()
    {
        if (openButton != null)
        {
            openButton.onClick.RemoveListener(OpenLookMode);
        }

        if (closeButton != null)
        {
            closeButton.onClick.RemoveListener(CloseLookMode);
        }

        if (IsLookModeActive)
        {
            ResumeDialogues();
            IsLookModeActive = false;
        }
    }

    public void ToggleLookMode()
    {
        if (IsLookModeActive)
        {
            CloseLookMode();
            return;
        }

        OpenLookMode();
    }

    public void AnimationEvent_ShowLookButtons()
    {
        SetLookButtonGroupVisible(true);
    }

    // Optional: call this from a hide animation event if the buttons disappear earlier.
    public void AnimationEvent_HideLookButtons()
    {
        // Closes look mode before hiding the buttons, so dialogues resume and the look components
        // switch off rather than keep running with no visible buttons.
        if (IsLookModeActive)
        {
            CloseLookMode();
        }

        SetLookButtonGroupVisible(false);
    }

    public void SetLookButtonGroupVisible(bool visible)
    {
        if (lookButtonGroup != null)
        {
            lookButtonGroup.SetActive(visible);
        }

        // Refreshes only when showing, so the open and close buttons match the current mode as
        // soon as the group reappears.
        if (visible)
        {
            RefreshButtons();
        }
    }

    public void OpenLookMode()
    {
        // The early return makes repeated calls harmless: dialogues are not paused a second time
        // and the saved list is not rebuilt.
        if (IsLookModeActive)
        {
            return;
        }

        IsLookModeActive = true;
        PauseAndHideDialogues();
        ApplyLookComponents(true);
        // Resetting the pointer history makes the first Update measure zero distance. The Animator
        // float and the pressed Bool also start from 0 and false.
        hasPreviousPointerPosition = false;
        currentMovementValue = 0f;
        ApplyAnimatorLookMode(true);
        SetAnimatorMovementValue(0f);
        SetAnimatorMousePressed(false);
        RefreshButtons();
    }

    /// <summary>
    /// Undoes OpenLookMode. The static flag is cleared only after dialogues resume, and
    /// RefreshButtons runs last because it reads that flag.
    /// </summary>
    public void CloseLookMode()
    {
        if (!IsLookModeActive)
        {
            return;
        }

        ApplyLookComponents(false);
        ApplyAnimatorLookMode(false);
        currentMovementValue = 0f;
        hasPreviousPointerPosition = false;
        SetAnimatorMovementValue(0f);
        SetAnimatorMousePressed(false);
        ResumeDialogues();
        IsLookModeActive = false;
        RefreshButtons();
    }

    /// <summary>
    /// Takes the inspector array first, then children including inactive ones (the true argument).
    /// Nulls and duplicates are skipped, so a controller listed both ways is toggled only once.
    /// With child search off and an empty array, the result is an empty array, not null.
    /// </summary>
    private void ResolveLookControllers()
    {
        List<CubismLookController> controllers = new List<CubismLookController>();

        if (lookControllers != null)
        {
            foreach (CubismLookController controller in lookControllers)
            {
                if (controller != null && !controllers.Contains(controller))
                {
                    controllers.Add(controller);
                }
            }
        }

        if (includeChildLookControllers)
        {
            CubismLookController[] childControllers = GetComponentsInChildren<CubismLookController>(true);
            foreach (CubismLookController controller in childControllers)
            {
                if (controller != null && !controllers.Contains(controller))
                {
                    controllers.Add(controller);
                }
            }
        }

        resolvedLookControllers = controllers.ToArray();
    }

    /// <summary>
    /// Collects the explicit Animators, then one per resolved controller: the Animator on the
    /// controller's own object, otherwise one found through GetComponentInParent. Duplicates are
    /// dropped, so two controllers under one Animator produce a single entry.
    /// </summary>
    private void ResolveLookAnimators()
    {
        List<Animator> animators = new List<Animator>();

        if (lookAnimators != null)
        {
            foreach (Animator animator in lookAnimators)
            {
                AddAnimatorIfUnique(animators, animator);
            }
        }

        if (resolvedLookControllers != null)
        {
            foreach (CubismLookController controller in resolvedLookControllers)
            {
                if (controller == null)
                {
                    continue;
                }

                Animator animator = controller.GetComponent<Animator>();
                if (animator == null)
                {
                    animator = controller.GetComponentInParent<Animator>();
                }

                AddAnimatorIfUnique(animators, animator);
            }
        }

        resolvedLookAnimators = animators.ToArray();
    }

    private static void AddAnimatorIfUnique(List<Animator> animators, Animator animator)
    {
        if (animator != null && !animators.Contains(animator))
        {
            animators.Add(animator);
        }
    }

    private void ApplyLookComponents(bool enabled)
    {
        // Resolves on demand if this runs before Awake has filled the array.
        if (resolvedLookControllers == null)
        {
            ResolveLookControllers();
        }

        foreach (CubismLookController controller in resolvedLookControllers)
        {
            if (controller != null)
            {
                controller.enabled = enabled;
            }
        }

        if (sharedLookTarget != null)
        {
            sharedLookTarget.enabled = enabled;
        }

        // When a shared target is set, every controller is pointed at it. Otherwise each
        // controller's own target, if it is a Behaviour, is enabled or disabled along with the
        // controller.
        foreach (CubismLookController controller in resolvedLookControllers)
        {
            if (controller == null)
            {
                continue;
            }

            if (sharedLookTarget != null)
            {
                controller.Target = sharedLookTarget;
            }
            else if (controller.Target is Behaviour targetBehaviour)
            {
                targetBehaviour.enabled = enabled;
            }
        }
    }

    private void PauseAndHideDialogues()
    {
        // Cleared first, so entries from an earlier session are not resumed twice. The search
        // includes inactive dialogues.
        pausedDialogues.Clear();

        DialogueBubbleSequence[] dialogues = FindObjectsByType<DialogueBubbleSequence>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);

        foreach (DialogueBubbleSequence dialogue in dialogues)
        {
            if (dialogue == null)
            {
                continue;
            }

            dialogue.PauseAndHide();
            pausedDialogues.Add(dialogue);
        }
    }

    private void ResumeDialogues()
    {
        foreach (DialogueBubbleSequence dialogue in pausedDialogues)
        {
            // Skips dialogues that were destroyed while look mode was on.
            if (dialogue != null)
            {
                dialogue.ResumeFromPause();
            }
        }

        pausedDialogues.Clear();
    }

    /// <summary>
    /// With no pointer, the value decays toward 0 and the last position is forgotten. Otherwise,
    /// movement since the last frame at or above the dead zone pushes the value toward the maximum
    /// at movementRiseSpeed per second, and smaller movement lets it fall at movementFallSpeed.
    /// With the defaults at 60 fps (delta about 0.0167 s), rising adds 1 per frame and reaches 100
    /// after about 100 moving frames. Falling subtracts about 0.42 per frame, so going from 100 to
    /// 0 takes about 4 s.
    /// </summary>
    private void UpdateMouseMovementValue()
    {
        if (!TryGetPointerPosition(out Vector2 currentPosition))
        {
            // Unscaled delta time keeps the value moving when Time.timeScale is 0, such as while
            // SettingsMenuController pauses the game.
            currentMovementValue = Mathf.MoveTowards(
                currentMovementValue,
                0f,
                movementFallSpeed * Time.unscaledDeltaTime);

            SetAnimatorMovementValue(currentMovementValue);

            hasPreviousPointerPosition = false;
            return;
        }

        float movementDistance = 0f;
        if (hasPreviousPointerPosition)
        {
            movementDistance = Vector2.Distance(currentPosition, previousPointerPosition);
        }

        previousPointerPosition = currentPosition;
        hasPreviousPointerPosition = true;

        // The comparison is inclusive, so with a dead zone of 0 even a motionless frame counts as
        // movement. With the default 0.5, a 0.3 px shift counts as still.
        if (movementDistance >= movementDeadZone)
        {
            currentMovementValue = Mathf.MoveTowards(
                currentMovementValue,
                movementValueMaximum,
                movementRiseSpeed * Time.unscaledDeltaTime);
        }
        else
        {
            currentMovementValue = Mathf.MoveTowards(
                currentMovementValue,
                0f,
                movementFallSpeed * Time.unscaledDeltaTime);
        }

        SetAnimatorMovementValue(currentMovementValue);
    }

    /// <summary>
    /// Uses the Input System's current pointer, which may be a mouse, pen or touch. Returns false
    /// when none exists.
    /// </summary>
    private static bool TryGetPointerPosition(out Vector2 position)
    {
        Pointer currentPointer = Pointer.current;
        if (currentPointer != null)
        {
            position = currentPointer.position.ReadValue();
            return true;
        }

        position = default;
        return false;
    }

    private static bool IsPrimaryPointerPressed()
    {
        Pointer currentPointer = Pointer.current;
        return currentPointer != null && currentPointer.press.isPressed;
    }

    private void ApplyAnimatorLookMode(bool active)
    {
        if (resolvedLookAnimators == null)
        {
            ResolveLookAnimators();
        }

        // A blank parameter name turns this Animator output off entirely.
        if (string.IsNullOrWhiteSpace(lookModeBoolParameter))
        {
            return;
        }

        // HasAnimatorParameter filters out Animators that have no controller or no Bool of this
        // name, so the setter is never called with a name they lack.
        foreach (Animator animator in resolvedLookAnimators)
        {
            if (HasAnimatorParameter(animator, lookModeBoolParameter, AnimatorControllerParameterType.Bool))
            {
                animator.SetBool(lookModeBoolParameter, active);
            }
        }
    }

    private void SetAnimatorMovementValue(float value)
    {
        if (resolvedLookAnimators == null)
        {
            ResolveLookAnimators();
        }

        if (string.IsNullOrWhiteSpace(mouseMovementFloatParameter))
        {
            return;
        }

        foreach (Animator animator in resolvedLookAnimators)
        {
            if (HasAnimatorParameter(animator, mouseMovementFloatParameter, AnimatorControllerParameterType.Float))
            {
                animator.SetFloat(mouseMovementFloatParameter, value);
            }
        }
    }

    private void SetAnimatorMousePressed(bool pressed)
    {
        if (resolvedLookAnimators == null)
        {
            ResolveLookAnimators();
        }

        if (string.IsNullOrWhiteSpace(mousePressedBoolParameter))
        {
            return;
        }

        foreach (Animator animator in resolvedLookAnimators)
        {
            if (HasAnimatorParameter(animator, mousePressedBoolParameter, AnimatorControllerParameterType.Bool))
            {
                animator.SetBool(mousePressedBoolParameter, pressed);
            }
        }
    }

    /// <summary>
    /// Scans animator.parameters linearly and requires both the name and the type to match, so a
    /// Float sharing a Bool's name is not a match. It returns false for a null Animator or one with
    /// no runtime controller. It runs for each Animator on every call, which is every frame while
    /// look mode is on.
    /// </summary>
    private static bool HasAnimatorParameter(
        Animator animator,
        string parameterName,
        AnimatorControllerParameterType parameterType)
    {
        if (animator == null || animator.runtimeAnimatorController == null)
        {
            return false;
        }

        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.type == parameterType && parameter.name == parameterName)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The open button is shown while the mode is inactive and the close button while it is active,
    /// each only if its hide flag is on.
    /// </summary>
    private void RefreshButtons()
    {
        if (openButton != null && hideOpenButtonWhileActive)
        {
            openButton.gameObject.SetActive(!IsLookModeActive);
        }

        if (closeButton != null && hideCloseButtonWhileInactive)
        {
            closeButton.gameObject.SetActive(IsLookModeActive);
        }
    }
}
