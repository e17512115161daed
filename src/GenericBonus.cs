/*
 * With FacingOnly set, rejects a hit on its Car from any side other than Center by clearing
 * WasHit; after a hit that stands, it adds the car's points and plays its hit sound.
 */
using UnityEngine;

public class GenericBonus : MonoBehaviour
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
    }

    void AfterHit()
    {
        Game.current.RegisterPoints(_car.Points);
        _car.PlayHitSound();
    }
}
