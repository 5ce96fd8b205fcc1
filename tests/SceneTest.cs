/*
 * Gives each rule test a fresh game. Before every test it points prefs at a file named for that
 * test, deletes it, routes console output into log, launches the game's assembly and loads the
 * scene. Helpers then address pages by 1-based number, send animation events and step frames, with
 * each click taking two frames.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using UnityEngine;

/// <summary>Each test begins from a fresh launch and the game's scene, loaded and not yet started.</summary>
public abstract class SceneTest
{
    protected ComicScene scene;
    protected StringWriter log;
    private string prefsPath;

    [SetUp]
    public void LaunchFresh()
    {
        // Naming the file by test ID gives each test its own prefs, and the delete makes every
        // launch start with none.
        prefsPath = Path.Combine(TestContext.CurrentContext.WorkDirectory, TestContext.CurrentContext.Test.ID + ".prefs");
        File.Delete(prefsPath);
        log = new StringWriter();
        // Console output is captured here so tests can check logged warnings through
        // log.ToString().
        System.Console.SetOut(log);
        Relaunch();
    }

    protected void Relaunch()
    {
        EngineStandIn.Launch(typeof(Live2DComicPageController).Assembly, prefsPath);
        scene = ComicScene.Load();
    }

    /// <summary>
    /// A missing file reads as an empty string, which is what the mute test expects when saving is
    /// off.
    /// </summary>
    protected string SavedPrefs => File.Exists(prefsPath) ? File.ReadAllText(prefsPath) : "";

    /// <summary>
    /// Page numbers start at 1, so page 1 is pages[0].
    /// </summary>
    protected ComicScene.Page Page(int number) => scene.pages[number - 1];

    /// <summary>
    /// Only pages 1 to 3 are checked; the result lists those whose root is active, in order.
    /// </summary>
    protected int[] ShownPages() => Enumerable.Range(1, 3).Where(number => Page(number).root.activeSelf).ToArray();

    /// <summary>
    /// Returns the name of the first active bubble, or null when none is active.
    /// </summary>
    protected string ShownBubble(int page) => Page(page).bubbles.FirstOrDefault(bubble => bubble.activeSelf)?.name;

    protected void Send(int page, string method, object value = null) => Page(page).model.SendMessage(method, value);

    protected static void Set(object target, string field, object value) => EngineStandIn.Set(target, field, value);

    /// <summary>Page 1's loop sounds: 0 at volume 0.8, 1 at volume 0.5.</summary>
    protected void GiveTwoLoopSounds()
    {
        Set(Page(1).audio, "loopSounds", new List<Live2DAudioEventController.LoopSound>
        {
            new Live2DAudioEventController.LoopSound { clip = new AudioClip(), volume = 0.8f },
            new Live2DAudioEventController.LoopSound { clip = new AudioClip(), volume = 0.5f }
        });
    }

    protected static void Frames(int count = 1)
    {
        for (int frame = 0; frame < count; frame++) EngineStandIn.Frame();
    }

    /// <summary>
    /// A press, a frame, a release and a frame: each click advances two frames, and the timing
    /// tests count them.
    /// </summary>
    protected static void Click(Vector2 point)
    {
        EngineStandIn.PressMouse(point);
        Frames();
        EngineStandIn.ReleaseMouse();
        Frames();
    }

    /// <summary>Moves the held or hovering mouse back and forth by step pixels each frame.</summary>
    protected static void Shake(float step, int frames)
    {
        // frame % 2 alternates the offset between step and 0, starting at step. Every frame
        // therefore moves the mouse by step pixels, and a step of 0 keeps it still.
        for (int frame = 1; frame <= frames; frame++)
        {
            EngineStandIn.MoveMouse(new Vector2(ComicScene.ModelPoint.x + frame % 2 * step, ComicScene.ModelPoint.y));
            Frames();
        }
    }
}
