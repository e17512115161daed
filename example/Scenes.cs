// The host's scenes, built in code as Unity would load them from scene files: the shared assets
// (placeholder clips, the mixer, car prefabs, dialog resources), the "app" scene (App, Player, input,
// cameras, UI) and the "game" scene (Game with its waves, the story, the zones).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// Builds in code the objects the host would otherwise load from scene files. `Start` resets the
/// host, sets touch support, calls `Register` and loads "app". `Register` creates the mixer, its
/// snapshots and groups, the dialog clip resources and the car prefabs. It then registers
/// `BuildApp` and `BuildGame` as the builders of the "app" and "game" scenes, and both builders
/// read those shared statics, so `Register` has to come first. Audio clips are silent placeholders
/// cached by name in `_clips`, so every use of a name shares one clip.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// These are appended after the placeholder option, so the passage at index i here is dropdown
    /// option i + 1.
    /// </summary>
    public static readonly string[] LevelSelectPassages =
        { "intro", "tutorial1", "tutorial-end", "icecream", "town-tutorial", "sea-sinking-intro", "sea-sinking" };
    /// <summary>
    /// `Register` adds each of these to the mixer with the value 0, and `Commands.Show` prints
    /// their current values.
    /// </summary>
    public static readonly string[] MixerParameters = { "DriveAmbVolume", "EngineVolume", "MusicVolume" };
    /// <summary>
    /// `BuildApp` places the lives container at this anchored position, and `Commands.Show` reports
    /// the offset from it.
    /// </summary>
    public static readonly Vector2 LivesRest = new Vector2(0f, 200f);
    /// <summary>
    /// Each entry maps a dialog name to a clip length in seconds and is registered as the resource
    /// "sounds/dialog/&lt;name&gt;". For example, "intro-1" becomes a 7 s clip of 308700 samples.
    /// </summary>
    public static readonly Dictionary<string, float> Dialogs = new Dictionary<string, float>
    {
        { "intro-1", 7f }, { "intro-2", 5f }, { "tutorial1", 3f }, { "tutorial2", 3f }, { "tutorial3", 3f },
        { "tutorial-crash", 4f }, { "tutorial-end", 5f }, { "icecream", 4f }, { "gps", 4f },
        { "gps-pedestrians", 5f }, { "sea-intro", 6f }, { "sea-rise", 5f },
    };

    /// <summary>
    /// These are set by `Register` and `BuildPrefabs` and stay null until `Register` runs.
    /// </summary>
    public static AudioMixer Mixer { get; private set; }
    public static Car[] PlainCars { get; private set; }
    public static Car[] TutorialCars { get; private set; }
    public static Car IcecreamCar { get; private set; }
    public static Car BonusCar { get; private set; }
    public static Car SeahorseCar { get; private set; }
    public static Car GpsCar { get; private set; }
    public static Car PedestrianCar { get; private set; }

    /// <summary>
    /// `Register` creates these dictionaries again on every call, so a second call builds a fresh
    /// mixer, snapshots, groups and clips.
    /// </summary>
    static Dictionary<string, AudioClip> _clips;
    static Dictionary<string, AudioMixerSnapshot> _snapshots;
    static Dictionary<string, AudioMixerGroup> _groups;

    /// <summary>
    /// `Register` has to run before `LoadScene`, because loading "app" needs the registered builder
    /// and `BuildApp` reads the clips, groups and prefabs. Touch support is set before any input is
    /// handled.
    /// </summary>
    public static void Start(string folder, bool touchSupported = true)
    {
        EngineHost.Reset(folder);
        Input.touchSupported = touchSupported;
        Register();
        EngineHost.LoadScene("app");
    }

    public static void Register()
    {
        _clips = new Dictionary<string, AudioClip>();
        Mixer = new AudioMixer("main");
        foreach (var parameter in MixerParameters) Mixer.AddParameter(parameter, 0f);
        _snapshots = new[] { "default", "tunnel", "window", "rain", "music", "dirt", "sea", "town", "radio" }
            .ToDictionary(n => n, n => new AudioMixerSnapshot(Mixer, n));
        _groups = new[] { "engine", "ambience", "damage", "tires", "steering-wheel", "dialog", "cars" }
            .ToDictionary(n => n, n => new AudioMixerGroup(Mixer, n));
        // These clips go through `Clip`, so they are cached alongside the scene clips.
        foreach (var dialog in Dialogs) EngineHost.RegisterResource("sounds/dialog/" + dialog.Key, Clip(dialog.Key, dialog.Value));
        // The prefabs are built before the scene builders are registered, because `BuildGame` and
        // `BuildApp` refer to them.
        BuildPrefabs();
        EngineHost.RegisterScene("app", BuildApp);
        EngineHost.RegisterScene("game", BuildGame);
    }

    // ---- assets

    static AudioClip Clip(string name, float seconds)
    {
        // The first request for a name creates a mono, non-streamed 44100 Hz clip of seconds ×
        // 44100 samples, truncated: 1.5 s gives 66150 samples. Later requests return that same
        // clip whatever length they ask for, as with "engine-rev" or "gps-turn-right".
        AudioClip clip;
        if (!_clips.TryGetValue(name, out clip))
            _clips[name] = clip = AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
        return clip;
    }

    static AudioClipStereo Stereo(string name, float seconds)
    {
        // A stereo clip is two cached mono clips with "-L" and "-R" added to the name.
        return new AudioClipStereo { L = Clip(name + "-L", seconds), R = Clip(name + "-R", seconds) };
    }

    static AudioTransition ClipT(AudioClip clip, float inTime = 0f, float outTime = 0f, FadeType fade = FadeType.Both)
    {
        // By default both ends use no time and `FadeType.Both`.
        return new AudioTransition { TransitionType = AudioTransitionType.Clip, ClipTransition = new ClipTransitionData
            { TransitionClips = new[] { clip }, InTime = inTime, OutTime = outTime, InFade = fade, OutFade = fade } };
    }

    static AudioTransition StereoT(AudioClipStereo clip, float inTime, float outTime, FadeType fade)
    {
        return new AudioTransition { TransitionType = AudioTransitionType.Clip, ClipTransition = new ClipTransitionData
            { TransitionClipsStereo = new[] { clip }, InTime = inTime, OutTime = outTime, InFade = fade, OutFade = fade } };
    }

    static AudioTransition CurveT(CurveTransitionTarget target, string parameter, float end, float duration, Vector2 range)
    {
        // Each curve transition has a single curve that stays at 1 from time 0 to 1. The target,
        // the end value, the duration and the range come from the caller.
        return new AudioTransition { TransitionType = AudioTransitionType.Curve, CurveTransitions = new[] { new CurveTransitionData
        {
            TransitionTarget = target, ParamName = parameter, EndValue = end, Duration = duration, Range = range,
            Curves = new[] { AnimationCurve.Linear(0f, 1f, 1f, 1f) },
        } } };
    }

    static AudioTransition Pitch(float end, float duration)
    {
        // Pitch curves are bounded to the range 0.5 to 2.
        return CurveT(CurveTransitionTarget.Pitch, null, end, duration, new Vector2(0.5f, 2f));
    }

    static AudioTransition MixerCurve(string parameter, float end, float duration)
    {
        // Mixer curves use -80 to 0, the span of a Unity mixer volume in decibels.
        return CurveT(CurveTransitionTarget.MixerParameter, parameter, end, duration, new Vector2(-80f, 0f));
    }

    static PlayerSoundSet Set(string name, float speed, AudioClip engine, AudioClip ambience, params AudioClip[] damage)
    {
        // With no damage clips given, `params` makes `DamageLoops` an empty array, not null.
        return new PlayerSoundSet { Name = name, Speed = speed, EngineLoop = engine, DriveAmbienceLoop = ambience, DamageLoops = damage };
    }

    static TransitionSoundSet Trans(string name, AudioTransition engine, AudioTransition ambience = null,
        SpeedTransitionType speed = SpeedTransitionType.None, AnimationCurve curve = null, float start = 0f, float end = 0f)
    {
        // When no speed curve is passed, a linear 0 to 1 curve is used.
        return new TransitionSoundSet { Name = name, Engine = engine, DriveAmbience = ambience, SpeedTransition = speed,
            SpeedCurve = curve ?? AnimationCurve.Linear(0f, 0f, 1f, 1f), SpeedStart = start, SpeedEnd = end };
    }

    static Car CarPrefab(string name, float approach, string drive, string honk, string hit, bool registerHit, params Type[] extra)
    {
        // Each prefab root has a `Car` plus any extra component types. Under an "sfx" child it
        // gets three channels, "sfxDrive", "sfxHonk" and "sfxHit", and each channel holds an "L"
        // and an "R" source.
        var root = EngineHost.CreatePrefab(name, new[] { typeof(Car) }.Concat(extra).ToArray());
        var sfx = Obj("sfx", root);
        foreach (var channel in new[] { "sfxDrive", "sfxHonk", "sfxHit" })
        {
            var pair = Obj(channel, sfx);
            Source(pair, "L");
            Source(pair, "R");
        }
        var car = root.GetComponent<Car>();
        car.ApproachTime = approach;
        car.HitTimeSpan = 0.5f;
        car.RegisterHit = registerHit;
        // Honking is enabled only when a honk clip name is given, and a missing drive or honk name
        // gives an empty sound array.
        car.Honk = honk != null;
        // The drive clip outlasts the approach by 1.5 s: a sedan approaching in 2.5 s gets 4 s
        // drive clips.
        car.DriveSounds = drive == null ? new AudioClipStereo[0] : new[] { Stereo(drive, approach + 1.5f) };
        car.HonkSounds = honk == null ? new AudioClipStereo[0] : new[] { Stereo(honk, 1f) };
        car.HitSounds = new[] { Stereo(hit, 2f) };
        return car;
    }

    static void BuildPrefabs()
    {
        var truck = CarPrefab("truck", 5f, "car-truck", "horn-truck", "crash-truck", true);
        // The rattle effect uses the time vector (1, 2), plays through the "cars" mixer group,
        // pans, and stops on a hit or when the car is destroyed.
        truck.Effects = new[] { new CarSoundEffect { Time = new Vector2(1f, 2f), Sounds = new[] { Stereo("truck-rattle", 3f) },
            MixerGroup = _groups["cars"], ShouldPan = true, StopOnHit = true, StopOnDestroy = true } };
        PlainCars = new[]
        {
            CarPrefab("sedan", 2.5f, "car-sedan", "horn-sedan", "crash-sedan", true),
            CarPrefab("van", 3f, "car-van", "horn-van", "crash-van", true),
            truck,
        };
        // The tutorial cars reuse the sedan and van horn and crash names, so they share those
        // cached clips.
        TutorialCars = new[]
        {
            CarPrefab("tutorial-car-a", 5f, "car-tutorial-a", "horn-sedan", "crash-sedan", true),
            CarPrefab("tutorial-car-b", 5f, "car-tutorial-b", "horn-van", "crash-van", true),
        };

        // This car is created with `RegisterHit` false.
        IcecreamCar = CarPrefab("icecream", 5f, "icecream-van", "icecream-jingle", "icecream-hit", false, typeof(Icecream));
        // A fourth channel, "sfxBonus", with an 8 s clip, is added under the car's existing "sfx"
        // child.
        Source(IcecreamCar.transform.Find("sfx").gameObject, "sfxBonus", Clip("icecream-bonus", 8f));
        var ice = IcecreamCar.GetComponent<Icecream>();
        ice.IntroLength = 2f;
        ice.Vignette = 0.6f;
        ice.ChromaticAbberation = 20f;
        ice.ControllerGain = 1f;
        // Twirl and vignette share the same curve objects: 0 to 1 going in and 1 to 0 going out.
        ice.TwirlInAnim = ice.VignetteInAnim = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        ice.TwirlOutAnim = ice.VignetteOutAnim = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        // Chromatic aberration rises to 1 at the midpoint and falls back to 0, and camera size
        // peaks at 1.2 at the midpoint.
        ice.ChromaticAbberationAnim = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
        ice.CamSizeAnim = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.5f, 1.2f), new Keyframe(1f, 1f));
        // The hit transition has no engine part, only a whoosh on the ambience side with 0.3 s in
        // and 0.5 s out.
        ice.HitTransition = Trans("icecream-hit", null, ClipT(Clip("icecream-whoosh", 2f), 0.3f, 0.5f));

        BonusCar = CarPrefab("bonus", 5f, "bonus-hum", null, "bonus-pickup", false, typeof(GenericBonus));
        BonusCar.Points = 5;
        SeahorseCar = CarPrefab("seahorse", 5f, "seahorse-bubbles", null, "seahorse-pickup", false, typeof(Seahorse));
        SeahorseCar.Points = 3;
        PedestrianCar = CarPrefab("pedestrian", 5f, "footsteps", null, "pedestrian-hit", true);
        // The GPS car has no drive or honk sounds and approaches in 4 s.
        GpsCar = CarPrefab("gps", 4f, null, null, "gps-miss", true, typeof(GpsTurn));
        var turn = GpsCar.GetComponent<GpsTurn>();
        turn.sfxTurnLeft = new[] { Stereo("gps-turn-left", 4.5f) };
        turn.sfxTurnRight = new[] { Stereo("gps-turn-right", 4.5f) };
        // While a turn is active, the player gets a speed-30 sound set with a slow engine and no
        // ambience.
        turn.PlayerSoundSet = Set("gps", 30f, Clip("engine-slow", 4f), null);
    }

    // ---- scene objects

    static GameObject Obj(string name, GameObject parent, params Type[] components)
    {
        var go = new GameObject(name, components);
        // Without a parent, the object stays at the root of the scene.
        if (parent != null) go.transform.SetParent(parent.transform);
        return go;
    }

    static T Add<T>(GameObject parent, string name) where T : Component
    {
        return Obj(name, parent, typeof(T)).GetComponent<T>();
    }

    static AudioSource Source(GameObject parent, string name, AudioClip clip = null, bool loop = false, string group = null)
    {
        // A null name puts the source on the parent object itself, not on a new child. The tunnel,
        // window and music zones use this for their unnamed source.
        var source = name == null ? parent.AddComponent<AudioSource>() : Add<AudioSource>(parent, name);
        source.clip = clip;
        source.loop = loop;
        source.playOnAwake = false;
        // The group name must be a key of `_groups`, or the lookup throws.
        if (group != null) source.outputAudioMixerGroup = _groups[group];
        return source;
    }

    static AudioChannelPool Pool(GameObject parent, string name, bool stereo)
    {
        var pool = Add<AudioChannelPool>(parent, name);
        pool.Stereo = stereo;
        pool.Mixer = Mixer;
        return pool;
    }

    static GameObject UI(string name, GameObject parent, params Type[] components)
    {
        // `RectTransform` is listed first, ahead of the other components, so every UI object is
        // laid out as a rect.
        return Obj(name, parent, new[] { typeof(RectTransform) }.Concat(components).ToArray());
    }

    static Text Label(GameObject parent, string name, string text)
    {
        var label = UI(name, parent, typeof(Text)).GetComponent<Text>();
        label.text = text;
        return label;
    }

    static Button Button(GameObject parent, string name, Action onClick, string label = null)
    {
        var button = UI(name, parent, typeof(Button)).GetComponent<Button>();
        // The listener calls the given `Action`, so clicks, including `Commands.Press`, run the
        // app method passed in.
        button.onClick.AddListener(() => onClick());
        // The label is a child named "<button>-label".
        if (label != null) Label(button.gameObject, name + "-label", label);
        return button;
    }

    static RectTransform Rect(GameObject go, float x, float y, float width = 0f, float height = 0f)
    {
        // The cast requires an object built through `UI`, which gives it a `RectTransform`.
        var rect = (RectTransform)go.transform;
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    // ---- the "app" scene

    public static void BuildApp()
    {
        var root = Obj("app", null, typeof(App));
        var app = root.GetComponent<App>();

        var player = Add<Player>(root, "player");
        var sfx = Obj("sfx", player.gameObject);
        Source(sfx, "sfxDriveAmbLoop", null, true, "ambience");
        Source(sfx, "sfxEngineLoop", null, true, "engine");
        Source(sfx, "sfxDamageLoop", null, true, "damage");
        Source(sfx, "sfxCrash");
        Source(sfx, "sfxHeart", Clip("heartbeat", 1f), true);
        // Only the tire pool is stereo, and the other four pools are mono.
        foreach (var pool in new[] { "poolEngineTrans", "poolDriveAmbTrans", "poolSteeringWheel", "poolDamageTrans", "poolTires" })
            Pool(sfx, pool, pool == "poolTires");
        player.SteeringWheelMixerGroup = _groups["steering-wheel"];
        player.TiresMixerGroup = _groups["tires"];
        player.SkidSideVolumeMin = 0.4f;
        player.SkidSideVolumeMax = 1f;
        player.SkidBackVolumeMin = 0.2f;
        player.SkidBackVolumeMax = 0.7f;

        // The drive set runs at speed 80 with three damage loops.
        var drive = Set("drive", 80f, Clip("engine-drive", 4f), Clip("amb-road", 6f),
            Clip("damage-none", 2f), Clip("damage-light", 3f), Clip("damage-heavy", 3f));
        drive.Crash = Clip("crash", 4f);
        // The first `Damage` slot is an empty transition, followed by two hit clips with 0.2 s in
        // and 0.5 s out.
        drive.Hit = new TransitionSoundSet { Name = "hit", Damage = new[]
            { new AudioTransition(), ClipT(Clip("damage-hit-1", 1.5f), 0.2f, 0.5f), ClipT(Clip("damage-hit-2", 1.5f), 0.2f, 0.5f) } };
        // Steering to the side raises the pitch to 1.1 and lowers "DriveAmbVolume" to -6 over 0.6
        // s. Steering back restores 1 and 0 over 0.8 s.
        drive.SteerSide = Trans("steer-side", Pitch(1.1f, 0.6f), MixerCurve("DriveAmbVolume", -6f, 0.6f));
        drive.SteerSide.Tires = StereoT(Stereo("skid-side", 1f), 0f, 0.3f, FadeType.FadeTransition);
        drive.SteerSide.SteeringWheel = ClipT(Clip("wheel-side", 0.5f));
        drive.SteerBack = Trans("steer-back", Pitch(1f, 0.8f), MixerCurve("DriveAmbVolume", 0f, 0.8f));
        drive.SteerBack.Tires = StereoT(Stereo("skid-back", 0.8f), 0f, 0.3f, FadeType.FadeTransition);
        drive.SteerBack.SteeringWheel = ClipT(Clip("wheel-back", 0.5f));
        // The idle set has speed 0 and no ambience.
        player.DefaultSoundSets = new[] { Set("idle", 0f, Clip("engine-idle", 3f), null), drive };

        // Both transitions go to "drive". `toDrive` scales speed along a 0.5 to 1 curve and has no
        // `From`. `start` applies only from "idle" and sets speed from 0 to 80, the drive set's
        // speed.
        var toDrive = Trans("to-drive", ClipT(Clip("engine-rev", 1.5f), 0.3f, 0.3f), null,
            SpeedTransitionType.Relative, AnimationCurve.Linear(0f, 0.5f, 1f, 1f));
        var start = Trans("idle-drive", ClipT(Clip("engine-start", 3f), 0.5f, 0.5f), null, SpeedTransitionType.Absolute, null, 0f, 80f);
        toDrive.To = start.To = "drive";
        start.From = "idle";
        player.Transitions = new[] { toDrive, start };

        Add<TouchInput>(root, "input");
        Add<EventSystem>(root, "event-system");
        Add<Camera>(root, "camera-main").tag = "MainCamera";
        var dashCam = Obj("camera-dashboard", root, typeof(Camera), typeof(VignetteAndChromaticAberration), typeof(Twirl));
        // Both camera effects start disabled, which `Commands.Show` relies on to hide its effects
        // line.
        dashCam.GetComponent<VignetteAndChromaticAberration>().enabled = false;
        dashCam.GetComponent<Twirl>().enabled = false;
        app.camDashboard = dashCam.GetComponent<Camera>();

        var ui = UI("ui", root);
        app.uiHeadphones = Button(ui, "headphones", app.MainMenuFromSplash, "PLEASE USE HEADPHONES - tap to start").transform;

        var menu = UI("menu", ui, typeof(Animator));
        app.uiMenu = menu.GetComponent<Animator>();
        var buttons = UI("menu-buttons", menu);
        Button(buttons, "button-new", app.GameNew, "NEW GAME");
        Button(buttons, "button-continue", app.GameContinueFromSavepoint, "CONTINUE");
        Button(buttons, "button-credits", app.CreditsShow, "CREDITS");
        // The vibrate button is built without a label, and a label with an empty text is then
        // added under it as "button-vibrate-label".
        app.VibrateButtonText = Label(Button(buttons, "button-vibrate", app.VibrateToggle).gameObject, "button-vibrate-label", "");
        app.LevelSelectButton = Button(menu, "button-level-select", app.LevelSelectClick);
        app.LevelSelectMenu = UI("level-select", menu, typeof(Dropdown)).GetComponent<Dropdown>();
        // The placeholder becomes option 0, ahead of the passages.
        app.LevelSelectMenu.options.Add(new Dropdown.OptionData("choose a level"));
        foreach (var passage in LevelSelectPassages) app.LevelSelectMenu.options.Add(new Dropdown.OptionData(passage));
        app.LevelSelectMenu.onValueChanged.AddListener(app.LevelSelectChoice);

        var inGame = UI("in-game", ui, typeof(Animator));
        app.uiInGame = inGame.GetComponent<Animator>();
        Button(inGame, "pause", app.Pause, "PAUSE");
        Button(inGame, "resume", app.Resume, "RESUME");
        Button(inGame, "skip", app.DialogSkip, "SKIP");
        app.uiInGameButtonContinue = Button(inGame, "continue", app.GameContinueFromCheckpoint, "CONTINUE");
        // Quitting goes back to the main menu by calling `MainMenuBegin` with 0.
        app.uiInGameButtonQuit = Button(inGame, "quit", () => app.MainMenuBegin(0f), "QUIT");
        app.uiCrashText = Label(inGame, "crash-text", "");

        var credits = Button(ui, "credits", app.CreditsAdvance).gameObject;
        app.uiCredits = credits.transform;
        var slides = new[] { "A GAME BY THE TEAM", "SOUND DESIGN AND VOICES", "THANK YOU FOR PLAYING" };
        for (int i = 0; i < slides.Length; i++)
            UI("credits-" + (i + 1), credits, typeof(CanvasGroup), typeof(Text)).GetComponent<Text>().text = slides[i];

        var dashboard = UI("dashboard", ui, typeof(Animator));
        app.uiDashboard = dashboard.GetComponent<Animator>();
        var controller = UI("controller", dashboard, typeof(ControllerUI)).GetComponent<ControllerUI>();
        controller.RootAnimator = app.uiDashboard;
        var elements = UI("elements", controller.gameObject);
        // The lane is 500 by 100, and its five 80 by 80 elements sit at x = 50, 150, 250, 350 and
        // 450, the centers of 100-wide slots.
        controller.ElementContainer = Rect(elements, 0f, 0f, 500f, 100f);
        for (int i = 0; i < 5; i++) Rect(UI("element-" + (i + 1), elements, typeof(Image)), i * 100f + 50f, 0f, 80f, 80f);
        controller.Falloff = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        controller.ChangeLaneCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        controller.ChangeLaneTime = 0.2f;

        var hud = UI("hud", dashboard, typeof(HudUI)).GetComponent<HudUI>();
        hud.PointsValue = Label(hud.gameObject, "points", "0");
        hud.DistanceValue = Label(hud.gameObject, "distance", "0.000");
        var lives = UI("lives", hud.gameObject, typeof(Jitter));
        Rect(lives, LivesRest.x, LivesRest.y, 300f, 100f);
        // The three life icons sit at x = 0, 100 and 200 inside a 300 by 100 container.
        for (int i = 0; i < 3; i++) Rect(UI("life-" + (i + 1), lives, typeof(CanvasGroup)), i * 100f, 0f, 80f, 80f);
        hud.LifeContainer = (RectTransform)lives.transform;
        var jitter = lives.GetComponent<Jitter>();
        // There are four jitter strengths, starting at zero and growing to (20, 4).
        jitter.JitterPerHit = new[] { Vector2.zero, new Vector2(6f, 1f), new Vector2(12f, 2f), new Vector2(20f, 4f) };
        jitter.JitterDecayTime = 1.5f;
        jitter.JitterDecayCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        // `Commands.Show` finds this object through its `GameStateAnimator` and prints the
        // `Animator` next to it.
        UI("game-state", dashboard, typeof(Animator), typeof(GameStateAnimator));
    }

    // ---- the "game" scene

    static CarGroup Group(string name, float weight, params Car[] prefabs)
    {
        return new CarGroup { Name = name, Weight = weight, Prefabs = prefabs };
    }

    static void Wave(RuntimeAnimatorController waves, string name, float length, float freqModifier, params CarGroup[] groups)
    {
        // Each wave is an animator state with the given length and the `Game.WaveSkipSwitch`
        // switch. Its car buffer time is 7 s, the same as `game.CarBufferTime`.
        waves.AddState(name, length, Game.WaveSkipSwitch, new Wave { CarBufferTime = 7f, CarFreqModifier = freqModifier, CarGroups = groups });
    }

    static T Zone<T>(GameObject zones, string name, params string[] sources) where T : Zone
    {
        var zone = Add<T>(zones, name);
        // Each name becomes an empty child source of the zone, to be filled in by the caller or by
        // `Ambience`.
        foreach (var source in sources) Source(zone.gameObject, source);
        return zone;
    }

    public static void BuildGame()
    {
        var root = Obj("game", null, typeof(Animator), typeof(Game));
        var game = root.GetComponent<Game>();
        game.CarContainer = Obj("cars", root).transform;
        game.CarFrequency = 3f;
        game.CarBufferTime = 7f;
        // Car approach times range from 2 to 5.
        game.CarApproachTime = new Vector2(2f, 5f);
        game.PauseCars = true;
        game.Mixer = Mixer;
        game.DefaultMixerSnapshot = _snapshots["default"];
        game.HitPauseTime = 3f;
        game.MaxHits = 3;
        game.PointsPerLife = 10;
        game.LifeSfxChannel = Source(root, "sfxLife", Clip("life-up", 1.5f));
        game.CarSfxPool = Pool(root, "poolCarSfx", true);
        // Both templates contain a '\n', which `Commands.Show` prints as " | ".
        game.TextTemplateCrash = "CRASH\n{0:0.0} km, {1} point{2}";
        game.TextTemplateEnding = "THE END\n{0:0.0} km, {1} point{2}";

        // The same "plain" group is used as the default and in the first and third waves.
        var plain = Group("plain", 1f, PlainCars);
        game.DefaultCarGroups = new[] { plain };
        var waves = new RuntimeAnimatorController();
        // The "default" state has length 0 and no wave data.
        waves.AddState("default", 0f);
        Wave(waves, "cars-1", 20f, 1f, plain);
        // This wave mixes plain, ice cream and bonus cars with weights 2, 1 and 1.
        Wave(waves, "cars-3_icecream", 30f, 1f, Group("plain", 2f, PlainCars), Group("icecream", 1f, IcecreamCar), Group("bonus", 1f, BonusCar));
        Wave(waves, "town-tutorial", 25f, 1.2f, plain, Group("pedestrians", 1f, PedestrianCar));
        Wave(waves, "sea-sinking", 90f, 1f, Group("seahorses", 2f, SeahorseCar), plain);
        root.GetComponent<Animator>().runtimeAnimatorController = waves;
        // These names must match the states added to `waves` above.
        game.Waves = new[] { "cars-1", "cars-3_icecream", "town-tutorial", "sea-sinking" };

        var story = Obj("story", root, typeof(StoryManager), typeof(BlindDriveStory)).GetComponent<StoryManager>();
        story.DialogChannelPool = Pool(story.gameObject, "poolDialog", false);
        story.DialogMixerGroup = _groups["dialog"];
        story.TutorialCarPrefabs = TutorialCars;
        story.IcecreamTutorialCar = IcecreamCar;
        story.TownPedestrianPrefab = PedestrianCar;
        story.GpsPrefab = GpsCar;
        // This uses the same name as the GPS prefab's right-turn clip, so both get the same cached
        // "-L" and "-R" clips.
        story.GpsClip = Stereo("gps-turn-right", 4.5f);
        story.SeaSinkingAmbient = Source(story.gameObject, "sfxSeaSinking", Clip("sea-sinking", 90f));
        story.SeaHorsesTotal = 3;

        // The zones get their own root object, separate from "game".
        var zones = Obj("zones", null);
        var tunnel = Zone<TunnelZone>(zones, "tunnel");
        tunnel.MixerSnapshot = _snapshots["tunnel"];
        // Each of these zones gets an unnamed, clipless source on the zone object itself.
        Source(tunnel.gameObject, null);
        Source(tunnel.gameObject, "sfxTunnelAmb", Clip("tunnel-amb", 8f), true);
        tunnel.sfxTunnelIn = Clip("tunnel-in", 2.5f);
        tunnel.sfxTunnelOut = Clip("tunnel-out", 2.5f);

        var window = Zone<WindowZone>(zones, "window");
        window.MixerSnapshot = _snapshots["window"];
        Source(window.gameObject, null);
        window.sfxWindowUp = Clip("window-up", 3.3f);
        window.sfxWindowDown = Clip("window-down", 2.2f);

        var rain = Zone<RainZone>(zones, "rain", "sfxRainIn", "sfxRainOut");
        rain.MixerSnapshot = _snapshots["rain"];
        rain.sfxRainIn = Clip("rain-in", 4f);
        rain.sfxRainLoop = Clip("rain-loop", 8f);
        rain.sfxRainOut = Clip("rain-out", 3f);
        // Rain fades its mixer snapshot over 4 s both in and out.
        rain.MixerSnapshotTransitionIn = rain.MixerSnapshotTransitionOut = 4f;

        var music = Zone<MusicZone>(zones, "music");
        music.MixerSnapshot = _snapshots["music"];
        Source(music.gameObject, null).volume = 0.8f;
        Source(music.gameObject, "sfxMusicEnd", Clip("music-end", 2f));
        music.sfxMusic = new[] { Clip("music-1", 40f), Clip("music-2", 45f) };
        music.MixerSnapshotTransitionIn = 1f;

        // Zones created with "sfxAmbIn", "sfxAmbLoop" and "sfxAmbOut" must exist before `Ambience`
        // fills them.
        var dirt = Zone<DirtZone>(zones, "dirt", "sfxAmbIn", "sfxAmbLoop", "sfxAmbOut");
        dirt.MixerSnapshot = _snapshots["dirt"];
        Ambience(dirt.gameObject, "dirt");
        // On dirt, speed drops to 40 and the in-transition scales speed along a 2 to 1 curve. The
        // out-transition returns from 40 to the drive speed of 80.
        dirt.PlayerSounds = Set("dirt", 40f, Clip("engine-dirt", 4f), Clip("amb-dirt", 6f));
        dirt.PlayerTransitionIn = Trans("dirt-in", ClipT(Clip("engine-dirt-in", 2f), 0.3f, 0.3f), null,
            SpeedTransitionType.Relative, AnimationCurve.Linear(0f, 2f, 1f, 1f));
        dirt.PlayerTransitionOut = Trans("dirt-out", ClipT(Clip("engine-dirt-out", 2f), 0.3f, 0.3f), null, SpeedTransitionType.Absolute, null, 40f, 80f);
        dirt.AmbientLoopDelay = 4.5f;
        dirt.PlayerTransitionDelayIn = 3f;
        dirt.PlayerTransitionDelayOut = 2f;
        // The chained assignment sets the snapshot in-delay and both transition times to 2.
        dirt.MixerSnapshotDelayIn = dirt.MixerSnapshotTransitionIn = dirt.MixerSnapshotTransitionOut = 2f;
        dirt.MixerSnapshotDelayOut = 1f;

        var sea = Zone<SeaZone>(zones, "sea", "sfxAmbIn", "sfxAmbLoop", "sfxAmbOut");
        sea.MixerSnapshot = _snapshots["sea"];
        Ambience(sea.gameObject, "sea");
        sea.PlayerSounds = Set("sea", 30f, Clip("engine-underwater", 4f), Clip("amb-underwater", 6f));
        sea.PlayerTransitionIn = Trans("sea-in", ClipT(Clip("engine-underwater-in", 2f), 0.3f, 0.3f), ClipT(Clip("sea-splash", 3f), 0.5f, 0.5f));
        sea.PlayerTransitionOut = Trans("sea-out", ClipT(Clip("engine-surface", 2f), 0.3f, 0.3f), ClipT(Clip("sea-surface", 3f), 0.5f, 0.5f),
            SpeedTransitionType.Absolute, null, 30f, 80f);
        sea.AmbientLoopDelay = 4.5f;
        sea.PlayerTransitionDelayIn = 3f;
        sea.PlayerTransitionDelayOut = 2f;
        sea.MixerSnapshotDelayIn = sea.MixerSnapshotTransitionIn = sea.MixerSnapshotTransitionOut = 2f;
        sea.MixerSnapshotDelayOut = 1f;
        story.SeaZone = sea;

        var town = Zone<TownZone>(zones, "town", "sfxAmbient");
        town.MixerSnapshot = _snapshots["town"];
        // This is the "sfxAmbient" child created by `Zone` just above.
        var townAmbient = town.transform.Find("sfxAmbient").GetComponent<AudioSource>();
        townAmbient.clip = Clip("town-ambient", 30f);
        townAmbient.loop = true;
        // The town set has no engine clip and a speed of 50.
        town.PlayerSounds = Set("town", 50f, null, Clip("amb-town", 6f));
        town.PlayerTransitionIn = Trans("town-in", ClipT(Clip("engine-brake", 2f), 0.3f, 0.3f), ClipT(Clip("town-in", 2f)),
            SpeedTransitionType.Relative, AnimationCurve.Linear(0f, 1.6f, 1f, 1f));
        // This reuses the cached 1.5 s "engine-rev" clip from `BuildApp`.
        town.PlayerTransitionOut = Trans("town-out", ClipT(Clip("engine-rev", 1.5f), 0.3f, 0.3f), null, SpeedTransitionType.Absolute, null, 50f, 80f);
        town.AmbientFadeOut = 2f;
        town.PlayerTransitionDelayIn = 3f;
        town.PlayerTransitionDelayOut = 1f;
        town.MixerSnapshotDelayIn = town.MixerSnapshotDelayOut = 1f;
        town.MixerSnapshotTransitionIn = town.MixerSnapshotTransitionOut = 2f;

        var radio = Zone<GenericMixerZone>(zones, "radio");
        radio.MixerSnapshot = _snapshots["radio"];
        radio.MixerTransitionInTime = radio.MixerTransitionOutTime = 0.5f;
    }

    static void Ambience(GameObject zone, string name)
    {
        // `Find` requires the three ambience children made by `Zone`, or this throws. The clips
        // last 5 s in, 8 s looping, and 4 s out.
        zone.transform.Find("sfxAmbIn").GetComponent<AudioSource>().clip = Clip(name + "-in", 5f);
        var loop = zone.transform.Find("sfxAmbLoop").GetComponent<AudioSource>();
        loop.clip = Clip(name + "-loop", 8f);
        loop.loop = true;
        zone.transform.Find("sfxAmbOut").GetComponent<AudioSource>().clip = Clip(name + "-out", 4f);
    }
}
