/*
 * Tests that drive the game frame by frame through scripted input and then check what the player
 * would meet: which dialog clips are playing, the passage history, UI parameters and saved
 * PlayerPrefs. Lines, History and InGame read that state. Steer, Meet and Watch move the player
 * toward or away from cars. Watch also records the time each line, passage and zone is first seen,
 * and AssertAt compares those times against an expected time with a small tolerance. The
 * constructor seeds Unity's random generator so car spawns repeat from run to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cradle;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The story as a player meets it: passages, their timed events, links followed by cues, saves.
/// </summary>
public class StoryTests : GameTest
{
    /// <summary>
    /// Upper tolerance for AssertAt, which accepts a time from 0.01 before the expected value to
    /// this much after it. For example, expecting 5.0 accepts anything from 4.99 to 5.1.
    /// </summary>
    const float Late = 0.1f;

    public StoryTests()
    {
        // Car sides and groups are drawn at random; a seed keeps each run the same.
        UnityEngine.Random.InitState(1);
    }

    /// <summary>More cue components may sit on the story object: this one adds two lines to tutorial-end.</summary>
    class ExtraLines : MonoBehaviour
    {
        /// <summary>
        /// The attribute binds this method to the tutorial-end Enter cue, so it runs when that
        /// passage begins. The Events test expects gps to start 1 second after icecream.
        /// </summary>
        [StoryCue("tutorial-end", "Enter")]
        void AddLines()
        {
            // The macros act on the Story component of this same object, which is why the test
            // adds ExtraLines to game/story.
            var macros = new StoryMacros { Story = GetComponent<Story>() };
            macros.Dialog("icecream");
            macros.Dialog("gps", 1, false);
        }
    }

    /// <summary>
    /// Names of the clips currently playing in the dialog channel pool. The array is empty when
    /// nothing is playing.
    /// </summary>
    static string[] Lines()
    {
        return Game.current.StoryManager.DialogChannelPool.GetComponentsInChildren<AudioSource>()
            .Where(a => a.isPlaying).Select(a => a.clip.name).ToArray();
    }

    /// <summary>
    /// Passage names in the order they were visited. A repeated passage appears once per visit, as
    /// in tutorial1, tutorial1.
    /// </summary>
    static string[] History()
    {
        return Game.current.StoryManager.Story.PassageHistory.Select(p => p.Name).ToArray();
    }

    static IDictionary<string, object> InGame { get { return App.current.uiInGame.parameters; } }

    /// <summary>Steers into the car's lane or away from it.</summary>
    static void Steer(Car car, bool into)
    {
        // True when the player must end up on the left: steering into a left car or away from a
        // right car. For example, a Right car with into false gives (false == false), which is
        // left. A touch is sent only when the current side differs.
        var left = (car.Side == Side.Left) == into;
        if (Player.current.SteerSide != (left ? Side.Left : Side.Right)) Run(left ? "touch 0.1" : "touch 0.9");
    }

    static Car Newest()
    {
        var cars = Game.current.CarContainer;
        // Takes the car container's last child as the newest car.
        return cars.GetChild(cars.childCount - 1).GetComponent<Car>();
    }

    /// <summary>Steers into the newest car or away from it and lets it arrive.</summary>
    static void Meet(bool hit)
    {
        Steer(Newest(), hit);
        // Eight seconds is the time the tests allow for the car to arrive and be hit or passed.
        Run("wait 8");
    }

    /// <summary>
    /// Runs frames until the condition holds or the seconds pass, steering into the cars chosen and away
    /// from the others; returns when each dialog line, passage and zone was first met.
    /// </summary>
    static Dictionary<string, float> Watch(float seconds, Func<bool> until, Func<Car, bool> into = null)
    {
        var seen = new Dictionary<string, float>();
        // Time.time moves only when EngineHost.Frame runs, so the limit is counted in game time.
        for (var end = Time.time + seconds; Time.time < end; )
        {
            // Game.current can be null between scenes. In that case the stop condition and
            // steering are skipped for that frame.
            if (Game.current != null && until()) break;
            if (Game.current != null && into != null)
            {
                // Picks the car, not Buffering, that arrives soonest and whose arrival plus 0.6 s
                // has not yet passed. For example, a car that started at 10 with a 3 s approach
                // stays a target until 13.6.
                var next = Game.current.CarContainer.GetComponentsInChildren<Car>()
                    .Where(c => c.State != CarState.Buffering && c.ApproachStartTime + c.ApproachTime + 0.6f > Time.time)
                    .OrderBy(c => c.ApproachStartTime + c.ApproachTime).FirstOrDefault();
                if (next != null) Steer(next, into(next));
            }
            // Steering is applied before the frame so that the frame processes the touch.
            EngineHost.Frame();
            if (Game.current == null) continue;
            var zone = Game.current.CurrentZone;
            // Keys carry a line, passage or zone prefix, with "zone -" when there is no current
            // zone. Only the first time for each key is kept.
            foreach (var key in Lines().Select(l => "line " + l)
                .Concat(new[] { "passage " + Passage, "zone " + (zone == null ? "-" : zone.name) }))
                if (!seen.ContainsKey(key)) seen[key] = Time.time;
        }
        // Returns even if the condition never held, so callers assert the passage themselves.
        return seen;
    }

    static void AssertAt(float expected, float actual)
    {
        Assert.InRange(actual, expected - 0.01f, expected + Late);
    }

    [Fact]
    public void NewGame_PlaysTheIntroLinesInOrder_ThenContinuesToTutorial1()
    {
        // Waits, presses headphones, then starts a new game from the menu.
        Run("wait 1.5", "press headphones", "wait 1.5", "press button-new");
        Watch(3, () => Lines().Contains("intro-1"));
        // Timing is measured from the frame on which intro-1 was first seen playing.
        var start = Time.time;
        Assert.Equal("intro", Passage);
        Assert.Equal("idle", Player.current.CurrentSoundSet.Name);
        Assert.Equal(GameState.Idle, Game.current.GameState);

        var seen = Watch(20, () => Lines().Contains("tutorial1"));
        // intro-2 must start when intro-1's clip length has elapsed.
        AssertAt(start + Scenes.Dialogs["intro-1"], seen["line intro-2"]);
        Assert.Equal("tutorial1", Passage);
        Assert.Equal("drive", Player.current.CurrentSoundSet.Name);
        Assert.Equal(GameState.Driving, Game.current.GameState);
        // "continue" is followed once the last line has ended, not over it.
        AssertAt(seen["line intro-2"] + Scenes.Dialogs["intro-2"], seen["passage tutorial1"]);
        Assert.Equal(new[] { "tutorial1" }, Lines());
        Assert.Empty(Errors);
    }

    [Fact]
    public void Events_WaitForTheLatestEnd_WaitAddsAfterIt_DelayWithoutWaitCountsFromDequeue()
    {
        // The game scene is rebuilt with ExtraLines attached before StartAt, so the extra cue
        // takes part in tutorial-end.
        EngineHost.RegisterScene("game", () =>
        {
            Scenes.BuildGame();
            GameObject.Find("game/story").AddComponent<ExtraLines>();
        });
        StartAt("tutorial-end");
        var line = Game.current.StoryManager.DialogChannelPool.GetComponentsInChildren<AudioSource>().Single(a => a.isPlaying);
        Assert.Equal("tutorial-end", line.clip.name);
        // Subtracting the playback position gives the moment the clip actually began, even if
        // frames have already run.
        var start = Time.time - line.time;

        var seen = Watch(20, () => Passage == "cars-1");
        // Timeline under test: the window zone starts when the tutorial-end line ends, icecream
        // starts window-up length plus 1 s later, gps 1 s after that, and cars-1 when gps ends.
        AssertAt(start + Scenes.Dialogs["tutorial-end"], seen["zone window"]);
        var windowUp = Game.current.Zones.OfType<WindowZone>().Single().sfxWindowUp.length;
        AssertAt(seen["zone window"] + windowUp + 1f, seen["line icecream"]);
        AssertAt(seen["line icecream"] + 1f, seen["line gps"]);
        AssertAt(seen["line gps"] + Scenes.Dialogs["gps"], seen["passage cars-1"]);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Link_DropsTheEventsThatTheOldPassageHadNotReached()
    {
        StartAt("tutorial-end"); // its line plays; the window and the wait are queued
        Game.current.StoryManager.Story.DoLink("continue");
        // After the link only the zone exit and enter events are queued; the tutorial-end window
        // and wait events are gone.
        Assert.Equal(new[] { typeof(ZoneExitEvent), typeof(ZoneEnterEvent) }, Game.current.StoryManager.StoryEvents.Select(e => e.GetType()));
        Assert.Empty(Errors);
    }

    [Fact]
    public void Skip_DropsTheRestOfTheIntro_AndFollowsTheSkipLink()
    {
        NewGame();
        Run("wait 2");
        // The skip flag is shown while the intro lines play.
        Assert.Equal(true, InGame["dialog-skip"]);
        Run("press skip");
        var skipped = Time.time;
        // Skipping stops the playing lines at once and hides the skip control.
        Assert.Empty(Lines());
        Assert.Equal(false, InGame["dialog-skip"]);

        var seen = Watch(10, () => Lines().Contains("tutorial-end"));
        // The skip link is followed SkipDelay after the press, with no passage in between.
        AssertAt(skipped + Game.current.StoryManager.SkipDelay, seen["passage tutorial-end"]);
        Assert.False(seen.ContainsKey("line intro-2"));
        Assert.Equal(new[] { "intro", "tutorial-end" }, History());
        Assert.Empty(Errors);
    }

    [Fact]
    public void TutorialCars_HitFails_PassSucceeds_HintShowsTheSideThenHides()
    {
        StartAt("tutorial1");
        // The hint parameter holds the side cast to int.
        Assert.Equal((int)Side.Left, InGame["tutorial-hold"]);
        // A hit repeats tutorial1 and counts one hit. By tutorial-end, Hits is 0 again.
        Meet(true);
        Assert.Equal(new[] { "tutorial1", "tutorial1" }, History());
        Assert.Equal(1, Game.current.Hits);
        Meet(false);
        Assert.Equal("tutorial2", Passage);
        Assert.Equal((int)Side.Right, InGame["tutorial-hold"]);
        Meet(false);
        Meet(false);
        Assert.Equal(new[] { "tutorial1", "tutorial1", "tutorial2", "tutorial3", "tutorial-end" }, History());
        Assert.Equal((int)Side.Center, InGame["tutorial-hold"]);
        Assert.Equal(0, Game.current.Hits);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TutorialCar_HitThatCrashes_FollowsCrash()
    {
        StartAt("tutorial1");
        // With MaxHits at 1, the first hit crashes.
        Game.current.MaxHits = 1;
        Meet(true);
        Assert.Equal("tutorial-crash", Passage);
        Assert.Equal(GameState.Crashed, Game.current.GameState);
        Assert.Equal(new[] { "tutorial-crash" }, Lines());
        Assert.Empty(Errors);
    }

    [Fact]
    public void Icecream_PassFails_HeadOnHitSucceeds_SecondChanceHoldsCarsUntilItsExit()
    {
        StartAt("icecream");
        // Passing the icecream car repeats the passage. Hitting it head-on moves on.
        Meet(false);
        Assert.Equal(new[] { "icecream", "icecream" }, History());
        Steer(Newest(), true);
        Watch(20, () => Passage == "cars-3_icecream");
        Assert.Equal("cars-3_icecream", Passage);

        // A car spawned during cars-3_icecream must not resume the cars. One spawned after
        // town-tutorial must.
        var second = Game.current.GenerateCar(Scenes.IcecreamCar);
        Assert.False(second.GetComponent<Icecream>().ResumeCars);
        Steer(second, true);
        Watch(20, () => Passage == "town-tutorial");
        Assert.Equal("town-tutorial", Passage);
        Assert.True(Game.current.GenerateCar(Scenes.IcecreamCar).GetComponent<Icecream>().ResumeCars);
        Assert.Equal(0, Game.current.Hits);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Town_PedestrianHitCounts_GpsCarGoneWhileDriving_GoesOnToTheSea()
    {
        StartAt("town-tutorial");
        // Steers into pedestrian cars only while there are no hits yet, so exactly one pedestrian
        // is hit and every other car is avoided.
        var seen = Watch(80, () => Passage == "sea-sinking-intro", c => c.Prefab == Scenes.PedestrianCar && Game.current.Hits == 0);
        Assert.Equal(1, Game.current.StoryManager.Story.Vars.pedestriansKilled);
        Assert.True(seen.ContainsKey("line gps-pedestrians"));
        Assert.Equal("sea-sinking-intro", Passage);
        Assert.Empty(Errors);
    }

    [Fact]
    public void SeaHorses_AllCollectedRise_ThenTheEnding()
    {
        StartAt("sea-sinking-intro");
        // Lowering the total to 2 lets the seahorse run finish within the 80 seconds, steering
        // into seahorse cars only.
        Game.current.StoryManager.SeaHorsesTotal = 2;
        var seen = Watch(80, () => Passage == "ending", c => c.GetComponent<Seahorse>() != null);
        Assert.True(seen.ContainsKey("passage sea-rise"));
        Run("wait 0.5");
        var game = Game.current;
        // The ending text fills in distance, points and a plural "s" that is dropped when Points
        // is 1.
        Assert.Equal(string.Format(game.TextTemplateEnding, game.Distance, game.Points, game.Points == 1 ? "" : "s"), App.current.uiCrashText.text);
        Assert.Equal("END", App.current.uiInGameButtonQuit.GetComponentInChildren<Text>().text);
        Assert.False(App.current.uiInGameButtonContinue.gameObject.activeSelf);
        Assert.Equal(true, InGame["ending"]);
        Assert.Empty(Errors);
    }

    [Fact]
    public void SeaAmbientPastSinkingTime_Sinks_ThenCrashes()
    {
        StartAt("sea-sinking");
        // A 12 s sinking time fits inside the 30 s watch, during which every car is avoided.
        Game.current.StoryManager.SeaSinkingTime = 12f;
        Watch(30, () => Passage == "sea-sunk", c => false);
        Run("wait 0.5");
        Assert.Equal("sea-sunk", Passage);
        Assert.Equal(GameState.Crashed, Game.current.GameState);
        Assert.True(App.current.uiInGameButtonContinue.gameObject.activeSelf);
        Assert.Empty(Errors);
    }

    [Fact]
    public void CheckpointAndSavepoint_SavedOnTags_KeptAcrossRuns_ContinueStartsAtTheSavepoint()
    {
        StartAt("tutorial1");
        // tutorial1 sets only the checkpoint, and no savepoint exists yet.
        Assert.Equal("tutorial1", PlayerPrefs.GetString("story-checkpoint"));
        Assert.False(PlayerPrefs.HasKey("story-savepoint"));
        Assert.False(App.current.uiDashboard.parameters.ContainsKey("checkpoint"));
        Run("press quit", "wait 0.5");
        // Run returns text starting with "error" when the command fails, here because there is
        // nothing to continue.
        Assert.StartsWith("error", Run("press button-continue"));

        // Ten taps open the level list. The choose index is one-based.
        for (int i = 0; i < 10; i++) Run("press button-level-select");
        Run("choose " + (Array.IndexOf(Scenes.LevelSelectPassages, "tutorial-end") + 1), "wait 1");
        Assert.Equal("tutorial-end", PlayerPrefs.GetString("story-savepoint"));
        Assert.Equal("trigger", App.current.uiDashboard.parameters["checkpoint"]);
        Run("press quit", "wait 0.5");
        // An empty result means every command succeeded.
        Assert.Equal("", Run("press button-continue", "wait 1"));
        Assert.Equal("tutorial-end", Passage);

        // Restarting the engine checks that PlayerPrefs survive a new run. Error listening has to
        // be set up again.
        EngineHost.Quit();
        Scenes.Start(Folder);
        ListenForErrors();
        Run("wait 1.5", "press headphones", "wait 1.5", "press button-continue", "wait 1");
        Assert.Equal(new[] { "tutorial-end" }, History());
        Assert.Equal("tutorial1", PlayerPrefs.GetString("story-checkpoint"));
        // After continuing, no line plays until SavepointStartDelay has passed.
        Assert.Empty(Lines());
        Run("wait " + Game.current.StoryManager.SavepointStartDelay);
        Assert.Equal(new[] { "tutorial-end" }, Lines());
        Assert.Empty(Errors);
    }

    [Fact]
    public void LevelSelect_TenTapsShowTheList_ChoosingStartsThere()
    {
        Run("wait 1.5", "press headphones", "wait 1.5");
        // Nine taps are not enough, so choosing still fails.
        for (int i = 0; i < 9; i++) Run("press button-level-select");
        var icecream = "choose " + (Array.IndexOf(Scenes.LevelSelectPassages, "icecream") + 1);
        Assert.StartsWith("error", Run(icecream));
        Run("press button-level-select");
        // A further press after the list opens also reports an error, yet choosing works.
        Assert.StartsWith("error", Run("press button-level-select"));
        Assert.Equal("", Run(icecream, "wait 1"));
        Assert.Equal(new[] { "icecream" }, History());
        Assert.Equal("drive", Player.current.CurrentSoundSet.Name);
        Assert.Empty(Errors);
    }
}
