/*
 * Sine-shaped interpolation between two numbers; GetEasingFunction returns the ease-out curve only
 * for easeOutSine and the ease-in curve for every other type.
 */
using UnityEngine;

/// <summary>
/// Easing curves from start to end as value goes from 0 to 1.
/// </summary>
public static class Easing
{
    public enum EaseType
    {
        easeInSine,
        easeOutSine
    }

    public delegate float EasingFunction(float start, float end, float value);

    public static EasingFunction GetEasingFunction(EaseType type)
    {
        if (type == EaseType.easeOutSine)
            return EaseOutSine;
        return EaseInSine;
    }

    static float EaseInSine(float start, float end, float value)
    {
        end -= start;
        // Start 2, end 6, value 0.5: end becomes 4, giving -4·0.707+4+2 ≈ 3.17.
        return -end * Mathf.Cos(value * (Mathf.PI * 0.5f)) + end + start;
    }

    static float EaseOutSine(float start, float end, float value)
    {
        end -= start;
        return end * Mathf.Sin(value * (Mathf.PI * 0.5f)) + start;
    }
}
