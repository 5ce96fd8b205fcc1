// The start. The Unity engine loads these scripts in a real build and does not run here, so this
// plays the host's part through the stand-in's EngineStandIn: it launches the game on a 1920x1080
// monitor, loads one scene that joins every script as the game's scene would, and reads it as a
// reader would, sending the animation events the clips would send. It prints what the scripts did.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lean.Localization;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework.LookAt;
using Live2D.Cubism.Samples.OriginalWorkflow.Demo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>The game's scene: every script, its serialized fields set by name as the scene file sets them.</summary>
public class ComicScene
{
    public class Page
    {
        public GameObject root;
        public GameObject model;
        public Animator animator;
        public Live2DClickAnimationTrigger clickTrigger;
        public DialogueBubbleSequence dialogue;
        public GameObject[] bubbles;
        public Live2DAudioEventController audio;
        public AudioSource loopSourceA;
        public AudioSource loopSourceB;
        public AudioSource oneShotSource;
        public AudioSource mouseSource;
        public CubismLookController lookController;
        public Button pageTurnButton;
    }

    public static readonly Vector2 ModelPoint = new Vector2(324f, 486f);
    public static readonly Vector2 BackgroundPoint = new Vector2(100f, 300f);
    public static readonly Vector2 BubblePoint = new Vector2(324f, 860f);

    public LeanLocalization localization;
    public SettingsMenuController settings;
    public GameObject settingsMenuRoot;
    public Button settingsOpenButton;
    public Button settingsCloseButton;
    public Button quitButton;
    public Dropdown languageDropdown;
    public Toggle muteToggle;
    public Live2DLookModeController lookMode;
    public GameObject lookButtonGroup;
    public Button lookOpenButton;
    public Button lookCloseButton;
    public CubismLookTarget lookTarget;
    public Live2DComicPageController comic;
    public Page[] pages;
    public Live2DComicPageController.ComicPage[] comicPages;
    public Button nextButton;
    public Button previousButton;
    public Dropdown pageDirectory;
    public GameObject theEndImage;
    public AudioClip clickClip;

    /// <summary>
    /// The scene is built inactive and then woken at once, as a loaded scene is, so every field is
    /// set before any Awake.
    /// </summary>
    public static ComicScene Load()
    {
        ComicScene scene = new ComicScene();
        GameObject root = new GameObject("Scene");
        root.SetActive(false);

        Create("Main Camera", root).AddComponent<Camera>().transform.position = new Vector3(0f, 0f, -10f);
        Create("EventSystem", root).AddComponent<EventSystem>();
        scene.localization = Create("LeanLocalization", root).AddComponent<LeanLocalization>();
        scene.localization.CurrentLanguage = "Chinese";

        scene.settingsOpenButton = Create("Settings Button", root).AddComponent<Button>();
        scene.settingsMenuRoot = Create("Settings Menu", root);
        scene.settingsCloseButton = Create("Close", scene.settingsMenuRoot).AddComponent<Button>();
        scene.quitButton = Create("Quit", scene.settingsMenuRoot).AddComponent<Button>();
        scene.languageDropdown = Create("Language", scene.settingsMenuRoot).AddComponent<Dropdown>();
        scene.muteToggle = Create("Mute", scene.settingsMenuRoot).AddComponent<Toggle>();
        scene.settings = Create("Settings", root).AddComponent<SettingsMenuController>();
        EngineStandIn.Set(scene.settings, "settingsMenuRoot", scene.settingsMenuRoot);
        EngineStandIn.Set(scene.settings, "openButton", scene.settingsOpenButton);
        EngineStandIn.Set(scene.settings, "closeButton", scene.settingsCloseButton);
        EngineStandIn.Set(scene.settings, "quitButton", scene.quitButton);
        EngineStandIn.Set(scene.settings, "leanLocalization", scene.localization);
        EngineStandIn.Set(scene.settings, "languageDropdown", scene.languageDropdown);
        EngineStandIn.Set(scene.settings, "muteToggle", scene.muteToggle);

        scene.comic = Create("Comic", root).AddComponent<Live2DComicPageController>();
        scene.pages = Enumerable.Range(1, 3).Select(number => CreatePage(scene.comic, number)).ToArray();
        scene.nextButton = CreateUi("Next", root, new Rect(520f, 100f, 100f, 60f)).AddComponent<Button>();
        scene.previousButton = CreateUi("Previous", root, new Rect(20f, 20f, 100f, 60f)).AddComponent<Button>();
        scene.pageDirectory = CreateUi("Page Directory", root, new Rect(20f, 900f, 100f, 50f)).AddComponent<Dropdown>();
        scene.theEndImage = Create("The End", root);
        scene.clickClip = new AudioClip { name = "Click" };
        scene.comicPages = scene.pages.Select(page => new Live2DComicPageController.ComicPage
        {
            pageRoot = page.root,
            animator = page.animator,
            playTriggerName = "Play",
            finishedStateName = "End",
            pageTurnButton = page.pageTurnButton
        }).ToArray();
        EngineStandIn.Set(scene.comic, "pages", scene.comicPages);
        EngineStandIn.Set(scene.comic, "nextButton", scene.nextButton);
        EngineStandIn.Set(scene.comic, "previousButton", scene.previousButton);
        EngineStandIn.Set(scene.comic, "pageDirectoryDropdown", scene.pageDirectory);
        EngineStandIn.Set(scene.comic, "theEndImage", scene.theEndImage);
        EngineStandIn.Set(scene.comic, "clickFeedbackClip", scene.clickClip);

        scene.lookButtonGroup = Create("Look Buttons", root);
        scene.lookButtonGroup.SetActive(false);
        scene.lookOpenButton = Create("Look", scene.lookButtonGroup).AddComponent<Button>();
        scene.lookCloseButton = Create("Stop Looking", scene.lookButtonGroup).AddComponent<Button>();
        scene.lookTarget = Create("Look Target", root).AddComponent<CubismLookTarget>();
        scene.lookMode = Create("Look Mode", root).AddComponent<Live2DLookModeController>();
        EngineStandIn.Set(scene.lookMode, "lookButtonGroup", scene.lookButtonGroup);
        EngineStandIn.Set(scene.lookMode, "openButton", scene.lookOpenButton);
        EngineStandIn.Set(scene.lookMode, "closeButton", scene.lookCloseButton);
        EngineStandIn.Set(scene.lookMode, "lookControllers", scene.pages.Select(page => page.lookController).ToArray());
        EngineStandIn.Set(scene.lookMode, "sharedLookTarget", scene.lookTarget);

        root.SetActive(true);
        return scene;
    }

    private static Page CreatePage(Live2DComicPageController comic, int number)
    {
        Page page = new Page { root = Create("Page " + number, comic.gameObject) };
        page.model = Create("Model", page.root);
        page.model.AddComponent<CubismModel>();
        page.model.transform.position = ModelPoint;
        page.model.AddComponent<BoxCollider2D>().size = new Vector2(300f, 500f);
        page.animator = page.model.AddComponent<Animator>();
        page.animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            parameters = new[]
            {
                Parameter("Play", AnimatorControllerParameterType.Trigger),
                Parameter("Click", AnimatorControllerParameterType.Trigger),
                Parameter("LookMode", AnimatorControllerParameterType.Bool),
                Parameter("LookMovement", AnimatorControllerParameterType.Float),
                Parameter("LookPressed", AnimatorControllerParameterType.Bool)
            }
        };
        page.lookController = Create("Look Controller", page.model).AddComponent<CubismLookController>();

        page.dialogue = Create("Dialogue", page.root).AddComponent<DialogueBubbleSequence>();
        page.bubbles = new[] { "Bubble 1", "Bubble 2" }
            .Select(name => CreateUi(name, page.dialogue.gameObject, new Rect(50f, 800f, 548f, 120f)))
            .ToArray();
        EngineStandIn.Set(page.dialogue, "bubbles", page.bubbles
            .Select(bubble => new DialogueBubbleSequence.DialogueBubble { bubbleObject = bubble }).ToArray());

        page.clickTrigger = page.model.AddComponent<Live2DClickAnimationTrigger>();
        EngineStandIn.Set(page.clickTrigger, "triggerOnlyWhenClickThisObject", true);
        EngineStandIn.Set(page.clickTrigger, "comicPageController", comic);
        EngineStandIn.Set(page.clickTrigger, "dialogueBubbleSequences", new[] { page.dialogue });

        page.loopSourceA = page.model.AddComponent<AudioSource>();
        page.loopSourceB = page.model.AddComponent<AudioSource>();
        page.oneShotSource = page.model.AddComponent<AudioSource>();
        page.mouseSource = page.model.AddComponent<AudioSource>();
        page.audio = page.model.AddComponent<Live2DAudioEventController>();
        EngineStandIn.Set(page.audio, "loopSourceA", page.loopSourceA);
        EngineStandIn.Set(page.audio, "loopSourceB", page.loopSourceB);
        EngineStandIn.Set(page.audio, "oneShotSource", page.oneShotSource);
        EngineStandIn.Set(page.audio, "loopSounds", new List<Live2DAudioEventController.LoopSound>
        {
            new Live2DAudioEventController.LoopSound { name = "Rain", clip = new AudioClip { name = "Rain" }, volume = 0.8f }
        });
        EngineStandIn.Set(page.audio, "oneShotSounds", new List<Live2DAudioEventController.OneShotSound>
        {
            new Live2DAudioEventController.OneShotSound { name = "Splash", clip = new AudioClip { name = "Splash" } }
        });
        EngineStandIn.Set(page.audio, "mouseRules", new List<Live2DAudioEventController.MouseAudioRule>
        {
            new Live2DAudioEventController.MouseAudioRule
            {
                name = "Rustle",
                playMode = Live2DAudioEventController.MousePlayMode.HoldShakeLoop,
                clip = new AudioClip { name = "Rustle" },
                source = page.mouseSource
            }
        });

        page.pageTurnButton = CreateUi("Page Turn", page.root, new Rect(520f, 20f, 100f, 60f)).AddComponent<Button>();
        return page;
    }

    private static AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type)
    {
        return new AnimatorControllerParameter { name = name, type = type };
    }

    private static GameObject Create(string name, GameObject parent)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.parent = parent.transform;
        return gameObject;
    }

    /// <summary>A UI element with a Graphic, so presses over it count as over UI.</summary>
    private static GameObject CreateUi(string name, GameObject parent, Rect screenRect)
    {
        GameObject gameObject = Create(name, parent);
        gameObject.AddComponent<Graphic>().screenRect = screenRect;
        return gameObject;
    }
}

public static class Program
{
    private static ComicScene scene;

    public static int Main()
    {
        Screen.currentResolution = new Resolution { width = 1920, height = 1080 };
        EngineStandIn.Launch(typeof(Live2DComicPageController).Assembly, Path.Combine(Path.GetTempPath(), "live2d-comic-playerprefs.txt"));
        Print("Window", Screen.width + "x" + Screen.height + " " + Screen.fullScreenMode);

        scene = ComicScene.Load();
        EngineStandIn.Frame();
        ComicScene.Page page = scene.pages[0];
        Print("Page shown", ShownPage());
        Print("Play trigger set", page.animator.GetBool("Play"));
        Transition(page.animator, "Play", "Idle");

        Click(ComicScene.ModelPoint);
        Print("Click trigger set by a click on the model", page.animator.GetBool("Click"));
        Print("Click sounds played", scene.comic.GetComponent<AudioSource>().playedOneShots.Count);
        Transition(page.animator, "Click", "Click");
        page.model.SendMessage("AnimationEvent_UnlockClick");
        page.model.SendMessage("AnimationEvent_StartDialogue", 0);
        page.model.SendMessage("AnimationEvent_StartLoop", 0);
        page.model.SendMessage("AnimationEvent_PlayOneShot", 0);
        RunFrames(30);
        Print("Bubble shown", ShownBubble(page));
        Print("Page locked", page.clickTrigger.IsClickLocked);
        Print("Loop playing", page.loopSourceB.clip.name + " " + page.loopSourceB.isPlaying + " at volume " + page.loopSourceB.volume);
        Print("One-shot played", page.oneShotSource.playedOneShots[0].clip.name);
        Click(ComicScene.BubblePoint);
        Print("Bubble shown after a click", ShownBubble(page));
        Click(ComicScene.BubblePoint);
        Print("Bubble shown after a second click", ShownBubble(page));
        Print("Click trigger set for the next panel", page.animator.GetBool("Click"));
        Transition(page.animator, "Click", "Panel 2");

        page.model.SendMessage("AnimationEvent_GoToNextPage");
        Print("Page-turn button shown", page.pageTurnButton.gameObject.activeSelf);
        EngineStandIn.ClickButton(page.pageTurnButton);
        EngineStandIn.Frame();
        Print("Page shown after the page-turn button", ShownPage());

        page = scene.pages[1];
        page.model.SendMessage("AnimationEvent_ShowLookButtons");
        EngineStandIn.ClickButton(scene.lookOpenButton);
        EngineStandIn.PressMouse(ComicScene.ModelPoint);
        for (int frame = 1; frame <= 30; frame++)
        {
            EngineStandIn.MoveMouse(new Vector2(ComicScene.ModelPoint.x + frame % 2 * 20f, ComicScene.ModelPoint.y));
            EngineStandIn.Frame();
        }

        Print("Look mode", page.animator.GetBool("LookMode") + ", look target shared: " + (page.lookController.Target == scene.lookTarget));
        Print("LookMovement", page.animator.GetFloat("LookMovement"));
        Print("LookPressed", page.animator.GetBool("LookPressed"));
        Print("Pointer sound", page.mouseSource.clip.name + " " + page.mouseSource.isPlaying + " at volume " + page.mouseSource.volume);
        EngineStandIn.ReleaseMouse();
        EngineStandIn.ClickButton(scene.lookCloseButton);
        EngineStandIn.Frame();
        Print("Look mode after closing", page.animator.GetBool("LookMode"));

        EngineStandIn.ClickButton(scene.settingsOpenButton);
        Print("Settings open, timeScale", Time.timeScale);
        scene.languageDropdown.value = 1;
        Print("Language", scene.localization.CurrentLanguage);
        scene.muteToggle.isOn = true;
        Print("AudioListener.volume", AudioListener.volume);
        EngineStandIn.ClickButton(scene.settingsCloseButton);
        Print("Settings closed, timeScale", Time.timeScale);

        scene.pageDirectory.value = 2;
        EngineStandIn.Frame();
        Print("Page shown after the directory", ShownPage());
        scene.pages[2].model.SendMessage("AnimationEvent_ShowTheEnd");
        Print("The End shown", scene.theEndImage.activeSelf);

        EngineStandIn.ClickButton(scene.settingsOpenButton);
        EngineStandIn.ClickButton(scene.quitButton);
        Print("Running after Quit", EngineStandIn.Frame());
        return 0;
    }

    /// <summary>Where the controller's transition would take the animator on that trigger.</summary>
    private static void Transition(Animator animator, string trigger, string state)
    {
        animator.ResetTrigger(trigger);
        animator.Play(state);
    }

    private static void Click(Vector2 point)
    {
        EngineStandIn.PressMouse(point);
        EngineStandIn.Frame();
        EngineStandIn.ReleaseMouse();
        EngineStandIn.Frame();
    }

    private static void RunFrames(int count)
    {
        for (int frame = 0; frame < count; frame++) EngineStandIn.Frame();
    }

    private static string ShownPage() => scene.pages.Single(page => page.root.activeSelf).root.name;

    private static string ShownBubble(ComicScene.Page page) => page.bubbles.FirstOrDefault(bubble => bubble.activeSelf)?.name ?? "none";

    private static void Print(string label, object value) => System.Console.WriteLine(label + ": " + value);
}
