// The typed commands of the start: each line runs frames, feeds input or prints the screen, and
// returns what it prints (empty when nothing).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// Turns one typed line into an action on the running host and returns the text to print: `Run`
/// splits the line, picks a case by its first word, and sends frames, touches, mouse or key input
/// to `EngineHost`, or acts on UI objects directly. `Show` builds a multi-line snapshot of the app,
/// game, player and playing audio, one `Line` call per item. Every result is either empty, a
/// newline-ended `error:` message, or newline-ended lines, so the caller can write it out
/// unchanged. A missing or unreadable argument falls through to the unknown-command error.
/// </summary>
public static class Commands
{
    /// <summary>
    /// Parsing and printing both use this culture, so "0.5" reads the same everywhere and printed
    /// numbers always use a point.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static string Run(string line)
    {
        // A null line counts as empty, and runs of spaces or tabs collapse: "  touch\t0.25 x"
        // gives ["touch", "0.25", "x"], and words after the second are ignored.
        var parts = (line ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return string.Empty;
        var arg = parts.Length > 1 ? parts[1] : null;
        float number;
        switch (parts[0])
        {
            case "wait":
                // An absent or unparsable number breaks out of the switch and ends at the
                // unknown-command error below, not at a message of its own.
                if (!Number(arg, out number)) break;
                EngineHost.Run(number);
                return string.Empty;
            case "press":
                return arg == null ? Error("press what?") : Press(arg);
            case "choose":
                if (!Number(arg, out number)) break;
                // The cast truncates toward zero, so "choose 2.9" picks option 2 and "choose -0.5"
                // picks option 0.
                return Choose((int)number);
            case "touch":
                if (!Number(arg, out number)) break;
                // The argument is a fraction of the screen width at mid-height: 0.25 on an 800 by
                // 600 screen gives (200, 300). Nothing clamps it, so values outside 0 to 1 land
                // off screen.
                var position = new Vector2(number * Screen.width, Screen.height / 2f);
                // `Scenes.Start` sets `touchSupported`, so the same command presses finger 0 on a
                // touch machine and the mouse button on a mouse machine.
                if (Input.touchSupported) EngineHost.TouchDown(0, position);
                else EngineHost.MouseButton(true, position);
                return string.Empty;
            case "lift":
                // This releases the same finger 0 that `touch` pressed, and the mouse button is
                // released wherever the mouse currently is.
                if (Input.touchSupported) EngineHost.TouchUp(0);
                else EngineHost.MouseButton(false, Input.mousePosition);
                return string.Empty;
            case "key":
                // Only "space" is accepted, and any other key name falls to the unknown-command
                // error.
                if (arg != "space") break;
                EngineHost.KeyDown(KeyCode.Space);
                return string.Empty;
            case "show":
                return Show();
        }
        // `line` can't be null here, because a null line gives no parts and returns above.
        return Error("unknown command: " + line.Trim());
    }

    static string Error(string message)
    {
        return "error: " + message + "\n";
    }

    static bool Number(string text, out float value)
    {
        value = 0f;
        // If `text` is null, the parse is skipped and `value` stays 0. `NumberStyles.Float`
        // accepts a sign, a decimal point and an exponent, but not thousands separators.
        return text != null && float.TryParse(text, NumberStyles.Float, Invariant, out value);
    }

    static string Press(string name)
    {
        // This matches on the object name given in `Scenes.Button`, such as "button-new" or
        // "pause", and skips disabled buttons.
        var button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == name && b.enabled);
        if (button == null) return Error("no active button named " + name);
        // Listeners run at once, inside this call, without waiting for a frame.
        button.onClick.Invoke();
        return string.Empty;
    }

    static string Choose(int option)
    {
        // `App.current` is null until the app scene has been built.
        var menu = App.current != null ? App.current.LevelSelectMenu : null;
        if (menu == null || !menu.gameObject.activeInHierarchy) return Error("the level select menu isn't shown");
        // Option 0 is the "choose a level" placeholder and options 1 to 7 are
        // `Scenes.LevelSelectPassages`, so the valid range is 0 to 7.
        if (option < 0 || option >= menu.options.Count) return Error("no option " + option);
        // Unity's `Dropdown` raises `onValueChanged` when its value changes, and `BuildApp`
        // connects that to `app.LevelSelectChoice`. Choosing the option that is already selected
        // does nothing.
        menu.value = option;
        return string.Empty;
    }

    static string Show()
    {
        var s = new StringBuilder();
        Line(s, "time {0:0.00}", Time.time);
        var app = App.current;
        if (app != null)
        {
            foreach (var text in app.GetComponentsInChildren<Text>())
                Line(s, "text {0}: {1}", text.name, text.text.Replace("\n", " | "));
            foreach (var group in app.GetComponentsInChildren<CanvasGroup>())
                Line(s, "alpha {0}: {1:0.00}", group.name, group.alpha);
            Parameters(s, "menu", app.uiMenu);
            Parameters(s, "in-game", app.uiInGame);
            Parameters(s, "dashboard", app.uiDashboard);
            // These lookups assume the structure built by `Scenes.BuildApp` and aren't
            // null-checked.
            Parameters(s, "game-state", app.GetComponentInChildren<GameStateAnimator>().GetComponent<Animator>());
            var controller = app.GetComponentInChildren<ControllerUI>();
            // This prints the alpha of each lane image. `BuildApp` creates five, so the line reads
            // like "lane: 1.00 0.00 ... gain=1.00".
            Line(s, "lane: {0} gain={1:0.00}", string.Join(" ", controller.ElementContainer.GetComponentsInChildren<Image>()
                .Select(i => i.color.a.ToString("0.00", Invariant))), controller.Gain);
            // The offset is measured from the rest position the lives were placed at, so it prints
            // 0.00 0.00 unless something has moved them.
            var offset = app.GetComponentInChildren<HudUI>().LifeContainer.anchoredPosition - Scenes.LivesRest;
            Line(s, "lives offset: {0:0.00} {1:0.00}", offset.x, offset.y);
            var vignette = app.camDashboard.GetComponent<VignetteAndChromaticAberration>();
            var twirl = app.camDashboard.GetComponent<Twirl>();
            // `BuildApp` starts both effects disabled, so this line appears only while one of them
            // is switched on.
            if (vignette.enabled || twirl.enabled)
                Line(s, "effects: vignette={0:0.00} blur={1:0.00} chromatic={2:0.00} twirl={3:0.0} scale={4:0.00}", vignette.intensity,
                    vignette.blur, vignette.chromaticAberration, twirl.angle, app.uiDashboard.transform.localScale.x);
            Line(s, "app: paused={0} vibrate={1}", app.IsPaused, app.VibrateEnabled);
            if (app.LevelSelectMenu.gameObject.activeInHierarchy)
                Line(s, "level-select: {0}", string.Join(" ", app.LevelSelectMenu.options.Select((o, i) => i + "=" + o.text)));
        }
        var game = Game.current;
        if (game == null) Line(s, "game: none");
        else
        {
            Line(s, "game: {0} points={1} distance={2:0.000} hits={3} passage={4} zone={5}", game.GameState, game.Points,
                game.Distance, game.Hits, game.StoryManager.Story.CurrentPassageName, game.CurrentZone == null ? "-" : game.CurrentZone.name);
            // Each child of the car container is assumed to carry a `Car`.
            for (int i = 0; i < game.CarContainer.childCount; i++)
            {
                var car = game.CarContainer.GetChild(i).GetComponent<Car>();
                Line(s, "car {0}: {1}", car.name, car.State);
            }
            // The mixer line lists the current snapshot name and then the value of each name in
            // `Scenes.MixerParameters`, one decimal each.
            Line(s, "mixer: {0} {1}", game.Mixer.currentSnapshot == null ? "-" : game.Mixer.currentSnapshot.name,
                string.Join(" ", Scenes.MixerParameters.Select(p => { float v; game.Mixer.GetFloat(p, out v); return string.Format(Invariant, "{0}={1:0.0}", p, v); })));
        }
        var player = Player.current;
        if (player != null)
            Line(s, "player: soundset={0} speed={1:0.0} steer={2} lane={3:0.00}", player.CurrentSoundSet == null ? "-" : player.CurrentSoundSet.Name,
                player.Speed, player.SteerSide, player.LaneRatio);
        // Only sources that are playing right now are listed, each by its transform path from
        // `GetPath`.
        foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying))
            Line(s, "playing {0}: {1}", source.transform.GetPath(), source.clip == null ? "-" : source.clip.name);
        return s.ToString();
    }

    static void Parameters(StringBuilder s, string name, Animator animator)
    {
        Line(s, "animator {0}: {1}", name, string.Join(" ", animator.parameters.Select(p => string.Format(Invariant, "{0}={1}", p.Key, p.Value))));
    }

    static void Line(StringBuilder s, string format, params object[] args)
    {
        // Every line ends in '\n' and is formatted with the invariant culture.
        s.AppendFormat(Invariant, format, args).Append('\n');
    }
}
