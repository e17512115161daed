/*
 * Keeps the app-wide menus, loading, pause, credits and vibration settings alive across scene
 * loads, and exposes the live instance through the static current property. Awake hides every
 * panel, reads the vibration preference and destroys any Game already present. Start begins
 * loading the "game" scene in the background but holds it back from activation. The menu path runs
 * MainMenuFromSplash, then MainMenuBegin, then MainMenuOpen, and GameStart hides the menu and runs
 * the GameLoad coroutine, which finishes the load and then hands the continue type and
 * level-select passage to the new Game's StoryManager.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class App : MonoBehaviour
{
    public Transform uiHeadphones;
    public Animator uiMenu;
    public Animator uiInGame;
    public Animator uiDashboard;
    public Transform uiCredits;
    public Camera camDashboard;
    public Button uiInGameButtonContinue;
    public Button uiInGameButtonQuit;
    public Text uiCrashText;
    public Text VibrateButtonText;
    public Button LevelSelectButton;
    public Dropdown LevelSelectMenu;
    /// <summary>
    /// Delay in seconds that MainMenuFromSplash passes to MainMenuBegin.
    /// </summary>
    public float AppStartDelay = 1f;
    public float CreditsFadeTime = 0.6f;
    /// <summary>
    /// Number of clicks on the level select button needed before the level dropdown appears.
    /// </summary>
    public int LevelSelectCheatClicks = 10;

    /// <summary>
    /// PlayerPrefs key holding "on" or "off".
    /// </summary>
    private const string Pref_Vibrate = "app-vibrate";

    /// <summary>
    /// Scene load started in Start with activation held back; GameLoad releases it the first time a
    /// game starts.
    /// </summary>
    private AsyncOperation _gameLoading;
    /// <summary>
    /// Credits timeline currently playing; CreditsAdvance ignores calls until it has ended, so
    /// slides never overlap.
    /// </summary>
    private Timeline _creditTimeline;
    /// <summary>
    /// Index of the credit slide on screen; -1 means none, so the first advance has nothing to fade
    /// out.
    /// </summary>
    private int _creditsIndex = -1;
    private int _levelSelectCheatClicks;
    private bool _vibrate = true;

    public bool IsPaused { get; private set; }
    public static App current { get; private set; }

    void Awake()
    {
        current = this;
        uiHeadphones.gameObject.SetActive(false);
        uiMenu.gameObject.SetActive(false);
        uiInGame.gameObject.SetActive(false);
        uiCredits.gameObject.SetActive(false);

        // Vibration defaults to on, and only a stored "off" turns it off. Going through the
        // property also rewrites the preference and the button label.
        VibrateEnabled = !(PlayerPrefs.HasKey(Pref_Vibrate) && PlayerPrefs.GetString(Pref_Vibrate) == "off");

        GameUnload();
    }

    void OnDestroy()
    {
        // AudioListener.pause is global, so it is cleared here to keep a paused state from muting
        // audio once App is gone.
        AudioListener.pause = false;
    }

    IEnumerator Start()
    {
        // Keeps the object named "app" across scene loads, so it survives when "game" loads.
        DontDestroyOnLoad(GameObject.Find("app"));

        yield return null;

        _gameLoading = SceneManager.LoadSceneAsync("game");
        // The load keeps running in the background, but the scene does not activate and isDone
        // stays false until GameLoad sets this flag.
        _gameLoading.allowSceneActivation = false;

        // The headphones panel appears after a fixed one second; AppStartDelay is not used here.
        yield return new WaitForSeconds(1f);
        uiHeadphones.gameObject.SetActive(true);
    }

    public void MainMenuFromSplash()
    {
        uiHeadphones.gameObject.SetActive(false);

        this.Timeline(TimelineMode.Update)
            .Do(s => MainMenuBegin(AppStartDelay))
            .Play();
    }

    public void MainMenuBegin(float delay)
    {
        // Destroys any running Game and undoes any pause, so the menu is never frozen by a time
        // scale of 0 or muted audio left over from a game.
        GameUnload();
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        Time.timeScale = 1f;
        AudioListener.pause = false;
        IsPaused = false;
        uiInGame.gameObject.SetActive(false);

        Player.current.Reset();

        // Only a negative delay opens the menu at once; a delay of zero or more still goes through
        // a timeline.
        if (delay >= 0f)
        {
            this.Timeline(TimelineMode.Update)
                .Hold(delay)
                .Do(s => MainMenuOpen())
                .Play();
        }
        else
        {
            MainMenuOpen();
        }
    }

    private void MainMenuOpen()
    {
        _levelSelectCheatClicks = 0;
        // Each time the menu opens, the click count and the dropdown are reset, so the full
        // LevelSelectCheatClicks are needed again.
        LevelSelectMenu.value = -1;
        LevelSelectMenu.gameObject.SetActive(false);
        LevelSelectButton.gameObject.SetActive(true);

        uiMenu.gameObject.SetActive(true);
        // The continue button shows only when StoryManager reports a savepoint.
        uiMenu.transform.Find("menu-buttons/button-continue").gameObject.SetActive(StoryManager.HasContinuePoint(StoryContinueType.Savepoint));
        Player.current.SwitchSoundset("idle", true, true);
    }

    public void LevelSelectClick()
    {
        _levelSelectCheatClicks++;
        // With the default of 10, the tenth click shows the dropdown and hides the button.
        if (_levelSelectCheatClicks >= LevelSelectCheatClicks)
        {
            LevelSelectMenu.gameObject.SetActive(true);
            LevelSelectButton.gameObject.SetActive(false);
        }
    }

    public void LevelSelectChoice(int optionIndex)
    {
        // Indices below 1 start nothing, including the -1 set in MainMenuOpen. From index 1 up,
        // the option text is passed as the level-select passage after a 0.5 second hold.
        if (optionIndex < 1) return;
        this.Timeline(TimelineMode.Update)
            .Hold(0.5f)
            .Do(s => GameStart(StoryContinueType.LevelSelect, LevelSelectMenu.options[optionIndex].text))
            .Play();
    }

    public void GameContinueFromCheckpoint()
    {
        GameStart(StoryContinueType.Checkpoint);
    }

    public void GameContinueFromSavepoint()
    {
        GameStart(StoryContinueType.Savepoint);
    }

    public void GameNew()
    {
        GameStart(StoryContinueType.None);
    }

    public void GameStart(StoryContinueType continueType, string levelSelectPassage = null)
    {
        // The player is reset for every continue type except None.
        if (continueType != StoryContinueType.None && Player.current != null) Player.current.Reset();

        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        uiMenu.gameObject.SetActive(false);

        // StoryManager settings can only be applied once the scene has loaded, so they wait inside
        // the coroutine.
        StartCoroutine(GameLoad(continueType, levelSelectPassage));
    }

    public void GameOverMenu()
    {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        // The template gets distance, points and a plural suffix: 1 point gives "" and 3 points
        // give "s".
        uiCrashText.text = string.Format(Game.current.GameOverTextTemplate, Game.current.Distance, Game.current.Points, Game.current.Points == 1 ? string.Empty : "s");
        var crash = Game.current.GameOverCrash;

        // Continue appears only after a crash, and the quit button then reads QUIT; any other game
        // over shows END.
        uiInGameButtonContinue.gameObject.SetActive(crash);
        uiInGameButtonQuit.GetComponentInChildren<Text>().text = crash ? "QUIT" : "END";

        uiInGame.SetBool("crash", true);
        DialogSkipHide();
        TutorialHide();
    }

    public void GameEnding()
    {
        uiInGame.SetBool("ending", true);
    }

    private IEnumerator GameLoad(StoryContinueType continueType, string levelSelectPassage = null)
    {
        // The first game finishes the preloaded operation by allowing activation. Later games find
        // it done and load the scene again, since GameUnload has destroyed the previous Game.
        if (!_gameLoading.isDone)
        {
            this._gameLoading.allowSceneActivation = true;
            yield return this._gameLoading;
        }
        else
        {
            yield return SceneManager.LoadSceneAsync("game");
        }

        Game.current.StoryManager.ContinueType = continueType;
        Game.current.StoryManager.LevelSelectPassage = levelSelectPassage;
        uiInGame.gameObject.SetActive(true);
        // Clears the crash flag left by a previous game over.
        uiInGame.SetBool("crash", false);
    }

    private void GameUnload()
    {
        if (Game.current != null) Destroy(Game.current.gameObject);
    }

    public void DialogSkipShow()
    {
        uiInGame.SetBool("dialog-skip", true);
    }

    public void DialogSkipHide()
    {
        uiInGame.SetBool("dialog-skip", false);
    }

    public void DialogSkip()
    {
        if (Game.current != null) Game.current.StoryManager.SkipDialog();
    }

    /// <summary>
    /// The side is cast to int for the animator; TutorialHide uses Side.Center as the hidden value.
    /// </summary>
    public void TutorialShow(Side side)
    {
        uiInGame.SetInteger("tutorial-hold", (int)side);
    }

    public void TutorialHide()
    {
        TutorialShow(Side.Center);
    }

    public void DashboardCheckpoint()
    {
        uiDashboard.SetTrigger("checkpoint");
    }

    public void Pause()
    {
        // Pause acts as a toggle, decided by the time scale rather than by IsPaused: a call while
        // time is stopped resumes the game.
        if (Time.timeScale == 0f)
        {
            Resume();
        }
        else
        {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Time.timeScale = 0f;
            AudioListener.pause = true;
            IsPaused = true;
            uiInGame.SetBool("pause", true);
        }
    }

    public void Resume()
    {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Time.timeScale = 1f;
        AudioListener.pause = false;
        IsPaused = false;
        uiInGame.SetBool("pause", false);
    }

    public void CreditsShow()
    {
        _creditsIndex = -1;
        uiCredits.gameObject.SetActive(true);

        for (int i = 0; i < uiCredits.childCount; i++)
        {
            uiCredits.GetChild(i).gameObject.SetActive(false);
        }

        CreditsAdvance();
    }

    public void CreditsAdvance()
    {
        // Advances are dropped while the previous transition is still playing.
        if (_creditTimeline != null && !_creditTimeline.IsEnded) return;

        _creditTimeline = this.Timeline(TimelineMode.Update);

        if (_creditsIndex >= 0)
        {
            var creditSlide = uiCredits.GetChild(_creditsIndex).GetComponent<CanvasGroup>();

            // Alpha follows 1 minus s.Time to fade the current slide out, and the slide is
            // deactivated after the Wait.
            _creditTimeline.Tween(CreditsFadeTime, s => creditSlide.alpha = 1f - s.Time)
                .Wait()
                .Do(s => creditSlide.gameObject.SetActive(false));
        }

        _creditsIndex++;

        if (_creditsIndex >= uiCredits.childCount)
        {
            // Past the last slide, the whole panel is hidden instead. With 3 slides, the fourth
            // advance fades out slide 2 and then closes the credits.
            _creditTimeline.Do(s => uiCredits.gameObject.SetActive(false));
        }
        else
        {
            var creditSlide = uiCredits.GetChild(_creditsIndex).GetComponent<CanvasGroup>();
            // The next slide is activated, then its alpha follows s.Time to fade in.
            _creditTimeline.Do(s => creditSlide.gameObject.SetActive(true))
                .Tween(CreditsFadeTime, s => creditSlide.alpha = s.Time);
        }

        _creditTimeline.Play();
    }

    public bool VibrateEnabled
    {
        get
        {
            return _vibrate;
        }
        private set
        {
            _vibrate = value;
            // The label and the stored preference change on every set, including the one in Awake.
            VibrateButtonText.text = VibrateEnabled ? "vibrate on" : "vibrate off";
            PlayerPrefs.SetString(Pref_Vibrate, value ? "on" : "off");
        }
    }

    public void VibrateToggle()
    {
        VibrateEnabled = !VibrateEnabled;
        // Turning vibration on gives a confirming buzz.
        if (VibrateEnabled) Vibrate();
    }

    public void Vibrate(float delay = 0f)
    {
        if (!VibrateEnabled) return;

        // A positive delay schedules the buzz on a timeline; zero or a negative delay vibrates at
        // once.
        if (delay > 0f)
        {
            this.Timeline(TimelineMode.Update)
                .Hold(delay)
                .Do(s => Handheld.Vibrate())
                .Play();
        }
        else
        {
            Handheld.Vibrate();
        }
    }
}
