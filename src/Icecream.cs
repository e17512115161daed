/*
 * Runs the icecream bonus when its Car is hit head-on; hits from other sides are cancelled. A hit
 * that stands clears the other cars, pauses cars, plays the bonus sound, starts the soundset
 * transition and vibrates. A single timeline then animates twirl, vignette, blur, chromatic
 * aberration, controller gain and dashboard scale: first over IntroLength, then over the rest of
 * the bonus clip while points are added one at a time. A final step restores every effect and
 * destroys the object.
 */
using UnityEngine;
using UnityStandardAssets.ImageEffects;

public class Icecream : MonoBehaviour
{
    public float Blur = 0.75f;
    public int Points = 15;
    public bool ResumeCars = true;
    public TransitionSoundSet HitTransition;

    public float IntroLength;
    public AnimationCurve TwirlInAnim;
    public AnimationCurve TwirlOutAnim;
    public float Vignette;
    public AnimationCurve VignetteInAnim;
    public AnimationCurve VignetteOutAnim;
    public float ChromaticAbberation;
    public float ControllerGain;
    public AnimationCurve ChromaticAbberationAnim;
    public AnimationCurve CamSizeAnim;

    private AudioSource _sfxBonus;
    private Car _car;

    void Awake()
    {
        _car = GetComponent<Car>();

        _sfxBonus = transform.Find("sfx/sfxBonus").GetComponent<AudioSource>();
    }

    void Hit()
    {
        if (_car.HitSide != Side.Center)
        {
            _car.WasHit = false;
            return;
        }

        // The car is flagged DontDestroy and disabled before DestroyAllCars(_car). This object is
        // destroyed later, by the timeline's last step.
        _car.DontDestroy = true;
        _car.enabled = false;
        Game.current.DestroyAllCars(_car);
        Game.current.PauseCars = true;

        // Rewinds the clip so the bonus sound always starts from its beginning.
        _sfxBonus.time = 0f;
        _sfxBonus.Play();

        // transition to next soundset
        Player.current.DoTransition(HitTransition);

        // vibrate
        App.current.Vibrate(_car.VibrateDelay);

        // do the post stuff
        var vignette = App.current.camDashboard.GetComponent<VignetteAndChromaticAberration>();
        // Every effect is enabled at zero so the tweens start from nothing.
        vignette.enabled = true;
        vignette.intensity = 0f;
        vignette.blur = 0f;
        vignette.chromaticAberration = 0f;

        var twirl = App.current.camDashboard.GetComponent<Twirl>();
        twirl.enabled = true;
        twirl.angle = 0f;

        Transform dashboardRoot = ControllerUI.current.transform.parent;

        // The starting gain is kept as the lerp origin and is restored at the end.
        var baseGain = ControllerUI.current.Gain;
        this.Timeline(TimelineMode.Update)
            .Tween(this.IntroLength, s =>
            {
                // LerpUnclamped lets the curve overshoot: a curve value of 1.2 gives 216 degrees.
                twirl.angle = Mathf.LerpUnclamped(0f, 180f, TwirlInAnim.Evaluate(s.Time));
                vignette.intensity = Mathf.Lerp(0f, Vignette, VignetteInAnim.Evaluate(s.Time));
                vignette.blur = Mathf.Lerp(0f, Blur, VignetteInAnim.Evaluate(s.Time));
                ControllerUI.current.Gain = Mathf.Lerp(baseGain, ControllerGain, TwirlInAnim.Evaluate(s.Time));
            })
            .Wait()
            .Do(s => App.current.Vibrate())
            .Tween(this._sfxBonus.clip.length - this.IntroLength, s =>
            {
                // The outro lasts the clip length minus IntroLength; a 4 second clip with an
                // IntroLength of 1 gives 3 seconds.
                twirl.angle = Mathf.LerpUnclamped(0f, 180f, TwirlOutAnim.Evaluate(s.Time));
                ControllerUI.current.Gain = Mathf.Lerp(baseGain, ControllerGain, TwirlOutAnim.Evaluate(s.Time));
                vignette.intensity = Mathf.Lerp(0f, Vignette, VignetteOutAnim.Evaluate(s.Time));
                vignette.blur = Mathf.Lerp(0f, Blur, VignetteOutAnim.Evaluate(s.Time));
                vignette.chromaticAberration = Mathf.Lerp(0f, ChromaticAbberation, ChromaticAbberationAnim.Evaluate(s.Time));
                dashboardRoot.localScale = Vector3.one * CamSizeAnim.Evaluate(s.Time);
            })
            .Frames(this._sfxBonus.clip.length - this.IntroLength, this.Points, (s, i) =>
            {
                // Called Points times across the outro, adding 1 each time; the default of 15
                // awards 15 points in steps.
                Game.current.RegisterPoints(1);
            })
            .Wait()
            .Do(s =>
            {
                dashboardRoot.localScale = Vector3.one;
                ControllerUI.current.Gain = baseGain;
                vignette.enabled = false;
                twirl.enabled = false;
                Destroy(gameObject);

                // With ResumeCars false, cars stay paused after the bonus.
                if (ResumeCars)
                {
                    Game.current.PauseCars = false;
                }
            })
            .Play();
    }
}
