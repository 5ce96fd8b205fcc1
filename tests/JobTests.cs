/*
 * NUnit tests that drive the comic scene through EngineStandIn and the stubs, one per job the
 * scene's scripts do. Each test sets its inputs (monitor size, mouse and touch presses, animation
 * events sent to a page, button clicks, dropdown and toggle values), runs frames, then asserts
 * what the scripts changed: shown pages, animator parameters, dialogue bubbles, audio sources,
 * time scale, saved prefs and the log. The scene and its helpers come from SceneTest. The
 * resolution and mute tests call Relaunch and check what the scripts do as the scene starts again.
 */
using NUnit.Framework;
using UnityEngine;

/// <summary>One test for each job the scripts set out to do.</summary>
public class JobTests : SceneTest
{
    /// <summary>
    /// Every expected size keeps a 2:3 ratio: 1600/2400, 648/972 and 601/901 are all two thirds,
    /// and 972 is 90% of a 1080-pixel height.
    /// </summary>
    [TestCase(3840, 2400, 1600, 2400, TestName = "A monitor that fits gets 1600x2400")]
    [TestCase(1920, 1080, 648, 972, TestName = "1920x1080 gives 648x972")]
    [TestCase(1000, 1002, 601, 901, TestName = "Where the rounded height overflows, the height decides")]
    [TestCase(0, 0, 648, 972, TestName = "A zero current resolution falls back to the display's size")]
    public void StartupWindowResolution(int monitorWidth, int monitorHeight, int width, int height)
    {
        Screen.currentResolution = new Resolution { width = monitorWidth, height = monitorHeight };
        // The display size is set in every case so the zero case has something to fall back to; it
        // equals the second case's monitor, which is why both expect 648x972.
        Display.main.systemWidth = 1920;
        Display.main.systemHeight = 1080;
        // Screen is read only after Relaunch, so the sizing under test is what the scripts do at
        // start-up.
        Relaunch();
        // Comparing one tuple checks width, height and the Windowed mode together.
        Assert.That((Screen.width, Screen.height, Screen.fullScreenMode), Is.EqualTo((width, height, FullScreenMode.Windowed)));
    }

    [Test]
    public void PagesTurnThroughThePageTurnButtonAndGoBack()
    {
        Frames();
        Assert.That(ShownPages(), Is.EqualTo(new[] { 1 }));
        Assert.That(Page(1).animator.GetBool("Play"));
        // The page-turn button appears only after this event, and the next button stays hidden
        // while it shows.
        Send(1, "AnimationEvent_GoToNextPage");
        Assert.That(Page(1).pageTurnButton.gameObject.activeSelf && !scene.nextButton.gameObject.activeSelf);
        EngineStandIn.ClickButton(Page(1).pageTurnButton);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 2 }));
        Assert.That(Page(2).animator.GetBool("Play"));
        EngineStandIn.ClickButton(scene.previousButton);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 1 }));
    }

    [Test]
    public void ATapTurnsAFinishedPageUnlessTheModelTookIt()
    {
        // With the page-turn button not required, a tap on the background is what turns a finished
        // page.
        Set(scene.comic, "requirePageTurnButton", false);
        Frames();
        Click(ComicScene.BackgroundPoint);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 1 }), "the page's animation has not finished");
        // The End state and the frames after it make page 1 count as finished, so the background
        // click later on can turn it.
        Page(1).animator.Play("End");
        Frames(61);
        Click(ComicScene.ModelPoint);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 1 }), "the click trigger took the press");
        Assert.That(Page(1).animator.GetBool("Click"));
        // Until the click trigger is unlocked, background clicks keep the page in place.
        Send(1, "AnimationEvent_UnlockClick");
        Click(ComicScene.BackgroundPoint);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 2 }));
    }

    [Test]
    public void TheDirectoryResetsEveryPageAndReplaysTheChosenOne()
    {
        Frames();
        Assert.That(scene.pageDirectory.options, Is.EqualTo(new[] { "1", "2", "3" }));
        Send(1, "AnimationEvent_StartDialogue", 0);
        // The directory works in indexes from 0, so value 2 opens page 3; it differs from the
        // selected 0, so the dropdown notifies its listeners.
        scene.pageDirectory.value = 2;
        Assert.That(ShownPages(), Is.EqualTo(new[] { 3 }));
        Assert.That(ShownBubble(1), Is.Null);
        Assert.That(Page(1).clickTrigger.IsClickLocked, Is.False);
        Assert.That(Page(1).animator.GetBool("Play"), Is.False, "rebound");
        Assert.That(Page(3).animator.GetBool("Play"));
        scene.comic.SelectPageByNumber(1);
        // Selecting by number 1 moves the directory to index 0.
        Assert.That((ShownPages(), scene.pageDirectory.value), Is.EqualTo((new[] { 1 }, 0)));
        // Index 3 is past the last of three pages, indexes 0 to 2, so nothing changes and a
        // warning is logged.
        scene.comic.SelectPageByIndex(3);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 1 }));
        Assert.That(log.ToString(), Does.Contain("Cannot select comic page index 3. This edition allows 3 page(s)."));
        Send(1, "AnimationEvent_GoToNextPage");
        EngineStandIn.ClickButton(Page(1).pageTurnButton);
        Assert.That(scene.pageDirectory.value, Is.EqualTo(1), "the directory follows a turned page");
        // Value 0 differs from the 1 the turned page set, so the dropdown notifies and page 1
        // replays; choosing the index already selected would not notify.
        scene.pageDirectory.value = 0;
        Assert.That(ShownPages(), Is.EqualTo(new[] { 1 }));
        Assert.That(Page(1).animator.GetBool("Play"));
    }

    [Test]
    public void TheDemoEditionOpensOnlyItsPages()
    {
        Set(scene.comic, "demoPageLimit", 2);
        Frames();
        // Page 3 lies beyond the demo limit of 2, so enabling demo mode moves to page 2 and trims
        // the directory to two options.
        scene.comic.SelectPageByNumber(3);
        scene.comic.EnableDemoMode();
        Assert.That(ShownPages(), Is.EqualTo(new[] { 2 }));
        Assert.That(scene.pageDirectory.options, Is.EqualTo(new[] { "1", "2" }));
        Send(2, "AnimationEvent_GoToNextPage");
        // On the last demo page the page-turn button stays hidden even after the go-to-next event.
        Assert.That(Page(2).pageTurnButton.gameObject.activeSelf, Is.False);
        scene.comic.DisableDemoMode();
        Assert.That(scene.pageDirectory.options, Is.EqualTo(new[] { "1", "2", "3" }));
    }

    [Test]
    public void TheEndStopsThePageUntilAPageIsChosen()
    {
        Frames();
        // Once the end image shows, neither a model press nor the go-to-next event moves the page;
        // only a directory choice does.
        Send(1, "AnimationEvent_ShowTheEnd");
        Assert.That(scene.theEndImage.activeSelf);
        Click(ComicScene.ModelPoint);
        Send(1, "AnimationEvent_GoToNextPage");
        Assert.That(Page(1).animator.GetBool("Click") || Page(1).pageTurnButton.gameObject.activeSelf, Is.False);
        scene.pageDirectory.value = 1;
        Assert.That(scene.theEndImage.activeSelf, Is.False);
        Assert.That(ShownPages(), Is.EqualTo(new[] { 2 }));
    }

    [Test]
    public void EveryPressPlaysTheClickSoundOnce()
    {
        Frames();
        Click(ComicScene.BackgroundPoint);
        Click(new Vector2(30f, 30f));
        // A touch's pressed flags refresh only when a frame begins, so frames run before the
        // sounds are read.
        EngineStandIn.PressTouch(5, ComicScene.BackgroundPoint);
        Frames(2);
        // Two mouse presses and touch id 5 must give exactly three one-shots of the click clip at
        // 0.6, so no press plays twice or is missed.
        Assert.That(scene.comic.GetComponent<AudioSource>().playedOneShots,
            Is.EqualTo(new[] { (scene.clickClip, 0.6f), (scene.clickClip, 0.6f), (scene.clickClip, 0.6f) }));
    }

    [Test]
    public void APressOnTheModelAnimatesItAndLocksUntilTheClipUnlocks()
    {
        GameObject hint = new GameObject("Hint");
        Set(Page(1).clickTrigger, "clickHintIcon", hint);
        Frames();
        Click(ComicScene.ModelPoint);
        Assert.That(Page(1).animator.GetBool("Click") && Page(1).clickTrigger.IsClickLocked && !hint.activeSelf);
        // Clearing the trigger first lets the next check see only a trigger set by the second
        // press, which the lock must block even 30 frames later.
        Page(1).animator.ResetTrigger("Click");
        Frames(30);
        Click(ComicScene.ModelPoint);
        Assert.That(Page(1).animator.GetBool("Click"), Is.False);
        Send(1, "AnimationEvent_UnlockClick");
        Assert.That(!Page(1).clickTrigger.IsClickLocked && hint.activeSelf);
        // A lock set directly is released by the same unlock event.
        Page(1).clickTrigger.LockClick();
        Send(1, "AnimationEvent_UnlockClick");
        Assert.That(Page(1).clickTrigger.IsClickLocked, Is.False);
    }

    [Test]
    public void DialogueBubblesAdvanceByClicksThenTheNextPanelPlays()
    {
        Frames();
        Send(1, "AnimationEvent_StartDialogue", 0);
        Assert.That(ShownBubble(1), Is.EqualTo("Bubble 1"));
        Assert.That(Page(1).clickTrigger.IsClickLocked);
        Click(ComicScene.BubblePoint);
        Assert.That(ShownBubble(1), Is.EqualTo("Bubble 2"));
        Click(ComicScene.BubblePoint);
        Assert.That(ShownBubble(1), Is.Null);
        // The bubbles need no page-turn: two clicks on the bubble step through both, and the last
        // one sets the page's Click trigger.
        Assert.That(Page(1).animator.GetBool("Click"), "the completion action triggers the next panel");
    }

    [Test]
    public void LookModeDrivesTheModelsAndHoldsTheDialogue()
    {
        Frames();
        Send(1, "AnimationEvent_StartDialogue", 0);
        Send(1, "AnimationEvent_ShowLookButtons");
        Assert.That(scene.lookOpenButton.gameObject.activeInHierarchy && !scene.lookCloseButton.gameObject.activeSelf);
        EngineStandIn.ClickButton(scene.lookOpenButton);
        Assert.That(Live2DLookModeController.IsLookModeActive);
        Assert.That(!scene.lookOpenButton.gameObject.activeSelf && scene.lookCloseButton.gameObject.activeSelf);
        // Opening look mode enables page 2's look controller and points it at the scene's look
        // target.
        Assert.That(Page(2).lookController.enabled && scene.lookTarget.enabled && Page(2).lookController.Target == scene.lookTarget);
        Assert.That(Page(1).animator.GetBool("LookMode"));
        // The bubble is hidden during look mode and the assertion after closing expects it to show
        // again.
        Assert.That(ShownBubble(1), Is.Null);
        EngineStandIn.PressMouse(ComicScene.ModelPoint);
        Shake(10f, 10);
        Assert.That(Page(1).animator.GetFloat("LookMovement"), Is.EqualTo(9f).Within(1e-4));
        Assert.That(Page(1).animator.GetBool("LookPressed"));
        // Press and movement reach the animator as LookPressed and LookMovement, while the Click
        // trigger stays unset in look mode.
        Assert.That(Page(1).animator.GetBool("Click"), Is.False, "click triggers wait");
        EngineStandIn.ClickButton(scene.lookCloseButton);
        Assert.That(Live2DLookModeController.IsLookModeActive || Page(2).lookController.enabled || Page(1).animator.GetBool("LookMode"), Is.False);
        Assert.That(ShownBubble(1), Is.EqualTo("Bubble 1"));
    }

    [Test]
    public void AnimationEventsCrossfadeLoopsAndPlayOneShots()
    {
        GiveTwoLoopSounds();
        Frames();
        Send(1, "AnimationEvent_StartLoop", 0);
        Frames(20);
        // The first loop plays on source B at 0.8 after 20 frames; the transition then moves to
        // source A at 0.5 and stops B.
        Assert.That((Page(1).loopSourceB.isPlaying, Page(1).loopSourceB.volume), Is.EqualTo((true, 0.8f)));
        Send(1, "AnimationEvent_TransitionLoop", 1);
        Frames(20);
        Assert.That((Page(1).loopSourceA.isPlaying, Page(1).loopSourceA.volume, Page(1).loopSourceB.isPlaying), Is.EqualTo((true, 0.5f, false)));
        Send(1, "AnimationEvent_StopLoop");
        Frames(20);
        // Stopping leaves source A silent at volume 0 after 20 frames.
        Assert.That((Page(1).loopSourceA.isPlaying, Page(1).loopSourceA.volume), Is.EqualTo((false, 0f)));
        Send(1, "AnimationEvent_PlayOneShot", 0);
        Assert.That(Page(1).oneShotSource.playedOneShots[0].clip.name, Is.EqualTo("Splash"));
    }

    [Test]
    public void ShakingWhileHeldInLookModePlaysThePointerLoop()
    {
        Frames();
        scene.lookMode.OpenLookMode();
        EngineStandIn.PressMouse(ComicScene.ModelPoint);
        Shake(20f, 12);
        // Held shaking in look mode brings the pointer loop to 0.5; 12 frames after release it is
        // stopped at volume 0.
        Assert.That((Page(1).mouseSource.isPlaying, Page(1).mouseSource.volume), Is.EqualTo((true, 0.5f)));
        EngineStandIn.ReleaseMouse();
        Frames(12);
        Assert.That((Page(1).mouseSource.isPlaying, Page(1).mouseSource.volume), Is.EqualTo((false, 0f)));
    }

    [Test]
    public void TheSettingsMenuPausesTheGameWhileOpen()
    {
        Frames();
        // A scale other than 1 shows that closing the menu restores the previous scale instead of
        // resetting it.
        Time.timeScale = 0.5f;
        EngineStandIn.ClickButton(scene.settingsOpenButton);
        Assert.That(scene.settingsMenuRoot.activeSelf && !scene.settingsOpenButton.gameObject.activeSelf);
        Assert.That(Time.timeScale, Is.Zero);
        Click(ComicScene.ModelPoint);
        // While the menu pauses the game, a press on the model does not set the page's Click
        // trigger.
        Assert.That(Page(1).animator.GetBool("Click"), Is.False, "page clicks wait");
        scene.settings.ToggleSettings();
        Assert.That(!scene.settingsMenuRoot.activeSelf && scene.settingsOpenButton.gameObject.activeSelf);
        Assert.That(Time.timeScale, Is.EqualTo(0.5f));
    }

    [Test]
    public void TheLanguageDropdownSetsLeanLocalizationAndFollowsIt()
    {
        // These options are checked without running frames first.
        Assert.That(scene.languageDropdown.options, Is.EqualTo(new[] { "简体中文", "日本語", "English" }));
        // Index 2 is the third option, which sets the language English.
        scene.languageDropdown.value = 2;
        Assert.That(scene.localization.CurrentLanguage, Is.EqualTo("English"));
        scene.settings.SetLanguage("Japanese");
        Assert.That(scene.languageDropdown.value, Is.EqualTo(1));
        // Only indexes 0 to 2 exist, so index 3 is logged and Japanese stays current.
        scene.settings.SetLanguageByIndex(3);
        Assert.That(log.ToString(), Does.Contain("Language index 3 is not configured."));
        Assert.That(scene.localization.CurrentLanguage, Is.EqualTo("Japanese"));
    }

    [Test]
    public void MuteIsSavedAndRestoredAtTheNextLaunch()
    {
        // The toggle notifies only on a change, and it starts off, so setting it on mutes and
        // saves at once.
        scene.muteToggle.isOn = true;
        Assert.That(AudioListener.volume, Is.Zero);
        // PlayerPrefs.Save writes each pref as its key, a tab and its value.
        Assert.That(SavedPrefs, Does.Contain("Settings.AudioMuted\t1"));
        Relaunch();
        Assert.That(AudioListener.volume == 0f && scene.muteToggle.isOn);
        scene.settings.SetSoundEnabled(true);
        Assert.That(AudioListener.volume == 1f && !scene.muteToggle.isOn);
        scene.settings.ToggleMuted();
        Assert.That(AudioListener.volume, Is.Zero);
    }

    [Test]
    public void TheQuitButtonEndsTheRun()
    {
        scene.settings.OpenSettings();
        EngineStandIn.ClickButton(scene.quitButton);
        // Application.Quit sets EngineStandIn.QuitRequested, and the next Frame call is expected
        // to return false.
        Assert.That(EngineStandIn.Frame(), Is.False);
    }
}
