/*
 * Runs a session of the car-dodging game: it spawns cars on a timer, tallies points, hits and
 * distance, and moves through driving, hit, crash and cutscene states. Awake sets Game.current so
 * that cars and other code can reach it statically. Start loads active zones, resets counters,
 * enables the wave Animator and starts CarSequence. CarSequence generates cars from weighted
 * groups filtered by approach time. Cars report back through RegisterHit and RegisterPoints, and
 * Update turns the resulting states into crash handling, the one-frame Hit state and pausing of
 * the wave animation. Waves and zones are driven from outside through WaveStart, WaveHasEnded and
 * the Zone methods.
 */
using UnityEngine;
using System.Collections;
using System;
using UnityEngine.Audio;
using System.Linq;
using UnityEngine.Serialization;

[ExecuteInEditMode]
public class Game : MonoBehaviour
{
    public bool GodMode;
    public Transform CarContainer;
    /// <summary>
    /// The delay between spawned cars is the product of this and the two modifiers below, e.g. 5 ×
    /// 0.8 × 1.5 = 6 s.
    /// </summary>
    public float CarFrequency = 5f;
    public float CarFreqModifier = 1f;
    public float CarFreqGlobalModifier = 1f;
    /// <summary>
    /// Target time from spawn to arrival; each car buffers for whatever its ApproachTime leaves of
    /// it.
    /// </summary>
    public float CarBufferTime = 5f;
    /// <summary>
    /// Bounds on prefab ApproachTime; x and y may be given in either order.
    /// </summary>
    public Vector2 CarApproachTime;
    public bool PauseCars;
    public CarGroup[] DefaultCarGroups;
    public AudioMixer Mixer;
    public AudioMixerSnapshot DefaultMixerSnapshot;
    /// <summary>
    /// Seconds after a hit during which spawning stops, hits are ignored and passes earn no points.
    /// </summary>
    public float HitPauseTime = 3f;
    public int MaxHits = 3;
    /// <summary>
    /// Each multiple of this many points removes one hit, if any hits have been taken.
    /// </summary>
    public int PointsPerLife = 20;

    [FormerlySerializedAs("sfxLifeSound")]
    public AudioSource LifeSfxChannel;
    public float CrashVibrateDelay = 0.2f;

    public AudioChannelPool CarSfxPool;

    /// <summary>
    /// Groups that spawning draws from; reset to DefaultCarGroups in Awake and at every wave end.
    /// </summary>
    public CarGroup[] CarGroups { get; set; }

    public event Action OnWaveEnded;
    public bool WaveIsStarting { get; set; }


    public StoryManager StoryManager { get; private set; }

    public Zone[] Zones { get; private set; }
    public Zone CurrentZone { get; private set; }

    public int Points { get; private set; }
    public float Distance { get; private set; }

    public int Hits { get; set; }

    public Side HitSide { get; private set; }
    public float HitTime { get; private set; }
    /// <summary>
    /// With HitTime 10 and HitPauseTime 3 the pause lasts until 13 s; with no hits it is always
    /// false.
    /// </summary>
    public bool IsHitPaused { get { return Hits > 0 && (Time.time - current.HitTime) < current.HitPauseTime; } }

    public static Game current { get; private set; }

    public string TextTemplateCrash;
    public string TextTemplateEnding;

    public string GameOverTextTemplate { get; set; }
    public bool GameOverCrash { get; set; }

    public event Action OnStateChanged;
    public event Action<Car> OnCarGenerated;

    public GameState GameState
    {
        get { return _gameState; }
        private set
        {
            // Only a real change raises OnStateChanged, so setting the same state again is silent.
            var changed = value != _gameState;
            _gameState = value;
            if (changed && OnStateChanged != null)
                OnStateChanged();
        }
    }

    public string[] Waves;
    public const string WaveSkipSwitch = "WaveSkipSwitch";
    private Animator _wavesController;
    private GameState _gameState;
    /// <summary>
    /// Next points total that can restore a life; it is recomputed on every scored pass.
    /// </summary>
    private int _pointsLifeMilestone;

    void Awake()
    {
        current = this;

        _wavesController = GetComponent<Animator>();
        // Kept off until Start so that waves don't run before zones and counters are set.
        _wavesController.enabled = false;

        StoryManager = GetComponentInChildren<StoryManager>();

        CarGroups = DefaultCarGroups;

        DefaultMixerSnapshot.TransitionTo(0);
    }

    void OnDestroy()
    {
        DefaultMixerSnapshot.TransitionTo(0);
    }

    void Start()
    {
        // If when running the game editor mode, without App, we need to add an audiolistener
        if (App.current == null)
            gameObject.AddComponent<AudioListener>();

        // Needs a GameObject named zones; inactive zones are left out, so ZoneEnter can't find
        // them.
        Zones = GameObject.Find("zones").GetComponentsInChildren<Zone>().Where(zone => zone.gameObject.activeSelf).ToArray();
        Points = 0;
        Distance = 0;
        Hits = 0;

        GameOverCrash = true;
        GameOverTextTemplate = TextTemplateCrash;

        _pointsLifeMilestone = PointsPerLife;

        _wavesController.enabled = true;
        StoryManager.BeginStory();

        StartCoroutine("CarSequence");
    }

    void Update()
    {
        if (App.current != null && App.current.IsPaused)
            return;

        if (GameState == GameState.Crashed)
        {
            // After a crash only Space does anything, restarting from the checkpoint when App
            // exists.
            if (App.current != null && Input.GetKeyDown(KeyCode.Space))
                App.current.GameStart(StoryContinueType.Checkpoint);
            return;
        }
        else if (GameState == GameState.Crashing)
        {
            // This block ends by switching to Crashed, so the crash handling runs in a single
            // frame.
            StopCoroutine("CarSequence");
            _wavesController.enabled = false;

            if (CurrentZone != null)
                CurrentZone.Crash();

            if (App.current != null)
                App.current.Vibrate(CrashVibrateDelay);
            GameState = GameState.Crashed;

            if (App.current != null)
                App.current.GameOverMenu();

            return;
        }

        // Speed is divided by 3600 and scaled by the frame time, so a per-hour rate adds its share
        // for each frame.
        Distance += (Player.current.Speed / 3600f) * Time.deltaTime;

        // Hit lasts one Update; Car.Drive reads it in the same frame that RegisterHit set it.
        if (GameState == GameState.Hit)
            GameState = GameState.Driving;

        // Freezing the wave Animator pauses wave timing while cars are paused or a hit pause is
        // running.
        _wavesController.speed = (PauseCars || IsHitPaused) ? 0 : 1;
    }

    public void RegisterHit(Car car, Side hitSide, int hits = 1)
    {
        HitSide = hitSide;
        HitTime = Time.time;
        Hits += hits;
        // Removes every other car, so only the car that hit stays.
        DestroyAllCars(car);

        // Hits add up in any state, but the state only changes while Driving; reaching MaxHits
        // crashes the game.
        if (GameState == GameState.Driving)
        {
            if (Hits >= MaxHits)
                GameState = GameState.Crashing;
            else
                GameState = GameState.Hit;
        }
    }

    public void RegisterPoints(int points)
    {
        if (GameState == GameState.Driving)
        {
            Points += points;

            // E.g. PointsPerLife 20 and 1 hit: reaching 20 points plays the life sound and drops
            // Hits to 0.
            if (current.Hits > 0 && Points >= _pointsLifeMilestone)
            {
                LifeSfxChannel.PlayOneShot(LifeSfxChannel.clip);

                current.Hits--;
            }

            // The milestone is the next multiple above Points, e.g. 27 points gives 40, so it also
            // advances when no hit was removed.
            _pointsLifeMilestone = (Mathf.FloorToInt(Points / (float)PointsPerLife) + 1) * PointsPerLife;
        }
    }

    IEnumerator CarSequence()
    {
        while (true)
        {
            // Holds spawning while cars are paused, a hit pause runs, a wave is starting or the
            // app is paused.
            while (PauseCars || IsHitPaused || WaveIsStarting || (App.current != null && App.current.IsPaused))
                yield return null;

            var car = GenerateCar();

            // The modifiers scale the base delay, which is clamped at zero.
            var frequency = Mathf.Max(CarFrequency * CarFreqModifier * CarFreqGlobalModifier, 0f);

            // A failed spawn tries again next frame instead of waiting the full delay.
            if (car != null)
                yield return new WaitForSeconds(frequency);
            else
                yield return null;
        }
    }

    public Car GenerateCar(Car carPrefab, Side side)
    {
        // random side if none defined
        if (side == Side.Center)
        {
            side = UnityEngine.Random.Range(0, 2) == 0 ? Side.Left : Side.Right;
        }

        // CarBufferTime 5 and ApproachTime 2 give 3 s of buffering, so the car arrives 5 s after
        // spawning; approach times of 5 or more give no buffer.
        var buffer = Mathf.Max(CarBufferTime - carPrefab.ApproachTime, 0);

        // Awake runs inside Instantiate; the fields set below are in place before Start begins
        // Drive.
        var car = UnityEngine.Object.Instantiate(
                      carPrefab,
                      CarContainer.transform.position,
                      CarContainer.transform.rotation
                  );

        car.transform.parent = CarContainer;
        car.Side = side;
        // The name shows the side and the expected arrival time.
        car.name = carPrefab.name + string.Format(" on {1} @ {0:0.0}", (Time.time + buffer + car.ApproachTime), side);
        car.BufferTime = buffer;
        car.Prefab = carPrefab;

        if (OnCarGenerated != null)
            OnCarGenerated(car);

        return car;
    }

    public Car GenerateCar(Car[] prefabs, Side side)
    {
        // Keeps only prefabs whose ApproachTime lies within CarApproachTime, bounds included.
        var cars = prefabs.Where(c => c.ApproachTime >= Mathf.Min(CarApproachTime.x, CarApproachTime.y) && c.ApproachTime <= Mathf.Max(CarApproachTime.x, CarApproachTime.y)).ToArray();

        Car car = null;

        if (cars.Length > 0)
        {
            var prefab = cars[UnityEngine.Random.Range(0, cars.Length)];
            car = GenerateCar(prefab, side);
        }
        else
            Debug.LogWarning("Can't generate car - no valid cars in prefab list.");

        return car;
    }

    public Car GenerateCar(Side side = Side.Center)
    {
        CarGroup[] groups = null;

        // Keeps the groups that have at least one prefab in the approach-time range.
        if (CarGroups.Length > 0)
        {
            groups = CarGroups.Where(g => g.Prefabs.Any(c => c.ApproachTime >= Mathf.Min(CarApproachTime.x, CarApproachTime.y) && c.ApproachTime <= Mathf.Max(CarApproachTime.x, CarApproachTime.y))).ToArray();
        }

        if (groups == null || groups.Length == 0)
        {
            Debug.LogWarning("Can't generate car - no valid car groups available.");
            return null;
        }

        var weight = groups.Sum(gr => gr.Weight);
        var rand = UnityEngine.Random.Range(0, weight);
        var cumul = 0f;
        Car[] prefabs = null;

        for (int i = 0; i < groups.Length; ++i)
        {
            var group = groups[i];
            // Group i covers [cumul, cumul + Weight): weights 1 and 3 give a total of 4, and a
            // draw of 2.5 misses [0,1) and lands in [1,4). Zero-weight groups are never chosen.
            if (rand >= cumul && rand < cumul + group.Weight)
            {
                prefabs = group.Prefabs;
                break;
            }
            else
                cumul += group.Weight;
        }

        if (prefabs == null || prefabs.Length == 0)
        {
            Debug.LogWarning("Can't generate car - no prefabs found in car group.");
            return null;
        }

        // The prefab list is filtered again, since a chosen group may also hold prefabs out of
        // range.
        return GenerateCar(prefabs, side);
    }

    public Car GenerateCar(Car carPrefab)
    {
        return GenerateCar(carPrefab, Side.Center);
    }

    internal void DestroyAllCars(Car except = null)
    {
        // Destroy takes effect at frame end, so the children keep their places during the index
        // walk.
        for (int i = 0; i < CarContainer.childCount; ++i)
        {
            var car = CarContainer.GetChild(i);
            if (except == null || car != except.transform)
                UnityEngine.Object.Destroy(car.gameObject);
        }
    }

    internal Car GetClosestCar()
    {
        Car closest = null;
        float bestTime = float.MaxValue;

        for (int i = 0; i < CarContainer.childCount; ++i)
        {
            var car = CarContainer.GetChild(i).GetComponent<Car>();

            // Only cars still approaching with time left count; the smallest remaining time wins,
            // and null means none qualified.
            if (car.State != CarState.Approaching)
                continue;

            var remaining = car.ApproachStartTime + car.ApproachTime - Time.time;

            if (remaining > 0 && remaining < bestTime)
            {
                closest = car;
                bestTime = remaining;
            }
        }

        return closest;
    }

    internal Car GetFurthestCar()
    {
        Car furthest = null;
        float bestTime = float.MinValue;

        for (int i = 0; i < CarContainer.childCount; ++i)
        {
            var car = CarContainer.GetChild(i).GetComponent<Car>();

            // Same filter as GetClosestCar, but the largest remaining time wins.
            if (car.State != CarState.Approaching)
                continue;

            var remaining = car.ApproachStartTime + car.ApproachTime - Time.time;

            if (remaining > 0 && remaining > bestTime)
            {
                furthest = car;
                bestTime = remaining;
            }
        }

        return furthest;
    }

    internal void WaveHasEnded(bool notify = true)
    {
        CarGroups = DefaultCarGroups;
        // Cars stay paused after a wave until something clears PauseCars.
        PauseCars = true;

        // Without listeners no wait starts.
        if (OnWaveEnded == null)
            return;

        StartCoroutine(WaveWaitForCars(notify));
    }

    IEnumerator WaveWaitForCars(bool notify)
    {
        while (CarContainer.childCount > 0) yield return null;
        // Notifies only after every car is gone, and only if the game is still Driving.
        if (notify && GameState == GameState.Driving)
            OnWaveEnded();
    }

    public void WaveStart(string prefix = null)
    {
        // CarSequence stays blocked while this is true; it is not cleared here.
        WaveIsStarting = true;

        // A null prefix uses all waves; otherwise only names starting with it, falling back to the
        // default state when none match.
        var waves = prefix == null ? Waves : Waves.Where(wv => wv.StartsWith(prefix)).ToArray();
        string wave;

        if (waves.Length == 0)
        {
            wave = "default";
            Debug.LogWarningFormat("No waves found with the prefix '{0}'", prefix);
        }
        else
        {
            wave = waves[UnityEngine.Random.Range(0, waves.Length)];
        }

        // Clears the flag that WaveForceEnd sets, then restarts the chosen state from its
        // beginning on layer 0.
        _wavesController.SetBool(Game.WaveSkipSwitch, false);
        _wavesController.Play(wave, 0, 0f);
    }

    public void WaveForceEnd()
    {
        _wavesController.SetBool(Game.WaveSkipSwitch, true);
    }

    public float ZoneEnter(string name)
    {
        // Entering while another zone is active is an error and returns 0.
        if (CurrentZone != null)
        {
            Debug.LogErrorFormat("Can't enter zone '{0}' because a different zone is still active.", name);
            return 0;
        }

        CurrentZone = Zones.Where(zone => zone.name == name).FirstOrDefault();

        if (CurrentZone == null)
        {
            Debug.LogErrorFormat("Can't find zone '{0}'", name);
            return 0;
        }

        return CurrentZone.Enter();
    }

    public float ZoneContinue(string name)
    {
        // Unlike ZoneEnter, an active zone makes this a silent no-op that returns 0.
        if (CurrentZone != null)
            return 0;

        CurrentZone = Zones.Where(zone => zone.name == name).FirstOrDefault();

        if (CurrentZone == null)
        {
            Debug.LogErrorFormat("Can't find zone '{0}'", name);
            return 0;
        }

        return CurrentZone.Continue();
    }

    public float ZoneExit()
    {
        var time = 0f;

        if (CurrentZone != null)
            time = CurrentZone.Exit();

        // Cleared even when no zone was active, so the next ZoneEnter can proceed.
        CurrentZone = null;

        return time;
    }

	public void CutsceneEnter()
	{
		// Cutscenes can start only from Driving, and CutsceneExit always returns to Driving.
		if (GameState == GameState.Driving)
		{
			GameState = GameState.Cutscene;
		}
		else
		{
			Debug.LogError("Cutscene mode can only be entered while Game is in Driving state");
		}
	}

	public void CutsceneExit()
	{
		if (GameState != GameState.Cutscene)
		{
			Debug.LogError("Not currently in cutscene mode");
			return;
		}

		GameState = GameState.Driving;
	}
}
