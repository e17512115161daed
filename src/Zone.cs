/*
 * Base zone with Enter, Continue and Exit returning durations, all zero by default.
 */
using UnityEngine;

public abstract class Zone : MonoBehaviour
{
    public virtual float Enter()
    {
        return 0f;
    }

    public virtual float Continue()
    {
        return 0f;
    }

    public virtual float Exit()
    {
        return 0f;
    }

    public virtual void Crash() {}
}
