/*
 * Checks the comic scene's gameplay rules with NUnit tests grouped by subject: click triggering,
 * dialogue bubbles, page turning, sound, settings and look mode. Each test gets a freshly loaded
 * scene from SceneTest and drives it with stepped frames, mouse presses and animation events sent
 * through SendMessage. It then asserts on animator parameters, active objects, audio sources and
 * the captured console log. Many tests first overwrite serialized fields by name through Set, so
 * the scene runs with the changed setup. Timing expectations treat each frame as 1/60 s, as the
 * look-movement arithmetic below confirms.
 */
using System.Collections.Generic;
using Lean.Localization;
using Live2D.Cubism.Samples.OriginalWorkflow.Demo;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The rules the click trigger's jobs rest on.</summary>
public class ClickTriggerRules : SceneTest
{
    [Test]
    public void PressesOverUiOrOnAnotherObjectDoNotAnimate()
    {
        // A 50 by 50 collider at the model point, at z -1, is expected to take the ray from the
        // first click so the model never sees it.
        GameObject other = new GameObject("In front");
        other.transform.position = new Vector3(ComicScene.ModelPoint.x, ComicScene.ModelPoint.y, -1f);
        other.AddComponent<BoxCollider2D>().size = new Vector2(50f, 50f);
        Frames();
        Click(ComicScene.ModelPoint);
        Assert.That(Page(1).animator.GetBool("Click"), Is.False, "the object in front took the ray");
        // ~(1 << 3) sets every bit except bit 3. Moving the blocker to layer 3 and masking that
        // layer out lets the same click reach the model.
        other.layer = 3;
        Set(Page(1).clickTrigger, "clickableLayers", (LayerMask)~(1 << 3));
        Click(ComicScene.ModelPoint);
        Assert.That(Page(1).animator.GetBool("Click"), "the other layer is not clickable");
        // Clearing the trigger and sending the unlock event undo the successful click, so the next
        // press is judged afresh.
        Page(1).animator.ResetTrigger("Click");
        Send(1, "AnimationEvent_UnlockClick");
        // With this flag off a press need not land on the model, so the miss at 30,30 cannot come
        // from missing the model.
        Set(Page(1).clickTrigger, "triggerOnlyWhenClickThisObject", false);
        // Ten frames let the cooldown run out; the next test shows an immediate press is refused.
        Frames(10);
        Click(new Vector2(30f, 30f));
        Assert.That(Page(1).animator.GetBool("Click"), Is.False, "over UI");
    }

    [Test]
    public void TheCooldownTheStateAndTransitionsGateTheTrigger()
    {
        Frames();
        Click(ComicScene.ModelPoint);
        Page(1).animator.ResetTrigger("Click");
        Send(1, "AnimationEvent_UnlockClick");
        // Pressed straight after the unlock, this click falls inside the cooldown.
        Click(ComicScene.ModelPoint);
        Assert.That(Page(1).animator.GetBool("Click"), Is.False, "cooldown");
        Frames(10);
        // After ten frames the cooldown no longer blocks, so the state-name check is what refuses
        // this press.
        Set(Page(1).clickTrigger, "onlyAllowFromStateName", "Idle");
        Click(ComicScene.ModelPoint);
        Assert.That(Page(1).animator.GetBool("Click"), Is.False, "not in the Idle state");
        // A one-second crossfade to Idle puts the animator in a transition, and the next click
        // lands while it is still running.
        Page(1).animator.CrossFadeInFixedTime("Idle", 1f);
        Click(ComicScene.ModelPoint);
        Assert.That(Page(1).animator.GetBool("Click"), Is.False, "in a transition");
        // At 1/60 s a frame, the previous click's two frames plus these 60 come to 62 frames, past
        // the 1 s crossfade. The animator is therefore settled in Idle and the press sets Click.
        Frames(60);
        Click(ComicScene.ModelPoint);
        Assert.That(Page(1).animator.GetBool("Click"));
    }

    [Test]
    public void ALockedPageTakesThePressAndAnUnarmedUnlockIsIgnored()
    {
        // With the page turn button requirement off, the expectation that a background press
        // leaves page 1 shown rests on the click lock.
        Set(scene.comic, "requirePageTurnButton", false);
        Frames();
        Page(1).animator.Play("End");
        Frames(61);
        // Starting a dialogue locks the page, and the unlock sent straight after is expected to be
        // ignored, as the lock check shows.
        Send(1, "AnimationEvent_StartDialogue", 0);
        Send(1, "AnimationEvent_UnlockClick");
        Assert.That(Page(1).clickTrigger.IsClickLocked);
        // Cancelling the dialogue does not by itself let the background press turn the page.
        Page(1).dialogue.Cancel();
        Click(ComicScene.BackgroundPoint);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 1 }));
    }

    [Test]
    public void TheHintFollowsTheLockOnceTheMenuOrLookModeCloses()
    {
        // A bare object serves as the hint icon so its active state can be read directly.
        GameObject hint = new GameObject("Hint");
        Set(Page(1).clickTrigger, "clickHintIcon", hint);
        Frames();
        // This click locks the page, so the hint must stay hidden after the menu closes.
        Click(ComicScene.ModelPoint);
        scene.settings.OpenSettings();
        Frames();
        scene.settings.CloseSettings();
        // Five frames pass after closing so the hint's state is read only after the close has been
        // handled.
        Frames(5);
        Assert.That(hint.activeSelf, Is.False, "the page is locked");
        // Once unlocked, each return from the menu or from look mode should show the hint again.
        Send(1, "AnimationEvent_UnlockClick");
        scene.settings.OpenSettings();
        Frames();
        scene.settings.CloseSettings();
        Frames(5);
        Assert.That(hint.activeSelf, "after the menu");
        scene.lookMode.OpenLookMode();
        Frames();
        scene.lookMode.CloseLookMode();
        Frames(5);
        Assert.That(hint.activeSelf, "after look mode");
    }
}

public class DialogueRules : SceneTest
{
    [Test]
    public void TheSameStateDoesNotRestartADialogueButANewStateDoes()
    {
        Frames();
        Send(1, "AnimationEvent_StartDialogue", 0);
        // Clicking the bubble advances the sequence from Bubble 1 to Bubble 2.
        Click(ComicScene.BubblePoint);
        // A second start event in the same animator state must leave the dialogue on Bubble 2.
        Send(1, "AnimationEvent_StartDialogue", 0);
        Frames();
        Assert.That(ShownBubble(1), Is.EqualTo("Bubble 2"));
        // Entering another state lets the same event restart the sequence at Bubble 1.
        Page(1).animator.Play("Panel 2");
        Frames();
        Send(1, "AnimationEvent_StartDialogue", 0);
        Assert.That(ShownBubble(1), Is.EqualTo("Bubble 1"));
    }

    [Test]
    public void RequestsMadeDuringLookModeRunAfterIt()
    {
        Frames();
        // While look mode is open, the dialogue start and the page turn request are both held
        // back: no bubble shows and the turn button stays hidden.
        scene.lookMode.OpenLookMode();
        Send(1, "AnimationEvent_StartDialogue", 0);
        Send(1, "AnimationEvent_GoToNextPage");
        Frames();
        Assert.That(ShownBubble(1) == null && !Page(1).pageTurnButton.gameObject.activeSelf);
        // Closing look mode is expected to run both held requests within one frame.
        scene.lookMode.CloseLookMode();
        Frames();
        Assert.That(ShownBubble(1) == "Bubble 1" && Page(1).pageTurnButton.gameObject.activeSelf);
    }

    [TestCase(Live2DClickAnimationTrigger.DialogueCompletionAction.UnlockForNextClick)]
    [TestCase(Live2DClickAnimationTrigger.DialogueCompletionAction.GoToNextComicPage)]
    public void TheCompletionActionRunsAfterTheLastBubble(Live2DClickAnimationTrigger.DialogueCompletionAction action)
    {
        // The two cases differ only in what follows the last bubble; the two BubblePoint clicks
        // step past Bubble 1 and Bubble 2.
        Set(Page(1).clickTrigger, "dialogueCompletionAction", action);
        Frames();
        Send(1, "AnimationEvent_StartDialogue", 0);
        Click(ComicScene.BubblePoint);
        Click(ComicScene.BubblePoint);
        // Either way the page ends unlocked with no pending Click trigger. Only GoToNextComicPage
        // brings up the page turn button.
        Assert.That(Page(1).clickTrigger.IsClickLocked || Page(1).animator.GetBool("Click"), Is.False);
        Assert.That(Page(1).pageTurnButton.gameObject.activeSelf,
            Is.EqualTo(action == Live2DClickAnimationTrigger.DialogueCompletionAction.GoToNextComicPage));
    }

    [Test]
    public void ATimedBubbleMovesOnByItselfButNotWhileTheGameIsPaused()
    {
        // Bubble 1 advances by itself after 0.5 s, and Bubble 2 gets no delay.
        Set(Page(1).dialogue, "bubbles", new[]
        {
            new DialogueBubbleSequence.DialogueBubble { bubbleObject = Page(1).bubbles[0], autoAdvanceDelay = 0.5f },
            new DialogueBubbleSequence.DialogueBubble { bubbleObject = Page(1).bubbles[1] }
        });
        Frames();
        Send(1, "AnimationEvent_StartDialogue", 0);
        // At 1/60 s a frame, these 20 frames plus the click's two make about 0.37 s, short of 0.5
        // s. The click itself must not advance a timed bubble.
        Frames(20);
        Click(ComicScene.BubblePoint);
        Assert.That(ShownBubble(1), Is.EqualTo("Bubble 1"), "a timed bubble takes no click");
        // The 30 frames with the menu open must not count. Counting them would reach 52 frames,
        // about 0.87 s, and the bubble would advance before the menu closed.
        scene.settings.OpenSettings();
        Frames(30);
        scene.settings.CloseSettings();
        Assert.That(ShownBubble(1), Is.EqualTo("Bubble 1"));
        // Ten more frames bring the unpaused time to 32 frames, about 0.53 s, which is past the
        // 0.5 s delay.
        Frames(10);
        Assert.That(ShownBubble(1), Is.EqualTo("Bubble 2"));
    }

    [Test]
    public void AnEmptySequenceWarnsAndLeavesThePageUnlocked()
    {
        // An empty bubble array must make the start event log the warning and leave the page
        // unlocked.
        Set(Page(1).dialogue, "bubbles", new DialogueBubbleSequence.DialogueBubble[0]);
        Frames();
        Send(1, "AnimationEvent_StartDialogue", 0);
        Assert.That(log.ToString(), Does.Contain("The dialogue bubble sequence has no bubbles."));
        Assert.That(Page(1).clickTrigger.IsClickLocked, Is.False);
    }
}

public class PageRules : SceneTest
{
    [Test]
    public void OnlyTheShownPagesTurnButtonCountsAndOnePressTurnsOnePage()
    {
        Frames();
        // The page-end event shows page 1's turn button. Invoking page 2's button while its page
        // is hidden must change nothing.
        Send(1, "AnimationEvent_GoToNextPage");
        Page(2).pageTurnButton.onClick.Invoke();
        Assert.That(ShownPages(), Is.EqualTo(new[] { 1 }));
        // A press on page 1's button and a second through the shared next button together advance
        // only one page, from 1 to 2.
        EngineStandIn.ClickButton(Page(1).pageTurnButton);
        scene.nextButton.onClick.Invoke();
        Assert.That(ShownPages(), Is.EqualTo(new[] { 2 }));
    }

    [Test]
    public void APageWithoutItsOwnButtonShowsTheNextButton()
    {
        // With page 1's own button removed, the shared next button takes the page turn.
        scene.comicPages[0].pageTurnButton = null;
        Frames();
        Send(1, "AnimationEvent_GoToNextPage");
        EngineStandIn.ClickButton(scene.nextButton);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 2 }));
    }

    [Test]
    public void DemoModeClampsTheStartPageAndTheDirectory()
    {
        // With demo mode limited to two pages, both start index 2 and directory entry 2 are
        // expected to land on page 2. The directory request logs the limit.
        Set(scene.comic, "demoMode", true);
        Set(scene.comic, "demoPageLimit", 2);
        Set(scene.comic, "startPageIndex", 2);
        Frames();
        Assert.That(ShownPages(), Is.EqualTo(new[] { 2 }));
        scene.comic.SelectPageFromDirectory(2);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 2 }));
        Assert.That(log.ToString(), Does.Contain("This edition allows 2 page(s)."));
    }

    [Test]
    public void GoingBackIsNotGatedByTheEndOrLookMode()
    {
        Frames();
        // From page 3 with the end image shown, two back steps, the second taken with look mode
        // open, still reach page 1. The end image stays up throughout.
        scene.comic.SelectPageByNumber(3);
        Send(3, "AnimationEvent_ShowTheEnd");
        scene.comic.GoToPreviousPage();
        scene.lookMode.OpenLookMode();
        scene.comic.GoToPreviousPage();
        Assert.That(ShownPages(), Is.EqualTo(new[] { 1 }));
        Assert.That(scene.theEndImage.activeSelf);
    }
}

public class SoundRules : SceneTest
{
    [Test]
    public void LoopsCrossfadeOncePerStateAndARepeatKeepsPlaying()
    {
        GiveTwoLoopSounds();
        Frames();
        Send(1, "AnimationEvent_StartLoop", 0);
        Frames(20);
        // Twenty frames after loop 0 starts, the transition brings in loop 1 on source B. Six
        // frames in, B reads 0.48 against loop 1's 0.5, and A, carrying loop 0 at 0.8, reads 0.2.
        Send(1, "AnimationEvent_TransitionLoop", 1);
        Frames(6);
        Assert.That(Page(1).loopSourceB.volume, Is.EqualTo(0.48f).Within(1e-4));
        Assert.That(Page(1).loopSourceA.volume, Is.EqualTo(0.2f).Within(1e-4));
        Frames(10);
        // A new animator state allows another loop event: starting loop 1 again keeps it audible,
        // with A playing at 0.5 three frames later.
        Page(1).animator.Play("Next");
        Frames();
        Send(1, "AnimationEvent_StartLoop", 1);
        Frames(3);
        Assert.That((Page(1).loopSourceA.isPlaying, Page(1).loopSourceA.volume), Is.EqualTo((true, 0.5f)));
        // After a stop, a second start in the same state is refused, so 20 frames later neither
        // source plays.
        Send(1, "AnimationEvent_StopLoop");
        Frames(20);
        Send(1, "AnimationEvent_StartLoop", 1);
        Frames(20);
        Assert.That(Page(1).loopSourceA.isPlaying || Page(1).loopSourceB.isPlaying, Is.False, "one loop event per state");
    }

    [Test]
    public void TheOneShotReplayGuardHoldsAndDisablingSilences()
    {
        Frames();
        // Two one-shot events in the same frame play once, and the third, four frames later, plays
        // again, for two in all.
        Send(1, "AnimationEvent_PlayOneShot", 0);
        Send(1, "AnimationEvent_PlayOneShot", 0);
        Frames(4);
        Send(1, "AnimationEvent_PlayOneShot", 0);
        Assert.That(Page(1).oneShotSource.playedOneShots, Has.Count.EqualTo(2));
        // Disabling the audio controller while a loop runs must stop source B and bring its volume
        // to zero.
        Send(1, "AnimationEvent_StartLoop", 0);
        Frames(20);
        Page(1).audio.enabled = false;
        Assert.That((Page(1).loopSourceB.isPlaying, Page(1).loopSourceB.volume), Is.EqualTo((false, 0f)));
    }

    [Test]
    public void PointerRulesFollowShakeAndHoverOnlyInLookMode()
    {
        // Both sources sit on the model so each rule's playback can be read on its own source.
        AudioSource interval = Page(1).model.AddComponent<AudioSource>();
        AudioSource hover = Page(1).model.AddComponent<AudioSource>();
        Set(Page(1).audio, "mouseRules", new List<Live2DAudioEventController.MouseAudioRule>
        {
            new Live2DAudioEventController.MouseAudioRule { playMode = Live2DAudioEventController.MousePlayMode.HoldShakeInterval, clip = new AudioClip(), source = interval },
            new Live2DAudioEventController.MouseAudioRule { playMode = Live2DAudioEventController.MousePlayMode.NoHoldLoop, clip = new AudioClip(), source = hover }
        });
        Frames();
        scene.lookMode.OpenLookMode();
        // In look mode, ten still frames with no button held start the hover loop at 0.5 and play
        // no interval shot.
        Shake(0f, 10);
        Assert.That((hover.isPlaying, hover.volume, interval.playedOneShots.Count), Is.EqualTo((true, 0.5f, 0)));
        // Pressing stops the hover loop, and 30 frames of 12 px steps, half a second, produce the
        // interval shots counted below.
        EngineStandIn.PressMouse(ComicScene.ModelPoint);
        Shake(12f, 30);
        Assert.That(hover.isPlaying, Is.False);
        // 720 px/s is a shake of 420: volume min(0.05 + 420 x 0.004, 1) x 0.5, every 0.6 - 0.42 s.
        Assert.That(interval.playedOneShots, Has.Count.EqualTo(3));
        Assert.That(interval.playedOneShots[0].volume, Is.EqualTo(0.5f));
        // Outside look mode the same held shake adds no shot; the mouse was never released.
        scene.lookMode.CloseLookMode();
        Shake(12f, 30);
        Assert.That(interval.playedOneShots, Has.Count.EqualTo(3));
    }
}

public class SettingsRules : SceneTest
{
    [Test]
    public void DestroyingTheOpenMenuRestoresTheTimeScale()
    {
        // Destroying the menu while it is open must put the time scale back to 1 and clear the
        // static open flag.
        scene.settings.OpenSettings();
        Object.Destroy(scene.settings);
        Assert.That(Time.timeScale, Is.EqualTo(1f));
        Assert.That(SettingsMenuController.IsAnySettingsMenuOpen, Is.False);
    }

    [Test]
    public void WithSavingOffTheMuteIsNotSaved()
    {
        // With saving off, muting still zeroes the listener volume but writes no prefs, so
        // SavedPrefs stays empty.
        Set(scene.settings, "saveMutePreference", false);
        scene.settings.SetMuted(true);
        Assert.That(AudioListener.volume, Is.Zero);
        Assert.That(SavedPrefs, Is.Empty);
    }

    [Test]
    public void ABlankDisplayNameFallsBackToTheLanguageName()
    {
        GameObject menu = new GameObject("Menu");
        // The object is inactive while the component is added and its fields are set, so Unity
        // defers its Awake and OnEnable until SetActive(true), when both fields are in place.
        menu.SetActive(false);
        Dropdown dropdown = menu.AddComponent<Dropdown>();
        // The second display name is blank and a third is absent; the dropdown should show the
        // language names Japanese and English for those entries.
        Set(menu.AddComponent<SettingsMenuController>(), "languageDisplayNames", new[] { "简体中文", " " });
        Set(menu.GetComponent<SettingsMenuController>(), "languageDropdown", dropdown);
        menu.SetActive(true);
        Assert.That(dropdown.options, Is.EqualTo(new[] { "简体中文", "Japanese", "English" }));
    }

    [Test]
    public void WithoutAnAssignedInstanceEveryActiveLocalizationChanges()
    {
        // With no instance assigned, SetLanguage must reach the scene's localization and the
        // second active one, while the one on the inactive object keeps a null language.
        LeanLocalization second = new GameObject("Second").AddComponent<LeanLocalization>();
        GameObject inactive = new GameObject("Inactive");
        inactive.SetActive(false);
        LeanLocalization third = inactive.AddComponent<LeanLocalization>();
        Set(scene.settings, "leanLocalization", null);
        scene.settings.SetLanguage("English");
        Assert.That((scene.localization.CurrentLanguage, second.CurrentLanguage, third.CurrentLanguage), Is.EqualTo(("English", "English", (string)null)));
    }
}

public class LookModeRules : SceneTest
{
    [Test]
    public void LookMovementRisesPastTheDeadZoneAndFallsWhenStill()
    {
        Frames();
        scene.lookMode.OpenLookMode();
        // A 0.4 px alternating step stays inside the dead zone, so the parameter stays at zero.
        Shake(0.4f, 10);
        Assert.That(Page(1).animator.GetFloat("LookMovement"), Is.Zero);
        Shake(10f, 10);
        Shake(0f, 10);
        // Ten moving frames rise by 60/s, then ten still frames fall by 25/s.
        Assert.That(Page(1).animator.GetFloat("LookMovement"), Is.EqualTo(10f - 250f / 60f).Within(1e-3));
    }

    [Test]
    public void WithoutASharedTargetEachControllersOwnTargetIsSwitched()
    {
        // With no shared target, the disabled target on page 1's controller must be enabled by
        // opening look mode and disabled again by closing it.
        CubismLookTarget own = new GameObject("Own Target").AddComponent<CubismLookTarget>();
        own.enabled = false;
        Set(scene.lookMode, "sharedLookTarget", null);
        Page(1).lookController.Target = own;
        scene.lookMode.OpenLookMode();
        Assert.That(own.enabled);
        scene.lookMode.CloseLookMode();
        Assert.That(own.enabled, Is.False);
    }

    [Test]
    public void HidingTheLookButtonsClosesLookMode()
    {
        Frames();
        // Hiding the buttons while look mode is open must close it: the group is hidden, the
        // static flag is cleared and the LookMode bool is false.
        Send(1, "AnimationEvent_ShowLookButtons");
        scene.lookMode.OpenLookMode();
        Send(1, "AnimationEvent_HideLookButtons");
        Assert.That(scene.lookButtonGroup.activeSelf || Live2DLookModeController.IsLookModeActive || Page(1).animator.GetBool("LookMode"), Is.False);
    }
}
