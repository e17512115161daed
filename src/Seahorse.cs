/*
 * Bonus car that, with FacingOnly set, rejects non-Center hits. Otherwise it vibrates, clears all
 * other cars, and after the hit counts a collected seahorse, adds the car's points and plays its
 * hit sound.
 */
using UnityEngine;

public class Seahorse : MonoBehaviour
{
    public bool FacingOnly;

    private Car _car;

    void Awake()
    {
        _car = GetComponent<Car>();
    }

    void Hit()
    {
        if (FacingOnly && _car.HitSide != Side.Center)
        {
            _car.WasHit = false;
            return;
        }

        if (App.current != null)
            App.current.Vibrate(_car.VibrateDelay);
        Game.current.DestroyAllCars(_car);
    }

    void AfterHit()
    {
        Game.current.StoryManager.SeaHorsesCollected++;
        Game.current.RegisterPoints(_car.Points);
        _car.PlayHitSound();
    }
}
