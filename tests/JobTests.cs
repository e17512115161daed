/*
 * Plays the game through typed commands and direct host calls, one Fact per job, and checks what
 * follows in UI objects, audio sources, mixer snapshots, story passages, points and hits. Each
 * test starts from the state GameTest builds, with scenes started and logged errors collected, and
 * most end by asserting that no error or exception was logged. The static helpers either read the
 * scene at the current frame (cars, playing sources, alphas, snapshot) or advance it: Until steps
 * frames until a condition holds or a time limit passes, and Dodge builds on Until to steer around
 * each arriving car. Tests that restart the scenes call ListenForErrors again, because a reset
 * clears Application.logMessageReceived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using Xunit;
using static UnityEngine.EngineHost;

/// <summary>One test per job of DESIGN.md but the story's and the library's, played as a player would.</summary>
public class JobTests : GameTest
{
    /// <summary>
    /// Lets a test push touch events through RaiseTouchEvent of RealtimeTouchSource; Job17 adds one
    /// to TouchInput's source list so that its finger 7 is merged with the host's fingers 0 and 1.
    /// </summary>
    class FakeTouches : RealtimeTouchSource
    {
        public void Raise(int finger, TouchPhase phase, int x, int y)
        {
            RaiseTouchEvent(new TouchEvent { fingerId = finger, phase = phase, x = x, y = y });
        }
    }

    /// <summary>
    /// Reads the children of the game's car container at call time, in child order, so each call
    /// sees the cars spawned or removed since the last one.
    /// </summary>
    static Car[] Cars()
    {
        var container = Game.current.CarContainer;
        return Enumerable.Range(0, container.childCount).Select(i => container.GetChild(i).GetComponent<Car>()).ToArray();
    }

    /// <summary>
    /// Game time at which the car reaches the player: the start of its approach plus the approach's
    /// length; Dodge and the tests compare it with Time.time.
    /// </summary>
    static float Arrival(Car car)
    {
        return car.ApproachStartTime + car.ApproachTime;
    }

    /// <summary>
    /// Every AudioSource in the scene playing the named clip at this frame; the tests call Single()
    /// on the result to assert that exactly one source plays it, then check which pool that source
    /// sits under.
    /// </summary>
    static AudioSource[] Playing(string clip)
    {
        return UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying && a.clip != null && a.clip.name == clip).ToArray();
    }

    static AudioSource Source(string path)
    {
        return GameObject.Find(path).GetComponent<AudioSource>();
    }

    static string Snapshot { get { return Scenes.Mixer.currentSnapshot.name; } }

    /// <summary>
    /// Unlike Playing, this checks one given source, and the clip must match as well as the source
    /// be playing.
    /// </summary>
    static bool Plays(AudioSource source, string clip)
    {
        return source.isPlaying && source.clip.name == clip;
    }

    /// <summary>
    /// One alpha per child of the parent, in child order, read through the selector from that
    /// child's component T; used for the HUD's life icons and the lane indicator's images.
    /// </summary>
    static float[] Alphas<T>(Transform parent, Func<T, float> alpha) where T : Component
    {
        return Enumerable.Range(0, parent.childCount).Select(i => alpha(parent.GetChild(i).GetComponent<T>())).ToArray();
    }

    /// <summary>
    /// One value per life icon; Job06 expects 0.3 for a lost life and 1 for a kept one, so {0.3, 1,
    /// 1} after the first hit.
    /// </summary>
    static float[] LifeAlphas()
    {
        return Alphas<CanvasGroup>(App.current.GetComponentInChildren<HudUI>().LifeContainer, g => g.alpha);
    }

    /// <summary>
    /// The condition is checked before each frame, so one that already holds costs no frame; t
    /// counts simulated seconds in steps of FrameTime, and the assert fails once max seconds pass,
    /// naming the passage reached.
    /// </summary>
    static void Until(Func<bool> done, float max)
    {
        for (float t = 0f; !done(); t += FrameTime)
        {
            Assert.True(t < max, "timed out at " + Passage);
            Frame();
        }
    }

    static void Steer(Side side)
    {
        // Touches at 0.1 for left and 0.9 for right; the touch stays down until a later "lift"
        // command, so one call holds that side.
        Run(side == Side.Left ? "touch 0.1" : "touch 0.9");
    }

    static Side Opposite(Side side)
    {
        return side == Side.Left ? Side.Right : Side.Left;
    }

    /// <summary>Sits in the next car's lane and leaves it half a second before it arrives, unless taken.</summary>
    static void Dodge(Func<bool> done, float max, Action eachFrame = null, Func<Car, bool> take = null)
    {
        Until(() =>
        {
            // The target is the car with the earliest arrival among those not buffering whose
            // arrival plus HitTimeSpan is still ahead; a car arriving at 10 s with a 0.2 s window
            // stays the target until 10.2 s.
            var next = Cars().Where(c => c.State != CarState.Buffering && Arrival(c) + c.HitTimeSpan > Time.time).OrderBy(Arrival).FirstOrDefault();
            if (next != null)
            {
                // With the car due at 10 s on the left, at 9.3 s (0.7 s left) the player holds
                // left, and at 9.6 s (0.4 s left) switches right, unless take accepts the car,
                // which keeps the player in its lane to be hit.
                var side = Arrival(next) - Time.time > 0.5f || (take != null && take(next)) ? next.Side : Opposite(next.Side);
                // A command is sent only when the side changes, so a held touch is not touched
                // again on every frame.
                if (side != Player.current.SteerSide) Steer(side);
            }
            // The extra per-frame check runs after steering and before the exit condition, so it
            // also sees the frame that ends the loop.
            if (eachFrame != null) eachFrame();
            return done();
        }, max);
    }

    static void Menu()
    {
        // Splash wait, headphones tap, then the wait for the menu; the commands' joined output
        // must be empty, so any text a command returns fails the test here.
        Assert.Empty(Run("wait 1.5", "press headphones", "wait 1.5"));
    }

    /// <summary>From the open menu, starts at the passage through the level-select cheat.</summary>
    static void Level(string passage)
    {
        for (int i = 0; i < 10; i++) Run("press button-level-select");
        // choose takes the passage's 1-based position in Scenes.LevelSelectPassages; a passage
        // missing from that list gives IndexOf -1 and so "choose 0".
        Assert.Empty(Run("choose " + (Array.IndexOf(Scenes.LevelSelectPassages, passage) + 1), "wait 1"));
    }

    [Fact]
    public void Job01_Splash_HeadphonesAfterASecond_TapOpensTheMenuWithIdleSounds()
    {
        var app = App.current;
        // The headphones prompt must appear between 0.9 and 1.1 s, and the menu between 0.9 and
        // 1.1 s after the tap, without a continue button and with the idle sound set and engine
        // clip playing.
        Run("wait 0.9");
        Assert.False(app.uiHeadphones.gameObject.activeSelf);
        Run("wait 0.2");
        Assert.True(app.uiHeadphones.gameObject.activeSelf);

        Run("press headphones", "wait 0.9"); // AppStartDelay is 1 s
        Assert.False(app.uiHeadphones.gameObject.activeSelf);
        Assert.False(app.uiMenu.gameObject.activeSelf);
        Run("wait 0.2");
        Assert.True(app.uiMenu.gameObject.activeSelf);
        Assert.False(app.uiMenu.transform.Find("menu-buttons/button-continue").gameObject.activeSelf);
        Assert.Equal("idle", Player.current.CurrentSoundSet.Name);
        Assert.NotEmpty(Playing("engine-idle"));
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job04_EdgeTouchesSteer_TutorialCarsSucceedOrFail()
    {
        StartAt("tutorial1");
        var player = Player.current;
        var hint = App.current.uiInGame.parameters;
        Assert.Equal((int)Side.Left, hint["tutorial-hold"]);
        var car = Cars().Single();

        // Waits until the tutorial car is approaching with under half a second left, so the steer
        // below comes in its final second.
        Until(() => car.State == CarState.Approaching && Arrival(car) - Time.time < 0.5f, 10);
        // Expected skid volume from the time left one frame later: with 0.45 s left, 0.4 + 0.6 ×
        // 0.55 gives 0.73.
        var skid = 0.4f + 0.6f * (1f - (Arrival(car) - Time.time - FrameTime));
        Run("touch 0.9", "wait 0.3");
        // Side and lane ratio are compared as one object array, so one assert covers both.
        Assert.Equal(new object[] { Side.Right, 1f }, new object[] { player.SteerSide, player.LaneRatio });
        Assert.Equal("poolSteeringWheel", Playing("wheel-side").Single().transform.parent.name);
        var tyre = Playing("skid-side-L").Single();
        Assert.Equal("poolTires", tyre.transform.parent.parent.name);
        Assert.InRange(tyre.volume, skid - 0.03f, skid + 0.03f); // louder as the car nears: 0.4 to 1 in its last second

        Until(() => Passage == "tutorial2", 5);
        Assert.Equal((int)Side.Right, hint["tutorial-hold"]);
        Run("lift", "wait 0.3");
        Assert.Equal(new object[] { Side.Center, 0f }, new object[] { player.SteerSide, player.LaneRatio });
        Assert.NotEmpty(Playing("skid-back-L"));
        Assert.NotEmpty(Playing("wheel-back"));

        // This hit comes while in tutorial2, and the expected history then holds tutorial2 twice
        // before tutorial3.
        Until(() => Game.current.Hits == 1, 10);
        Dodge(() => Passage == "tutorial-end", 30);
        var history = Game.current.StoryManager.Story.PassageHistory.Select(p => p.Name);
        Assert.Equal(new[] { "tutorial1", "tutorial2", "tutorial2", "tutorial3", "tutorial-end" }, history);
        Assert.Equal((int)Side.Center, hint["tutorial-hold"]);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job05_CarsPassage_RunsItsWave_ThenProgresses()
    {
        // A fixed seed keeps the wave's random car picks and sides the same on every run.
        UnityEngine.Random.InitState(5);
        StartAt("town-tutorial");
        var game = Game.current;
        Until(() => Cars().Any(), 10);
        Assert.Equal(1.2f, game.CarFreqModifier);
        Assert.Equal(new[] { "plain", "pedestrians" }, game.CarGroups.Select(g => g.Name));
        var car = Cars().Single();
        var spawned = new List<Car> { car };
        var born = new Dictionary<Car, float>();
        // Records each car spawned from now on with its spawn time; the first car was spawned
        // earlier, so it has no entry in born.
        game.OnCarGenerated += c =>
        {
            spawned.Add(c);
            born[c] = Time.time;
        };

        Until(() => car.State == CarState.Approaching, 10);
        var drive = car.transform.Find("sfx/sfxDrive/L").GetComponent<AudioSource>();
        Steer(car.Side);
        Run("wait 0.3");
        // In the car's lane its drive source plays at VolumeSame, centred; in the other lane at
        // VolumeOpposite, panned fully to one side.
        Assert.Equal(car.VolumeSame, drive.volume);
        Assert.Equal(0f, drive.panStereo);
        Steer(Opposite(car.Side));
        Run("wait 0.3");
        Assert.Equal(car.VolumeOpposite, drive.volume, 3);
        Assert.Equal(1f, Math.Abs(drive.panStereo));

        var honked = false;
        Dodge(() => Passage != "town-tutorial", 60,
            () => honked |= spawned.Any(c => c != null && c.transform.Find("sfx/sfxHonk/L").GetComponent<AudioSource>().isPlaying));
        Assert.Equal("gps-tutorial", Passage);
        Assert.True(honked);
        // The wave's cars are those the hook recorded, GPS cars left out; each must be a plain car
        // or the pedestrian.
        var wave = spawned.Where(c => c.Prefab != Scenes.GpsCar).ToArray();
        Assert.All(wave, c => Assert.Contains(c.Prefab, Scenes.PlainCars.Concat(new[] { Scenes.PedestrianCar })));
        // Spawn to arrival must take CarBufferTime, within -0.01 to +0.1 s; the first car is
        // skipped because born has no time for it.
        Assert.All(wave.Skip(1), c => Assert.InRange(Arrival(c) - born[c], game.CarBufferTime - 0.01f, game.CarBufferTime + 0.1f));
        // spawned every 3 s scaled by the wave's 1.2
        Assert.All(wave.Skip(2), c => Assert.InRange(born[c] - born[wave[Array.IndexOf(wave, c) - 1]], 3.59f, 3.7f));
        Assert.Equal(0, game.Hits);
        // Every car of the wave was passed without a hit, and the points match the number of cars.
        Assert.Equal(wave.Length, game.Points);
        Assert.Empty(Errors);

        // a game scene run without the app object still drives, spawns its cars and takes hits
        Run("lift", "press quit", "wait 0.5");
        Level("town-tutorial");
        App.current.uiDashboard.gameObject.SetActive(false); // the app's own UI
        typeof(App).GetProperty("current").SetValue(null, null);
        // Distance must grow and a hit must register while App.current is null.
        var distance = Game.current.Distance;
        Until(() => Game.current.Hits == 1, 20);
        Assert.True(Game.current.Distance > distance);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job06_HitsCostLives_AMilestoneGivesOneBack_MaxHitsCrash()
    {
        StartAt("tutorial1");
        var game = Game.current;
        var lives = (RectTransform)App.current.GetComponentInChildren<HudUI>().LifeContainer;
        // The life container's rest position, to show after the first hit that it has been moved
        // off it.
        var rest = lives.anchoredPosition;
        var damage = Source("app/player/sfx/sfxDamageLoop");
        Assert.Equal("damage-none", damage.clip.name);

        Until(() => game.Hits == 1, 10);
        Run("wait 0.3");
        // A hit pauses the game, plays from the damage pool and moves the damage loop to its light
        // clip.
        Assert.True(game.IsHitPaused);
        Assert.Equal("poolDamageTrans", Playing("damage-hit-1").Single().transform.parent.name);
        Assert.Equal("damage-light", damage.clip.name);
        Assert.Equal(new[] { 0.3f, 1f, 1f }, LifeAlphas());
        Assert.NotEqual(rest, lives.anchoredPosition);

        // the next tutorial car is dodged and two bonus cars taken: 11 points pass the milestone of 10
        Run("touch 0.9");
        // Both bonus cars come on the right, where the held touch keeps the player, so both are
        // taken.
        game.GenerateCar(Scenes.BonusCar, Side.Right);
        game.GenerateCar(Scenes.BonusCar, Side.Right);
        Until(() => game.Points >= 10, 10);
        Run("wait 0.1");
        // Passing the milestone of 10 points takes the one hit back and shows all three lives
        // again.
        Assert.Equal(0, game.Hits);
        Assert.True(Source("game/sfxLife").isPlaying);
        Assert.Equal(new[] { 1f, 1f, 1f }, LifeAlphas());

        Run("lift");
        // With the touch lifted the player stays centred, so cars hit until the hit count ends the
        // run.
        Until(() => game.GameState == GameState.Crashed, 40);
        Assert.Equal("tutorial-crash", Passage);
        // The crash text holds the distance to one decimal and the points, as in "CRASH\n1.3 km, 4
        // points".
        Assert.Equal(string.Format("CRASH\n{0:0.0} km, {1} points", game.Distance, game.Points), App.current.uiCrashText.text);
        Assert.Equal("sfxCrash", Playing("crash").Single().name);
        Assert.True(App.current.uiInGameButtonContinue.gameObject.activeSelf);

        // Space restarts with a new Game object in tutorial1; after a second crash, the continue
        // button does the same.
        Run("key space", "wait 3");
        Assert.NotSame(game, Game.current);
        Assert.Equal("tutorial1 Driving", Passage + " " + Game.current.GameState);
        Until(() => Game.current.GameState == GameState.Crashed, 40);
        Run("press continue", "wait 3");
        Assert.Equal("tutorial1 Driving", Passage + " " + Game.current.GameState);

        Run("press quit", "wait 0.5");
        // Quitting leaves no current game and shows the menu again.
        Assert.True(Game.current == null);
        Assert.True(App.current.uiMenu.gameObject.activeSelf);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job09_BonusCars_GpsTurn_IcecreamAndPedestrians()
    {
        // A fixed seed keeps the wave's car picks the same on every run.
        UnityEngine.Random.InitState(9);
        StartAt("tutorial-end"); // no traffic before the next passage's wave
        var game = Game.current;
        // GPS car on the left, bonus car on the right with the touch held right, then a sea horse
        // on the right a second later: the GPS car is passed, and the other two are taken.
        var gps = game.GenerateCar(Scenes.GpsCar, Side.Left);
        game.GenerateCar(Scenes.BonusCar, Side.Right);
        Run("touch 0.9", "wait 1");
        game.GenerateCar(Scenes.SeahorseCar, Side.Right);
        Until(() => gps.State == CarState.Approaching, 10);
        Assert.Equal("gps", Player.current.CurrentSoundSet.Name);
        Assert.Equal("gps-turn-right-L", gps.transform.Find("sfx/sfxDrive/L").GetComponent<AudioSource>().clip.name);
        Until(() => game.StoryManager.SeaHorsesCollected == 1, 10);
        Assert.Equal("drive", Player.current.CurrentSoundSet.Name);
        Assert.Equal(1 + 5 + 3, game.Points); // GPS car passed, bonus and sea horse taken
        Assert.Equal(0, game.Hits);

        Run("lift", "press quit", "wait 0.5");
        Level("icecream");
        var icecream = Cars().Single();
        Steer(icecream.Side);
        // Taking the ice-cream car turns on the dashboard camera's vignette and twirl, and the
        // vignette goes off once the passage moves on.
        var vignette = App.current.camDashboard.GetComponent<VignetteAndChromaticAberration>();
        Until(() => vignette.enabled, 10);
        Assert.True(App.current.camDashboard.GetComponent<Twirl>().enabled);
        Run("wait 4"); // 2 s intro, then 15 points over the rest of the 8 s clip
        Assert.InRange(Game.current.Points, 1, 14);
        Until(() => Passage == "cars-3_icecream", 10);
        // All 15 points of the clip are given by the time the passage moves on.
        Assert.Equal(15, Game.current.Points);
        Assert.False(vignette.enabled);

        Run("lift", "press quit", "wait 0.5");
        Level("town-tutorial"); // a pedestrian of the wave is run over
        // take accepts pedestrian cars, so Dodge holds their lane and runs one over, which the
        // story counts.
        Dodge(() => Game.current.Hits == 1, 40, null, c => c.Prefab == Scenes.PedestrianCar);
        Assert.Equal(1, Game.current.StoryManager.Story.Vars.pedestriansKilled);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job10_Zones_SoundsSnapshotsAndDurations()
    {
        StartAt("tutorial-end");
        var window = Source("zones/window");
        Until(() => Plays(window, "window-up"), 10);
        Assert.Equal("window", Snapshot);
        Until(() => Plays(window, "window-down"), 10); // cars-1 exits the window, then enters the tunnel
        var exited = Time.time; // the tunnel waits for the window's 2.2 s
        var tunnel = Source("zones/tunnel");
        Until(() => Plays(tunnel, "tunnel-in"), 5);
        // The tunnel sound starts 2.2 s after the window's exit, within 2.19 to 2.3 s.
        Assert.InRange(Time.time - exited, 2.19f, 2.3f);
        Run("wait 0.6");
        Assert.Equal("tunnel", Snapshot);

        var game = Game.current;
        game.ZoneExit();
        Run("wait 0.6");
        Assert.True(Plays(tunnel, "tunnel-out"));
        Assert.Equal("default", Snapshot);

        // ZoneEnter returns the zone's intro length: rain's 4 s, after which its loop plays;
        // ZoneExit returns the exit length (3 s for rain, 0.5 s for music).
        Assert.Equal(4f, game.ZoneEnter("rain"));
        Assert.Equal("rain", Snapshot);
        var rain = Source("zones/rain/sfxRainIn");
        Assert.True(Plays(rain, "rain-in"));
        Run("wait 4.1");
        Assert.True(Plays(rain, "rain-loop"));
        Assert.Equal(3f, game.ZoneExit());
        Assert.True(Source("zones/rain/sfxRainOut").isPlaying);
        Assert.Equal("default", Snapshot);
        Run("wait 0.6"); // the crossfade silenced the loop's source
        game.ZoneContinue("rain");
        // Continuing the rain after the crossfade brings the loop's source back to full volume.
        Assert.Equal(1f, rain.volume);
        game.ZoneExit();

        Assert.Equal(3f, game.ZoneEnter("music"));
        Assert.Equal("music", Snapshot);
        Assert.True(Source("zones/music").isPlaying);
        Assert.Equal(0.5f, game.ZoneExit());
        Assert.True(Source("zones/music/sfxMusicEnd").isPlaying);

        game.ZoneEnter("town");
        game.ZoneExit();
        Run("wait 1.5"); // back in while the exit still fades
        game.ZoneEnter("town");
        Run("wait 3.5");
        var town = Source("zones/town/sfxAmbient");
        Assert.Equal(new object[] { true, 1f, "town" }, new object[] { town.isPlaying, town.volume, Snapshot });
        game.ZoneExit();

        // Continuing the sea returns 0 and switches the snapshot and the player's sound set to sea
        // at once.
        Assert.Equal(0f, game.ZoneContinue("sea"));
        Assert.Equal("sea", Snapshot);
        Assert.Equal("sea", Player.current.CurrentSoundSet.Name);
        var sea = Source("zones/sea/sfxAmbLoop");
        Assert.True(sea.isPlaying);
        // A shorter fade-out, so the wait after the crash covers it and the sea loop has stopped.
        game.Zones.OfType<SeaZone>().Single().AmbientLoopFadeOut = 0.5f;
        game.RegisterHit(null, Side.Center, game.MaxHits); // as the sea-sunk cue does
        Run("wait 0.7");
        Assert.Equal(GameState.Crashed, game.GameState);
        Assert.False(sea.isPlaying);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job11_SoundSets_ClipCurveAndSpeedTransitions()
    {
        NewGame(); // the intro plays the idle set
        var player = Player.current;
        var engine = Source("app/player/sfx/sfxEngineLoop");
        Assert.Equal("idle", player.CurrentSoundSet.Name);

        player.SwitchSoundset("drive"); // idle to drive: engine-start, speed 0 to 80 over its 3 s
        Assert.Equal("drive", player.CurrentSoundSet.Name);
        Assert.Equal(0f, player.Speed);
        Assert.Equal("poolEngineTrans", Playing("engine-start").Single().transform.parent.name);
        Run("wait 1.5");
        // Halfway through the 3 s the speed is near 40 of 80, so 36 to 44 allows for the clip's
        // curve.
        Assert.InRange(player.Speed, 36f, 44f);
        Assert.Equal("engine-drive", engine.clip.name);
        Run("wait 1.6");
        Assert.Equal(80f, player.Speed);
        Assert.True(engine.isPlaying);

        player.SwitchSoundset("drive"); // to drive from elsewhere: engine-rev, speed relative 0.5 to 1
        // Relative 0.5 of the 80 target gives 40 at the moment of the switch.
        Assert.Equal(40f, player.Speed, 3);
        Assert.NotEmpty(Playing("engine-rev"));
        Run("wait 1.6");
        Assert.Equal(80f, player.Speed);

        Run("touch 0.9", "wait 0.7"); // steering: engine pitch to 1.1, DriveAmbVolume to -6 dB
        float volume;
        Scenes.Mixer.GetFloat("DriveAmbVolume", out volume);
        Assert.Equal(1.1f, engine.pitch, 3);
        Assert.Equal(-6f, volume, 3);

        player.SwitchSoundsetToDefault(false);
        Assert.Equal("idle", player.CurrentSoundSet.Name);
        Assert.Equal(0f, player.Speed);
        Assert.True(Plays(engine, "engine-idle"));
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job12_PauseStopsTimeAndSound_ResumeGoesOn()
    {
        StartAt("tutorial1");
        var game = Game.current;
        var car = Cars().Single();
        var dialog = Playing("tutorial1").Single();
        Run("press pause");
        // Game time, distance and the dialog's playback position, taken when paused; all three
        // must stay unchanged over the 3 s wait.
        float time = Time.time, distance = game.Distance, said = dialog.time;
        Run("wait 3");
        // The array of a float, a bool and an object is typed object[], matching the expected
        // values by Equals.
        Assert.Equal(new object[] { 0f, true, true }, new[] { Time.timeScale, AudioListener.pause, App.current.uiInGame.parameters["pause"] });
        Assert.Equal(new[] { time, distance, said }, new[] { Time.time, game.Distance, dialog.time });
        // While paused, the tutorial car must still be buffering and must not advance.
        Assert.Equal(CarState.Buffering, car.State);

        Run("press resume", "wait 1");
        Assert.Equal(new object[] { 1f, false, false }, new[] { Time.timeScale, AudioListener.pause, App.current.uiInGame.parameters["pause"] });
        Assert.True(game.Distance > distance);
        Assert.True(dialog.time > said);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job13_Credits_SlidesFadeOneByOne_ThenThePanelHides()
    {
        Menu();
        Run("press button-credits", "wait 0.3");
        var credits = App.current.uiCredits;
        var slides = Enumerable.Range(0, credits.childCount).Select(i => credits.GetChild(i).GetComponent<CanvasGroup>()).ToArray();
        Assert.True(credits.gameObject.activeSelf);
        // After 0.3 s the first slide is partly faded in, and fully in by 0.7 s; only the first
        // slide is active.
        Assert.InRange(slides[0].alpha, 0.1f, 0.9f);
        Assert.Equal(new[] { true, false, false }, slides.Select(s => s.gameObject.activeSelf));
        Run("wait 0.4");
        Assert.Equal(1f, slides[0].alpha);

        // Each press fades the shown slide out and the next in: 1.3 s after a press only the next
        // slide is active, at full alpha.
        Run("press credits", "wait 0.3");
        Assert.InRange(slides[0].alpha, 0.1f, 0.9f);
        Assert.False(slides[1].gameObject.activeSelf);
        Run("wait 1");
        Assert.Equal(new[] { false, true, false }, slides.Select(s => s.gameObject.activeSelf));
        Assert.Equal(1f, slides[1].alpha);

        // The third slide's press hides the panel after its fade, between 0.3 and 0.7 s.
        Run("press credits", "wait 1.3", "press credits", "wait 0.3");
        Assert.True(credits.gameObject.activeSelf);
        Run("wait 0.4");
        Assert.False(credits.gameObject.activeSelf);
        Assert.Empty(Errors);
    }

    static int Vibrations(StringWriter output)
    {
        // Counts the lines in the captured console output that contain the text the stub prints
        // for each vibration.
        return output.ToString().Split('\n').Count(line => line.Contains("(the device vibrates)"));
    }

    [Fact]
    public void Job14_VibrateToggle_SavedAndOnlyWhenOn()
    {
        var console = Console.Out;
        var output = new StringWriter();
        // Console output is redirected to count vibrations; the finally block restores it even
        // when an assert fails.
        Console.SetOut(output);
        try
        {
            Menu();
            Assert.Equal("vibrate on", App.current.VibrateButtonText.text);
            Run("press button-vibrate");
            Assert.Equal("vibrate off", App.current.VibrateButtonText.text);
            Level("tutorial1");
            Until(() => Game.current.GameState == GameState.Crashed, 40);
            Run("wait 0.5");
            Assert.Equal(0, Vibrations(output));

            // a new run of the app keeps the choice
            Quit();
            // Restarting with the same folder keeps the saved preferences file, so the toggle's
            // state survives.
            Scenes.Start(Folder);
            // The restart clears logMessageReceived, so the error listener must be added again.
            ListenForErrors();
            Menu();
            Assert.Equal("vibrate off", App.current.VibrateButtonText.text);
            Run("press button-vibrate");
            Assert.Equal("vibrate on", App.current.VibrateButtonText.text);
            // Switching vibration on vibrates the device once.
            Assert.Equal(1, Vibrations(output));
            Level("tutorial1");
            Until(() => Game.current.GameState == GameState.Crashed, 40);
            Run("wait 0.5");
            Assert.Equal(1 + 3, Vibrations(output)); // two hits, then the crash
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job16_Dashboard_HudLaneIndicatorAndGameState()
    {
        Menu();
        // The animator's parameters show the game state: Cutscene at the menu, Driving once the
        // level starts.
        var gameState = App.current.GetComponentInChildren<GameStateAnimator>().GetComponent<Animator>().parameters;
        Assert.Equal((int)GameState.Cutscene, gameState["GameState"]);
        Level("tutorial1");
        Assert.Equal((int)GameState.Driving, gameState["GameState"]);
        var hud = App.current.GetComponentInChildren<HudUI>();
        Assert.Equal("0", hud.PointsValue.text);
        // The distance text may lag or round below the real distance by up to 0.002.
        Assert.InRange(float.Parse(hud.DistanceValue.text), Game.current.Distance - 0.002f, Game.current.Distance);
        Assert.True(Game.current.Distance > 0f);

        var elements = App.current.GetComponentInChildren<ControllerUI>().ElementContainer;
        Func<float[]> lane = () => Alphas<UnityEngine.UI.Image>(elements, image => image.color.a);
        // Five lane images with only one lit: the centre while not steering, the rightmost while
        // the touch at 0.9 is held.
        Assert.Equal(new[] { 0f, 0f, 1f, 0f, 0f }, lane());
        Run("touch 0.9", "wait 0.3");
        Assert.Equal(new[] { 0f, 0f, 0f, 0f, 1f }, lane());
        Until(() => Passage == "tutorial2", 10);
        Run("lift", "wait 0.3");
        Assert.Equal(new[] { 0f, 0f, 1f, 0f, 0f }, lane());
        Assert.Equal("1", hud.PointsValue.text);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Job17_TouchInput_MergesItsSources_FlagsUiTouches_TestsColliders_AndTakesTheMouseWithoutTouch()
    {
        var fake = new FakeTouches();
        // TouchInput's private source list is read through reflection so the fake source can be
        // added to it.
        var sources = (List<TouchSource>)typeof(TouchInput).GetField("_sources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TouchInput.instance);
        sources.Add(fake);
        var fingers = new[] { 0, 1, 7 };
        Func<TouchPhase[]> phases = () => fingers.Select(f => TouchInput.GetFinger(f).phase).ToArray();
        // Pointer 1 is flagged over the UI before finger 1 touches down, so that touch counts as
        // begun on UI.
        SetPointerOverUI(1, true);
        TouchDown(0, new Vector2(100, 100));
        TouchDown(1, new Vector2(900, 100));
        fake.Raise(7, TouchPhase.Began, 500, 960);
        Frame();
        Assert.Equal(3, TouchInput.touchCount);
        Assert.Equal(new[] { false, true, false }, fingers.Select(f => TouchInput.GetFinger(f).beganOnUI));
        Assert.Equal(Enumerable.Repeat(TouchPhase.Began, 3).ToArray(), phases());
        Assert.Equal(new Vector2(500, 960), TouchInput.GetFinger(7).position);
        // A finger that is not down gives SingleTouch.Empty.
        Assert.True(TouchInput.GetFinger(3) == SingleTouch.Empty);
        var multi = MultiTouch.Empty;
        Assert.True(TouchInput.GetMultiTouch(ref multi));
        // The multi-touch pairs the two lowest finger ids, 0 and 1, ahead of 7.
        Assert.Equal(new[] { 0, 1 }, new[] { multi.first.fingerId, multi.second.fingerId });

        SetPointerOverUI(1, false);
        Frame();
        // Clearing the flag afterwards does not change beganOnUI, which is kept from the touch's
        // start.
        Assert.True(TouchInput.GetFinger(1).beganOnUI);
        Assert.Equal(Enumerable.Repeat(TouchPhase.Stationary, 3).ToArray(), phases());
        TouchUp(0);
        TouchUp(1);
        fake.Raise(7, TouchPhase.Ended, 500, 960);
        Frame();
        Assert.Equal(Enumerable.Repeat(TouchPhase.Ended, 3).ToArray(), phases());
        // idleTime is 0 on the frame the touches end, then counts up: about 0.5 s after the wait,
        // with none left.
        Assert.Equal(0f, TouchInput.idleTime);
        Run("wait 0.5");
        Assert.Equal(0, TouchInput.touchCount);
        Assert.InRange(TouchInput.idleTime, 0.45f, 0.51f);

        var box = new GameObject("box", typeof(Collider)).GetComponent<Collider>();
        // A unit box 10 units ahead; (540, 960) is over it and (100, 100) misses it.
        box.bounds = new Bounds(new Vector3(0, 0, 10), Vector3.one);
        Assert.True(new SingleTouch { position = new Vector2(540, 960) }.IsOver(box));
        Assert.False(new SingleTouch { position = new Vector2(100, 100) }.IsOver(box));
        Assert.Empty(Errors);

        // A restart without touch support checks that mouse presses from the same commands still
        // steer.
        Scenes.Start(Folder, touchSupported: false);
        ListenForErrors();
        StartAt("tutorial1");
        Run("touch 0.9", "wait 0.3");
        Assert.Equal(Side.Right, Player.current.SteerSide);
        Run("lift", "wait 0.3");
        Assert.Equal(Side.Center, Player.current.SteerSide);
        Assert.Empty(Errors);
    }
}
