/*
 * Turns a Car into a GPS turn cue: before the approach, a car on the left gets a random right-turn
 * clip, a car on the right gets a random left-turn clip, and the player switches to
 * PlayerSoundSet. After the car is hit or passed, Update waits until the game is back in Driving,
 * restores the default soundset and then disables itself, so the restore happens once.
 */
using UnityEngine;

public class GpsTurn : MonoBehaviour
{
    public AudioClipStereo[] sfxTurnLeft;
    public AudioClipStereo[] sfxTurnRight;
    public PlayerSoundSet PlayerSoundSet;

    private bool _done;

    void BeforeApproach()
    {
        var car = GetComponent<Car>();
        if (car.Side == Side.Left) car.driveSound = sfxTurnRight[Random.Range(0, sfxTurnRight.Length)];
        if (car.Side == Side.Right) car.driveSound = sfxTurnLeft[Random.Range(0, sfxTurnLeft.Length)];

        Player.current.SwitchSoundset(this.PlayerSoundSet, withTransition: false);
    }

    void AfterHit()
    {
        _done = true;
    }

    void AfterPass()
    {
        _done = true;
    }

    void Update()
    {
        if (_done && Game.current.GameState == GameState.Driving)
        {
            Player.current.SwitchSoundsetToDefault(withTransition: false);
            enabled = false;
        }
    }
}
