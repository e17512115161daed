/*
 * Checks gameplay and audio rules inside a running game: weighted car spawning with approach-time
 * filtering and buffers, hits and the life display, points milestones, audio channel pools and
 * transitions, and touch merging and steering. Most tests start a game with NewGame or StartAt.
 * They then advance with EngineHost.Frame, RunUntil or scripted Run commands such as "touch 0.9",
 * "lift" and "wait 1", and read state back from Game.current, Player.current or children found
 * under "sfx". Small helpers build short clips, stereo pairs and curve transitions, so each case
 * spells out only the values it tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules that the jobs rest on: car picking, hits and lives, channel pools, touches and steering.
/// </summary>
public class RuleTests : GameTest
{
    /// <summary>
    /// Exposes RaiseTouchEvent and GetTouchesAndAdvance to the tests. Raise sets only x, so every
    /// injected touch has y 0. Next keys the folded touches by finger id, and ToDictionary would
    /// throw if one frame reported a finger twice.
    /// </summary>
    class FakeTouches : RealtimeTouchSource
    {
        public void Raise(int finger, TouchPhase phase, int x)
        {
            RaiseTouchEvent(new TouchEvent { fingerId = finger, phase = phase, x = x });
        }

        public Dictionary<int, SingleTouch> Next()
        {
            return GetTouchesAndAdvance().ToDictionary(t => t.fingerId);
        }
    }

    /// <summary>
    /// Per the comments further down, the sedan approaches in 2.5 s and the truck in 5 s.
    /// </summary>
    static Car Sedan { get { return Scenes.PlainCars[0]; } }
    static Car Van { get { return Scenes.PlainCars[1]; } }
    static Car Truck { get { return Scenes.PlainCars[2]; } }

    static CarGroup Group(float weight, params Car[] prefabs)
    {
        return new CarGroup { Weight = weight, Prefabs = prefabs };
    }

    /// <summary>
    /// The frame budget is seconds / FrameTime, rounded. done is tested once more after the loop,
    /// so a condition first met on the last frame still counts.
    /// </summary>
    static bool RunUntil(Func<bool> done, float seconds)
    {
        for (int i = (int)Math.Round(seconds / EngineHost.FrameTime); i > 0 && !done(); i--)
            EngineHost.Frame();
        return done();
    }

    /// <summary>
    /// Reads the alpha of each life icon in child order. The hit tests expect 0.3 for a lost life
    /// and 1 for one still held.
    /// </summary>
    static float[] Lives()
    {
        var lives = App.current.GetComponentInChildren<HudUI>().LifeContainer;
        return Enumerable.Range(0, lives.childCount).Select(i => lives.GetChild(i).GetComponent<CanvasGroup>().alpha).ToArray();
    }

    /// <summary>
    /// Only the left source, at sfx/&lt;channel&gt;/L, is checked.
    /// </summary>
    static bool Playing(Car car, string channel)
    {
        return car.transform.Find("sfx/" + channel + "/L").GetComponent<AudioSource>().isPlaying;
    }

    static AudioChannelPool Pool(string name)
    {
        return Player.current.transform.Find("sfx/" + name).GetComponent<AudioChannelPool>();
    }

    static AudioSource Loop(string name)
    {
        return Player.current.transform.Find("sfx/" + name).GetComponent<AudioSource>();
    }

    static AudioClip Clip(string name, float seconds)
    {
        // At 1000 Hz the sample count seconds * 1000 gives a clip of exactly that length: 4 s is
        // 4000 samples.
        return AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);
    }

    static AudioClipStereo Stereo(string name)
    {
        return new AudioClipStereo { L = Clip(name + "-L", 10f), R = Clip(name + "-R", 10f) };
    }

    static CurveTransitionData Curve(CurveTransitionTarget target, string parameter, float end, float duration, AnimationCurve curve, Vector2 range)
    {
        return new CurveTransitionData { TransitionTarget = target, ParamName = parameter, EndValue = end, Duration = duration, Curves = new[] { curve }, Range = range };
    }

    static AudioTransition Curves(params CurveTransitionData[] curves)
    {
        return new AudioTransition { TransitionType = AudioTransitionType.Curve, CurveTransitions = curves };
    }

    [Fact]
    public void CarGroups_PickedByWeight_FilteredByApproachTime_BufferPadsShortApproaches()
    {
        NewGame();
        var game = Game.current;
        var warnings = new List<string>();
        Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Warning) warnings.Add(message); };
        // The fixed seed makes the 400 picks repeatable. Weights 3:1:0 put the sedan near 300
        // picks, inside the 270..330 window, and the zero-weight truck never appears.
        UnityEngine.Random.InitState(3);

        game.CarGroups = new[] { Group(3f, Sedan), Group(1f, Van), Group(0f, Truck) };
        var picks = Enumerable.Range(0, 400).Select(i => game.GenerateCar().Prefab).ToList();
        Assert.DoesNotContain(Truck, picks);
        Assert.InRange(picks.Count(p => p == Sedan), 270, 330);

        // Bounds in either order: the truck-only group is dropped whatever its weight, and the
        // truck is filtered out of the mixed group.
        game.CarApproachTime = new Vector2(3f, 2f);
        game.CarGroups = new[] { Group(100f, Truck), Group(1f, Truck, Sedan) };
        Assert.All(Enumerable.Range(0, 30).Select(i => game.GenerateCar().Prefab), p => Assert.Same(Sedan, p));

        // No car's approach falls in 8..10 s, so GenerateCar returns null, adds no child and logs
        // exactly one warning. The leftover cars are then destroyed, with a frame for the destroy
        // to take effect before the timing checks.
        game.CarApproachTime = new Vector2(8f, 10f);
        var count = game.CarContainer.childCount;
        Assert.Null(game.GenerateCar());
        Assert.Equal(count, game.CarContainer.childCount);
        Assert.Single(warnings);
        for (int i = 0; i < count; i++) UnityEngine.Object.Destroy(game.CarContainer.GetChild(i).gameObject);
        EngineHost.Frame();

        // Buffer = CarBufferTime - ApproachTime, floored at 0: 4 - 2.5 waits 1.5 s, 4 - 5 none.
        game.CarBufferTime = 4f;
        var start = Time.time;
        var sedan = game.GenerateCar(Sedan, Side.Left);
        var truck = game.GenerateCar(Truck, Side.Right);
        // The truck has no buffer, so its drive sound plays at once and its name carries start +
        // 5, the end of its approach. The sedan's 1.5 s buffer puts its drive start between the
        // 1.4 and 1.6 s checks.
        Run("wait 1.4");
        Assert.False(Playing(sedan, "sfxDrive"));
        Assert.True(Playing(truck, "sfxDrive"));
        Assert.Contains(string.Format("@ {0:0.0}", start + 5f), truck.name);
        Run("wait 0.2");
        Assert.True(Playing(sedan, "sfxDrive"));

        // Effects are timed from the approach: none in the truck's 2 s of buffer.
        game.CarBufferTime = 7f;
        var buffered = game.GenerateCar(Truck, Side.Left);
        Run("wait 1.9");
        // At 1.9 s the truck is still in its 2 s buffer, so its first effect has no channel yet.
        Assert.Null(buffered.Effects[0].Channel);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Hit_KeepsTheHittingCar_PausesSpawningAndScoring_MaxHitsCrashes()
    {
        StartAt("tutorial-end");
        var game = Game.current;
        var states = new List<GameState>();
        game.OnStateChanged += () => states.Add(game.GameState);
        // With no buffer cars approach at once. The 4 s pause is long enough to test spawning
        // inside it.
        game.CarBufferTime = 0f;
        game.HitPauseTime = 4f;

        var hitter = game.GenerateCar(Sedan, Side.Left);
        var other = game.GenerateCar(Truck, Side.Left);
        // The first hit removes the other car, which then compares equal to null as a destroyed
        // object. The hitter survives and plays its hit sound. State goes to Hit, returns to
        // Driving one frame later, and the first life icon dims.
        Assert.True(RunUntil(() => game.Hits == 1, 4f));
        Assert.True(other == null);
        Assert.True(hitter != null && Playing(hitter, "sfxHit"));
        Assert.Equal(new[] { GameState.Hit }, states.ToArray());
        EngineHost.Frame();
        Assert.Equal(new[] { GameState.Hit, GameState.Driving }, states.ToArray());
        Assert.Equal(new[] { 0.3f, 1f, 1f }, Lives());

        // A car passing inside the pause scores nothing, and traffic resumes only after it.
        var passing = game.GenerateCar(Sedan, Side.Left);
        var spawned = new List<float>();
        game.OnCarGenerated += car => spawned.Add(Time.time);
        // With spawning on again, the first new car must appear within 0.1 s after HitTime +
        // HitPauseTime. By then the passing car has arrived unhit and scored nothing.
        game.PauseCars = false;
        Assert.True(RunUntil(() => spawned.Count > 0, 5f));
        Assert.True(passing.State == CarState.Arrived && !passing.WasHit);
        Assert.Equal(0, game.Points);
        Assert.InRange(spawned[0], game.HitTime + game.HitPauseTime, game.HitTime + game.HitPauseTime + 0.1f);

        game.PauseCars = true;
        game.HitPauseTime = 0.5f;
        // With a 0.5 s pause, each further hit dims one more icon from the left. The state list
        // shows the third hit going to Crashing and Crashed instead of Driving.
        for (int hits = 2; hits <= 3; hits++)
        {
            game.CarBufferTime = 0f;
            game.GenerateCar(Sedan, Side.Right);
            Assert.True(RunUntil(() => game.Hits == hits, 4f));
            EngineHost.Frame();
            Assert.Equal(Enumerable.Range(0, 3).Select(i => i < hits ? 0.3f : 1f), Lives());
        }
        Assert.Equal(new[] { GameState.Hit, GameState.Driving, GameState.Hit, GameState.Driving, GameState.Crashing, GameState.Crashed }, states.ToArray());
        Assert.Empty(Errors);
    }

    [Fact]
    public void PointsMilestone_GivesALifeBackOnlyWithHits_AndAdvancesEitherWay()
    {
        StartAt("tutorial-end");
        var game = Game.current;
        game.CarBufferTime = 0f;
        game.HitPauseTime = 0.5f;
        Action<int> pass = n => { for (int i = 0; i < n; i++) game.GenerateCar(Sedan, Side.Left); };

        // Ten points (PointsPerLife) without hits: no life, no sound.
        Run("touch 0.9");
        pass(10);
        Assert.True(RunUntil(() => game.Points == 10, 4f));
        Assert.Equal(0, game.Hits);
        Assert.False(game.LifeSfxChannel.isPlaying);

        // Lifting releases the steering, so the next left-lane car hits.
        Run("lift");
        pass(1);
        Assert.True(RunUntil(() => game.Hits == 1, 4f));

        // The milestone moved on to 20: the 11th point keeps the hit, the 20th takes it back.
        Run("touch 0.9");
        pass(1);
        // The one-second wait splits the passes, so point 11 is counted well before point 20.
        Run("wait 1");
        pass(9);
        Assert.True(RunUntil(() => game.Points == 11, 3f));
        Assert.Equal(1, game.Hits);
        Assert.False(game.LifeSfxChannel.isPlaying);
        // Reaching the new milestone of 20 with a hit held clears the hit and starts the life
        // sound. After one more frame every icon is back at full alpha.
        Assert.True(RunUntil(() => game.Points == 20, 2f));
        Assert.Equal(0, game.Hits);
        Assert.True(game.LifeSfxChannel.isPlaying);
        EngineHost.Frame();
        Assert.Equal(new[] { 1f, 1f, 1f }, Lives());
        Assert.Empty(Errors);
    }

    [Fact]
    public void ChannelPools_GrowToPoolSize_ThenRecycleTheOldest()
    {
        var mono = Pool("poolEngineTrans");
        // With PoolSize 3 the first three acquisitions each make a channel. The fourth reuses the
        // oldest, channels[0], with the new clip and its volume reset from 0.2 to 1. The fifth
        // reuses channels[1], and the container stays at 3. A pool of one kind throws when asked
        // for the other.
        mono.PoolSize = 3;
        var channels = "abc".Select(c => mono.AcquireChannel(Clip(c.ToString(), 1f), null)).ToArray();
        channels[0].volume = 0.2f;
        var reused = mono.AcquireChannel(Clip("d", 1f), null);
        Assert.Equal(3, mono.Container.childCount);
        Assert.Same(channels[0], reused);
        Assert.Equal("d", reused.clip.name);
        Assert.Equal(1f, reused.volume);
        Assert.Same(channels[1], mono.AcquireChannel(Clip("e", 1f), null));
        Assert.Throws<Exception>(() => mono.AcquireChannelStereo(Stereo("x"), null));

        // Stereo channels are recycled in the order of their own list, and their pan is reset.
        var stereo = Pool("poolTires");
        stereo.PoolSize = 2;
        var pairs = new[] { stereo.AcquireChannelStereo(Stereo("a"), null), stereo.AcquireChannelStereo(Stereo("b"), null) };
        // Panning pairs[0] left and then recycling it must reset its pan to 0.
        pairs[0].Pan(Side.Left);
        Assert.Same(pairs[0], stereo.AcquireChannelStereo(Stereo("c"), null));
        Assert.Equal(0f, pairs[0].L.panStereo);
        Assert.Same(pairs[1], stereo.AcquireChannelStereo(Stereo("d"), null));
        Assert.Equal(2, stereo.Container.childCount);
        Assert.Throws<Exception>(() => stereo.AcquireChannel(Clip("x", 1f), null));
    }

    [Fact]
    public void ClipTransition_DipsTheBase_ThenStartsTheNewBaseClipAfterLengthMinusFades()
    {
        var pool = Pool("poolEngineTrans");
        var engine = Loop("sfxEngineLoop");
        engine.clip = Clip("old", 10f);
        engine.Play();
        var next = Clip("new", 10f);
        var transition = new AudioTransition { TransitionType = AudioTransitionType.Clip, ClipTransition = new ClipTransitionData
            { TransitionClips = new[] { Clip("whoosh", 4f) }, InTime = 1f, OutTime = 1f } };

        // Returns the transition clip's 4 s length. The transition channel takes the engine's
        // mixer group unless a group is passed, as the last call checks.
        Assert.Equal(4f, pool.ChannelTransition(transition, engine, newBaseClip: next));
        var channel = pool.LastChannelUsed;
        Assert.True(channel.isPlaying);
        Assert.Same(engine.outputAudioMixerGroup, channel.outputAudioMixerGroup);
        // Halfway through the 1 s in-fade the engine volume is partway down and the old clip is
        // still set. By 2.8 s the new clip is set but silent, and by 3.2 s it plays. At 4.2 s the
        // engine is back at full volume and the transition channel is silent.
        Run("wait 0.5");
        Assert.InRange(engine.volume, 0.1f, 0.9f);
        Assert.Equal("old", engine.clip.name);
        Run("wait 2.3");
        Assert.Same(next, engine.clip);
        Assert.False(engine.isPlaying);
        Run("wait 0.4");
        Assert.True(engine.isPlaying);
        Run("wait 1");
        Assert.Equal(1f, engine.volume);
        Assert.Equal(0f, channel.volume);

        pool.ChannelTransition(transition, engine, Player.current.TiresMixerGroup);
        Assert.Same(Player.current.TiresMixerGroup, pool.LastChannelUsed.outputAudioMixerGroup);
        Assert.Empty(Errors);
    }

    [Fact]
    public void CurveTransition_FromTheLiveValue_ScaledByTheCurve_ClampedToRange_ReplacingTheRunningOne()
    {
        var pool = Pool("poolEngineTrans");
        var engine = Loop("sfxEngineLoop");
        var flat = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        var pitch = new Vector2(0.5f, 2f);

        // The call returns the 2 s duration. Starting from the live pitch of 1 with a flat curve,
        // after 0.5 s the pitch is 1 + (0.6 - 1) x 0.25 = 0.9.
        Assert.Equal(2f, pool.ChannelTransition(Curves(Curve(CurveTransitionTarget.Pitch, null, 0.6f, 2f, flat, pitch)), engine));
        Run("wait 0.5");
        Assert.InRange(engine.pitch, 0.89f, 0.91f);
        pool.ChannelTransition(Curves(Curve(CurveTransitionTarget.Pitch, null, 3f, 0.6f, AnimationCurve.Linear(0f, 1f, 1f, 0.5f), pitch)), engine);
        Run("wait 0.3");
        Assert.InRange(engine.pitch, 1.44f, 1.48f); // (0.9 + 3) / 2 x 0.75
        Run("wait 2");
        // The second transition's end, 3 x 0.5 = 1.5, holds two seconds later, so the first
        // transition (towards 0.6) no longer runs.
        Assert.Equal(1.5f, engine.pitch, 3);

        var mixer = Scenes.Mixer;
        // Returns 1, the longest of the three durations. Pitch 3 is clamped to the range's 2, the
        // exposed mixer parameter reaches -40, and the unexposed name stays unset with no error
        // logged.
        Assert.Equal(1f, pool.ChannelTransition(Curves(
            Curve(CurveTransitionTarget.Pitch, null, 3f, 0.5f, flat, pitch),
            Curve(CurveTransitionTarget.MixerParameter, "DriveAmbVolume", -40f, 1f, flat, new Vector2(-80f, 0f)),
            Curve(CurveTransitionTarget.MixerParameter, "NotExposed", -40f, 1f, flat, new Vector2(-80f, 0f))), engine));
        Run("wait 1.1");
        float volume, missing;
        Assert.Equal(2f, engine.pitch);
        Assert.True(mixer.GetFloat("DriveAmbVolume", out volume));
        Assert.Equal(-40f, volume, 3);
        Assert.False(mixer.GetFloat("NotExposed", out missing));
        Assert.Empty(Errors);
    }

    [Fact]
    public void ChangeChannelClip_KeepsAnUnchangedClip_RestartsAChangedOne_ADelayAlwaysRestarts()
    {
        var channel = Loop("sfxDriveAmbLoop");
        var a = Clip("a", 10f);
        var b = Clip("b", 10f);
        // Setting the same clip again keeps the play position (about 1 s) and the volume. A
        // different clip restarts at 0 with volume 1, and a delay stops the channel and restarts
        // it after about 0.5 s.
        AudioChannelPool.ChangeChannelClip(channel, a);
        Run("wait 1");
        channel.volume = 0.5f;
        AudioChannelPool.ChangeChannelClip(channel, a);
        Assert.True(channel.isPlaying);
        Assert.InRange(channel.time, 0.9f, 1.1f);
        Assert.Equal(0.5f, channel.volume);

        AudioChannelPool.ChangeChannelClip(channel, b);
        Assert.True(channel.isPlaying);
        Assert.Equal(0f, channel.time);
        Assert.Equal(1f, channel.volume);

        AudioChannelPool.ChangeChannelClip(channel, b, 0.5f);
        Assert.False(channel.isPlaying);
        Run("wait 0.6");
        Assert.True(channel.isPlaying);

        // The stereo form leaves the volume as it was.
        var pair = Pool("poolTires").AcquireChannelStereo(Stereo("a"), null);
        pair.volume = 0.5f;
        var other = Stereo("b");
        AudioChannelPool.ChangeChannelClipStereo(pair, other);
        Assert.Same(other, pair.clip);
        Assert.True(pair.isPlaying);
        Assert.Equal(0.5f, pair.volume);
    }

    [Fact]
    public void TouchInput_MergesItsSources_TheSameFingerFromTwoSourcesThrows()
    {
        var fake = new FakeTouches();
        // Reflection reaches the private _sources list to add the fake source. Finger 0 from the
        // engine and finger 5 from the fake merge into two touches, and the fake's y stays 0.
        var sources = (List<TouchSource>)typeof(TouchInput).GetField("_sources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TouchInput.instance);
        sources.Add(fake);
        EngineHost.TouchDown(0, new Vector2(100f, 200f));
        fake.Raise(5, TouchPhase.Began, 300);
        EngineHost.Frame();
        Assert.Equal(2, TouchInput.touchCount);
        Assert.Equal(new Vector2(100f, 200f), TouchInput.GetFinger(0).position);
        Assert.Equal(new Vector2(300f, 0f), TouchInput.GetFinger(5).position);
        Assert.Empty(Errors);

        // Finger 0 now arrives from both sources in one frame, which must give exactly one error.
        fake.Raise(0, TouchPhase.Moved, 400);
        EngineHost.Frame();
        Assert.Single(Errors);
    }

    [Fact]
    public void RealtimeTouchSource_FoldsEachFingersEventsIntoOneTouchAFrame()
    {
        var source = new FakeTouches();
        source.Raise(1, TouchPhase.Began, 10);
        source.Raise(1, TouchPhase.Moved, 20);
        source.Raise(1, TouchPhase.Moved, 30);
        source.Raise(2, TouchPhase.Began, 50);
        source.Raise(2, TouchPhase.Ended, 60);
        source.Raise(3, TouchPhase.Began, 70);
        var touches = source.Next();
        // Finger 1 keeps Began, its first phase this frame, with its last position. Finger 2 began
        // and ended in the same frame and is reported Ended.
        Assert.Equal(TouchPhase.Began, touches[1].phase);
        Assert.Equal(new Vector2(30f, 0f), touches[1].position);
        Assert.Equal(new Vector2(20f, 0f), touches[1].deltaPosition); // 30 - 10
        Assert.Equal(TouchPhase.Ended, touches[2].phase);

        // Next frame: the ended finger is gone; a Moved event that doesn't move and no event at
        // all both give Stationary.
        source.Raise(1, TouchPhase.Moved, 30);
        touches = source.Next();
        Assert.Equal(new[] { 1, 3 }, touches.Keys.OrderBy(k => k));
        Assert.Equal(new Vector2(30f, 0f), touches[1].position);
        Assert.Equal(Vector2.zero, touches[1].deltaPosition);
        Assert.Equal(TouchPhase.Stationary, touches[1].phase);
        Assert.Equal(TouchPhase.Stationary, touches[3].phase);
    }

    [Fact]
    public void RealtimeTouchSource_ACanceledFingerStops()
    {
        var source = new FakeTouches();
        source.Raise(1, TouchPhase.Began, 10);
        source.Next();
        source.Raise(1, TouchPhase.Moved, 20);
        source.Raise(1, TouchPhase.Canceled, 20);
        source.Raise(2, TouchPhase.Ended, 40); // its only event
        var touches = source.Next();
        // Canceled ends finger 1 even after a Moved in the same frame. Finger 2, seen only as
        // Ended, is still reported once, and the frame after that neither remains.
        Assert.Equal(new[] { TouchPhase.Canceled, TouchPhase.Ended }, new[] { touches[1].phase, touches[2].phase });
        Assert.Empty(source.Next());
    }

    [Fact]
    public void Steering_AnEdgeZoneSteersOnEntryOnly_TheMiddleBandOrALiftReleases_TheLaneFollows()
    {
        StartAt("tutorial-end");
        var player = Player.current;
        var wheel = Pool("poolSteeringWheel").Container;
        // A touch in the middle band does not steer.
        Run("touch 0.5", "wait 0.3");
        Assert.Equal(Side.Center, player.SteerSide);

        Run("touch 0.9");
        // Entering the right edge steers right within 0.2 s. The lane ratio starts at 0, is about
        // halfway after 0.1 s and reaches 1 a second later, and the wheel pool holds one channel.
        Assert.True(RunUntil(() => player.SteerSide == Side.Right, 0.2f));
        Assert.Equal(0f, player.LaneRatio);
        Run("wait 0.1");
        Assert.InRange(player.LaneRatio, 0.45f, 0.55f);
        Run("wait 1");
        Assert.Equal(1f, player.LaneRatio);
        Assert.Equal(1, wheel.childCount);

        // Moving into the middle band releases to Center and the lane starts back. A left-edge
        // touch steers left, and a lift releases. The wheel pool grows to four channels, one per
        // change.
        Run("touch 0.5");
        Assert.True(RunUntil(() => player.SteerSide == Side.Center, 0.2f));
        Run("wait 0.1");
        Assert.InRange(player.LaneRatio, 0.45f, 0.55f);
        Run("touch 0.1", "wait 0.2");
        Assert.Equal(Side.Left, player.SteerSide);
        Run("lift", "wait 0.2");
        Assert.Equal(Side.Center, player.SteerSide);
        Assert.Equal(4, wheel.childCount);

        // Lifting the steering finger hands over at once to one held at the other edge.
        EngineHost.TouchDown(1, new Vector2(100f, 960f));
        Run("wait 0.2", "touch 0.9", "wait 0.2", "lift");
        EngineHost.Frame(); // the lift is read
        EngineHost.Frame(); // and reaches the player
        Assert.Equal(Side.Left, player.SteerSide);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Steering_ATouchThatBeganOnUIDoesNotSteerUntilLiftedAndTouchedAgain()
    {
        StartAt("tutorial-end");
        // The finger is marked beganOnUI when it goes down over UI, and it keeps that mark and
        // does not steer after the pointer leaves the UI.
        EngineHost.SetPointerOverUI(0, true);
        Run("touch 0.9", "wait 0.2");
        EngineHost.SetPointerOverUI(0, false);
        Run("wait 0.3");
        Assert.True(TouchInput.GetFinger(0).beganOnUI);
        Assert.Equal(Side.Center, Player.current.SteerSide);

        // Only after a lift and a new touch, clear of UI, does the right edge steer.
        Run("lift", "wait 0.2", "touch 0.9", "wait 0.2");
        Assert.False(TouchInput.GetFinger(0).beganOnUI);
        Assert.Equal(Side.Right, Player.current.SteerSide);
        Assert.Empty(Errors);
    }
}
