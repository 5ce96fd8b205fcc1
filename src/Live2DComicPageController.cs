/*
 * Shows a Live2D comic one page at a time. Each page is a GameObject with an optional Animator and
 * page-turn button, and the controller decides when the reader may move forward. Forward movement
 * has two modes. It can be a direct click or a call, gated by the page animation finishing. Or it
 * can be a two-step handshake: an animation event marks a turn as pending and reveals a button,
 * and a click on that button confirms the turn. Demo mode caps the reachable pages through
 * AccessiblePageCount, which the start page, the directory dropdowns, selection and button state
 * all respect. Update plays click feedback, refreshes the buttons every frame and handles screen
 * clicks unless look mode or the ending is active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

[DefaultExecutionOrder(0)]
public class Live2DComicPageController : MonoBehaviour
{
    /// <summary>
    /// Configuration for one page. The root is the only page object left active while the page is
    /// shown. The trigger is fired on every show. The finished state name is only checked when it
    /// is not blank.
    /// </summary>
    [System.Serializable]
    public class ComicPage
    {
        public GameObject pageRoot;
        public Animator animator;
        public string playTriggerName;
        public string finishedStateName;
        [Tooltip("Button shown when this page receives GoToNextPageFromAnimationEvent.")]
        public Button pageTurnButton;
    }

    [Header("Pages")]
    [SerializeField] private ComicPage[] pages;
    /// <summary>
    /// Clamped into the accessible range in Start, so an out-of-range value opens the nearest
    /// allowed page instead of logging a warning.
    /// </summary>
    [SerializeField] private int startPageIndex;

    [Header("Edition Access")]
    [Tooltip("When enabled, only the first Demo Page Limit pages can be opened.")]
    [SerializeField] private bool demoMode;
    /// <summary>
    /// AccessiblePageCount also applies Max(1, ...), so a limit below 1 set from code still leaves
    /// one page open.
    /// </summary>
    [Min(1)]
    [SerializeField] private int demoPageLimit = 3;

    [Header("Page Directory")]
    [Tooltip("Optional dropdown used to jump to and replay a selected page.")]
    [SerializeField] private Dropdown pageDirectoryDropdown;
    [Tooltip("TMP version of the optional page directory dropdown.")]
    [SerializeField] private TMP_Dropdown pageDirectoryTMPDropdown;
    [Tooltip("Automatically creates one dropdown option for each configured page.")]
    [SerializeField] private bool populateDirectoryDropdown = true;

    [Header("Controls")]
    [Tooltip("Require GoToNextPageFromAnimationEvent, then a button click, before changing pages.")]
    [SerializeField] private bool requirePageTurnButton = true;
    [SerializeField] private Button nextButton;
    [SerializeField] private Button previousButton;
    [SerializeField] private bool allowScreenClickNext = true;
    [SerializeField] private bool ignoreClicksOverUI = true;

    [Header("Click Audio Feedback")]
    [Tooltip("Played for every left mouse click or touch, including UI clicks.")]
    [SerializeField] private AudioClip clickFeedbackClip;
    [SerializeField] private AudioSource clickFeedbackSource;
    [Range(0f, 1f)]
    [SerializeField] private float clickFeedbackVolume = 0.6f;

    [Header("Animation Gate")]
    [SerializeField] private bool waitForAnimationBeforeNext = true;

    [Header("Ending")]
    [Tooltip("UI object containing the transparent The End image.")]
    [SerializeField] private GameObject theEndImage;

    /// <summary>
    /// Layer queried for transitions and the current state when deciding whether a page animation
    /// has finished.
    /// </summary>
    [SerializeField] private int animatorLayerIndex;

    /// <summary>
    /// ShowPage keeps this clamped to 0..AccessiblePageCount-1.
    /// </summary>
    private int currentPageIndex;
    /// <summary>
    /// Set only by GoToNextPageFromAnimationEvent. ShowPage, replay resets, demo changes and
    /// ShowTheEnd clear it.
    /// </summary>
    private bool pageTurnPending;
    private bool endingActive;
    /// <summary>
    /// Frame of the last confirmed turn, so a second confirmation arriving in the same frame is
    /// ignored. -1 means none yet.
    /// </summary>
    private int lastPageChangeFrame = -1;

    public bool IsDemoMode => demoMode;
    /// <summary>
    /// Examples: 10 pages with demo off gives 10; demo on with limit 3 gives 3; 2 pages with limit
    /// 3 gives 2; a limit of 0 gives 1; null pages gives 0.
    /// </summary>
    private int AccessiblePageCount => pages == null ? 0 : demoMode ? Mathf.Min(pages.Length, Mathf.Max(1, demoPageLimit)) : pages.Length;

    private void Awake()
    {
        // Click feedback needs a source, so one is added when none is assigned. It is then set not
        // to auto-play or loop.
        if (clickFeedbackSource == null) clickFeedbackSource = gameObject.AddComponent<AudioSource>();
        clickFeedbackSource.playOnAwake = false;
        clickFeedbackSource.loop = false;
        if (nextButton != null) nextButton.onClick.AddListener(OnGlobalNextButtonClicked);
        if (previousButton != null) previousButton.onClick.AddListener(GoToPreviousPage);

        if (pages != null)
        {
            for (int i = 0; i < pages.Length; i++)
            {
                if (pages[i] == null || pages[i].pageTurnButton == null) continue;
                // A per-iteration copy, so each lambda keeps its own page index rather than
                // sharing the loop variable.
                int pageIndex = i;
                pages[i].pageTurnButton.onClick.AddListener(() => OnPageTurnButtonClicked(pageIndex));
            }
        }

        // Buttons and the ending image start hidden, and the directory is wired before Start
        // selects the first page.
        HideAllPageTurnButtons();
        SetTheEndVisible(false);
        SetupPageDirectory();
    }

    private void Start()
    {
        if (pages == null || pages.Length == 0) return;
        // Goes through SelectPageByIndex, so the first page gets the same full reset as a
        // directory jump.
        SelectPageByIndex(Mathf.Clamp(startPageIndex, 0, Mathf.Max(0, AccessiblePageCount - 1)));
    }

    private void Update()
    {
        // Runs before the look-mode and ending checks, so every press, including presses over UI,
        // still gets audio feedback.
        if (WasPointerPressedThisFrame() && clickFeedbackClip != null && clickFeedbackSource != null)
        {
            clickFeedbackSource.PlayOneShot(clickFeedbackClip, clickFeedbackVolume);
        }

        // Refreshed every frame so that look-mode changes made elsewhere are reflected without a
        // callback.
        RefreshButtonState();
        if (Live2DLookModeController.IsLookModeActive || endingActive) return;

        // TryGetScreenClick runs before the consumed check. A click already taken by a
        // click-animation trigger on the current page does not also turn it.
        if (!requirePageTurnButton && !pageTurnPending
            && allowScreenClickNext && TryGetScreenClick() && !WasCurrentPageClickConsumed())
        {
            GoToNextPage();
        }
    }

    private bool WasCurrentPageClickConsumed()
    {
        // An invalid current page counts as not consumed.
        if (pages == null || currentPageIndex < 0 || currentPageIndex >= pages.Length || pages[currentPageIndex] == null)
        {
            return false;
        }

        return Live2DClickAnimationTrigger.WasPointerDownConsumedBy(pages[currentPageIndex].pageRoot);
    }

    public void GoToNextPage()
    {
        if (Live2DLookModeController.IsLookModeActive || endingActive) return;

        // Delegates to the confirmation step, so outside callers cannot skip the animation-event
        // requirement.
        if (requirePageTurnButton)
        {
            ConfirmPendingPageTurn();
            return;
        }

        if (!CanGoNext()) return;
        ShowPage(currentPageIndex + 1);
    }

    public void GoToNextPageFromAnimationEvent()
    {
        if (Live2DLookModeController.IsLookModeActive || endingActive) return;
        // No turn can become pending on the last accessible page. For example, with 3 accessible
        // pages, index 2 ignores the event.
        if (pages == null || AccessiblePageCount == 0 || currentPageIndex >= AccessiblePageCount - 1) return;

        pageTurnPending = true;
        // Reveals either the page's own turn button or, if the page has none, the global next
        // button.
        RefreshButtonState();

        if (GetCurrentPageTurnButton() == null && nextButton == null)
        {
            Debug.LogWarning("Page " + currentPageIndex + " is ready to turn, but no page-turn " +
                             "button is assigned.", this);
        }
    }

    /// <summary>
    /// A pending turn is confirmed even when requirePageTurnButton is off. Otherwise the click
    /// falls through to GoToNextPage and its gates.
    /// </summary>
    private void OnGlobalNextButtonClicked()
    {
        if (Live2DLookModeController.IsLookModeActive) return;
        if (pageTurnPending)
        {
            ConfirmPendingPageTurn();
            return;
        }

        GoToNextPage();
    }

    private void OnPageTurnButtonClicked(int pageIndex)
    {
        if (Live2DLookModeController.IsLookModeActive) return;
        // Ignores clicks from a button belonging to a page other than the current one.
        if (!pageTurnPending || pageIndex != currentPageIndex) return;
        ConfirmPendingPageTurn();
    }

    private void ConfirmPendingPageTurn()
    {
        // Requires a pending turn, no turn already made this frame, and a further accessible page.
        if (!pageTurnPending || lastPageChangeFrame == Time.frameCount ||
            pages == null || currentPageIndex >= AccessiblePageCount - 1) return;

        lastPageChangeFrame = Time.frameCount;
        ShowPage(currentPageIndex + 1);
    }

    /// <summary>
    /// Only swaps visibility and refires the play trigger. Unlike a directory jump, it does not
    /// rebind animators.
    /// </summary>
    public void GoToPreviousPage()
    {
        if (currentPageIndex <= 0) return;
        ShowPage(currentPageIndex - 1);
    }

    public void SelectPageFromDirectory(int dropdownIndex)
    {
        // Directory options are built in page order from index 0, so the dropdown index is the
        // page index.
        SelectPageByIndex(dropdownIndex);
    }

    public void SelectPageByNumber(int pageNumber)
    {
        // Page numbers are 1-based, so number 1 selects index 0.
        SelectPageByIndex(pageNumber - 1);
    }

    public void SelectPageByIndex(int pageIndex)
    {
        if (pages == null || pageIndex < 0 || pageIndex >= AccessiblePageCount)
        {
            Debug.LogWarning("Cannot select comic page index " + pageIndex + ". " +
                             "This edition allows " + AccessiblePageCount + " page(s).",
                             this);
            return;
        }

        // The ending and every page are reset before showing, so a jump always replays the chosen
        // page from its start.
        ResetEndingState();
        ResetAllPagesForReplay();
        ShowPage(pageIndex);
    }

    public void SetDemoMode(bool enabled)
    {
        demoMode = enabled;
        pageTurnPending = false;
        HideAllPageTurnButtons();
        // Rebuilds the directory so its options match the new page limit.
        PopulatePageDirectory();

        // Example: with 10 pages on index 7, enabling demo with limit 3 resets and shows index 2.
        if (AccessiblePageCount > 0 && currentPageIndex >= AccessiblePageCount)
        {
            ResetEndingState();
            ResetAllPagesForReplay();
            ShowPage(AccessiblePageCount - 1);
        }

        RefreshButtonState();
    }

    public void EnableDemoMode()
    {
        SetDemoMode(true);
    }

    public void DisableDemoMode()
    {
        SetDemoMode(false);
    }

    private void SetupPageDirectory()
    {
        if (pageDirectoryDropdown == null && pageDirectoryTMPDropdown == null)
        {
            return;
        }

        if (pageDirectoryDropdown != null)
        {
            // Listeners are attached even when automatic population is off, so a hand-filled
            // dropdown still selects pages.
            pageDirectoryDropdown.onValueChanged.AddListener(SelectPageFromDirectory);
        }

        if (pageDirectoryTMPDropdown != null)
        {
            pageDirectoryTMPDropdown.onValueChanged.AddListener(SelectPageFromDirectory);
        }

        if (!populateDirectoryDropdown || pages == null)
        {
            return;
        }

        PopulatePageDirectory();
    }

    private void PopulatePageDirectory()
    {
        if (!populateDirectoryDropdown || pages == null)
        {
            return;
        }

        List<string> options = new List<string>();
        for (int i = 0; i < AccessiblePageCount; i++)
        {
            // Option labels are 1-based page numbers, one for each accessible page.
            options.Add((i + 1).ToString());
        }

        int currentIndex = Mathf.Clamp(currentPageIndex, 0, Mathf.Max(0, AccessiblePageCount - 1));

        if (pageDirectoryDropdown != null)
        {
            pageDirectoryDropdown.ClearOptions();
            pageDirectoryDropdown.AddOptions(options);
            // Set without notifying, since a notification would call SelectPageFromDirectory and
            // reset and replay the page.
            pageDirectoryDropdown.SetValueWithoutNotify(currentIndex);
            pageDirectoryDropdown.RefreshShownValue();
        }

        if (pageDirectoryTMPDropdown != null)
        {
            pageDirectoryTMPDropdown.ClearOptions();
            pageDirectoryTMPDropdown.AddOptions(options);
            pageDirectoryTMPDropdown.SetValueWithoutNotify(currentIndex);
            pageDirectoryTMPDropdown.RefreshShownValue();
        }
    }

    private void ResetAllPagesForReplay()
    {
        pageTurnPending = false;
        lastPageChangeFrame = -1;
        HideAllPageTurnButtons();

        // Only called after SelectPageByIndex's null check or after AccessiblePageCount > 0, so
        // pages is not null here.
        foreach (ComicPage page in pages)
        {
            if (page == null) continue;

            if (page.pageRoot != null)
            {
                page.pageRoot.SetActive(false);
                DialogueBubbleSequence[] bubbleSequences =
                    page.pageRoot.GetComponentsInChildren<DialogueBubbleSequence>(true);
                foreach (DialogueBubbleSequence bubbleSequence in bubbleSequences)
                {
                    bubbleSequence.Cancel();
                }

                Live2DClickAnimationTrigger[] clickTriggers =
                    page.pageRoot.GetComponentsInChildren<Live2DClickAnimationTrigger>(true);
                foreach (Live2DClickAnimationTrigger clickTrigger in clickTriggers)
                {
                    clickTrigger.ResetForReplay();
                }
            }

            if (page.animator != null)
            {
                page.animator.Rebind();
                if (page.animator.gameObject.activeInHierarchy)
                {
                    // Applies the rebound default pose at once. It is skipped for inactive
                    // animators, which cannot be evaluated.
                    page.animator.Update(0.0f);
                }
            }
        }
    }

    private void ShowPage(int pageIndex)
    {
        if (pages == null || pages.Length == 0) return;

        pageTurnPending = false;
        HideAllPageTurnButtons();
        // A clamp example: with 3 accessible pages, index 5 becomes 2.
        currentPageIndex = Mathf.Clamp(pageIndex, 0, Mathf.Max(0, AccessiblePageCount - 1));

        for (int i = 0; i < pages.Length; i++)
        {
            if (pages[i] == null || pages[i].pageRoot == null) continue;
            pages[i].pageRoot.SetActive(i == currentPageIndex);
        }

        if (pageDirectoryDropdown != null)
        {
            // Keeps the directory in step with navigation without firing its selection handler.
            pageDirectoryDropdown.SetValueWithoutNotify(currentPageIndex);
        }
        if (pageDirectoryTMPDropdown != null)
        {
            pageDirectoryTMPDropdown.SetValueWithoutNotify(currentPageIndex);
        }

        PlayCurrentPageAnimation();
        RefreshButtonState();
    }

    private void PlayCurrentPageAnimation()
    {
        // Indexing is in range because currentPageIndex is clamped below AccessiblePageCount,
        // which never exceeds pages.Length.
        ComicPage page = pages[currentPageIndex];
        if (page == null || page.animator == null || string.IsNullOrWhiteSpace(page.playTriggerName)) return;

        // Reset before firing so the same Trigger can reliably restart every time.
        page.animator.ResetTrigger(page.playTriggerName);
        page.animator.SetTrigger(page.playTriggerName);
    }

    private bool CanGoNext()
    {
        if (pages == null || AccessiblePageCount == 0 || currentPageIndex >= AccessiblePageCount - 1) return false;
        // With the gate off, any further accessible page can be opened straight away.
        return !waitForAnimationBeforeNext || IsCurrentPageAnimationFinished();
    }

    private bool IsCurrentPageAnimationFinished()
    {
        ComicPage page = pages[currentPageIndex];
        // Pages without an animator never block forward movement.
        if (page == null || page.animator == null) return true;
        if (page.animator.IsInTransition(animatorLayerIndex)) return false;

        AnimatorStateInfo stateInfo = page.animator.GetCurrentAnimatorStateInfo(animatorLayerIndex);
        if (!string.IsNullOrWhiteSpace(page.finishedStateName) && !stateInfo.IsName(page.finishedStateName))
        {
            return false;
        }

        // Example: 0.98 means the state is still playing. A looping state passes once its first
        // cycle ends.
        return stateInfo.normalizedTime >= 1.0f;
    }

    private void RefreshButtonState()
    {
        Button currentPageTurnButton = GetCurrentPageTurnButton();
        bool canChangeButtons = !Live2DLookModeController.IsLookModeActive && !endingActive;
        // Example: with 3 accessible pages, index 2 has no next page, so forward buttons stay
        // hidden.
        bool hasNextPage = currentPageIndex >= 0 && currentPageIndex < AccessiblePageCount - 1;

        if (nextButton != null)
        {
            // The global next button appears only for pages that have no button of their own.
            bool usesGlobalNextButton = currentPageTurnButton == null;
            nextButton.gameObject.SetActive(canChangeButtons && hasNextPage && pageTurnPending && usesGlobalNextButton);
            nextButton.interactable = canChangeButtons && hasNextPage && pageTurnPending && usesGlobalNextButton;
        }

        if (currentPageTurnButton != null)
        {
            currentPageTurnButton.gameObject.SetActive(canChangeButtons && hasNextPage && pageTurnPending);
            currentPageTurnButton.interactable = canChangeButtons && hasNextPage && pageTurnPending;
        }

        if (previousButton != null)
        {
            // The previous button stays visible and is only made non-interactable.
            previousButton.interactable = canChangeButtons && currentPageIndex > 0;
        }
    }

    private Button GetCurrentPageTurnButton()
    {
        // Checks against pages.Length rather than the demo limit, because it only looks up a
        // button.
        if (pages == null || currentPageIndex < 0 || currentPageIndex >= pages.Length || pages[currentPageIndex] == null)
        {
            return null;
        }

        return pages[currentPageIndex].pageTurnButton;
    }

    private void HideAllPageTurnButtons()
    {
        // Hides the global next button and every page's button. RefreshButtonState decides which
        // ones to show again.
        if (nextButton != null) nextButton.gameObject.SetActive(false);
        if (pages == null) return;

        foreach (ComicPage page in pages)
        {
            if (page != null && page.pageTurnButton != null)
            {
                page.pageTurnButton.gameObject.SetActive(false);
            }
        }
    }

    public void ShowTheEnd()
    {
        // Blocks screen clicks, GoToNextPage, animation events and forward buttons until
        // ResetEndingState runs, which SelectPageByIndex and SetDemoMode both call.
        endingActive = true;
        pageTurnPending = false;
        HideAllPageTurnButtons();
        SetTheEndVisible(true);
        RefreshButtonState();
    }

    public void ResetEndingState()
    {
        endingActive = false;
        SetTheEndVisible(false);
    }

    private void SetTheEndVisible(bool visible)
    {
        if (theEndImage != null) theEndImage.SetActive(visible);
    }

    private bool TryGetScreenClick()
    {
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
        {
            // A mouse press decides the result on its own, and touches are not examined in that
            // frame.
            return !IsPointerOverUI();
        }

        if (Touchscreen.current != null)
        {
            foreach (var touch in Touchscreen.current.touches)
            {
                if (!touch.press.wasPressedThisFrame) continue;
                // Only the first touch pressed this frame is checked, using its touch id as the UI
                // pointer id.
                return !IsPointerOverUI(touch.touchId.ReadValue());
            }
        }

        return false;
    }

    private static bool WasPointerPressedThisFrame()
    {
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
        {
            return true;
        }

        if (Touchscreen.current != null)
        {
            foreach (var touch in Touchscreen.current.touches)
            {
                if (touch.press.wasPressedThisFrame) return true;
            }
        }

        return false;
    }

    private bool IsPointerOverUI(int pointerId = -1)
    {
        if (!ignoreClicksOverUI || EventSystem.current == null) return false;
        // A negative id uses the default pointer overload for the mouse. With the UI check
        // disabled or no EventSystem, every click counts as a screen click.
        return pointerId < 0 ?
                EventSystem.current.IsPointerOverGameObject() :
                EventSystem.current.IsPointerOverGameObject(pointerId);
    }
}
