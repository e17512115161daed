using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// How a timeline advances: Update adds Time.deltaTime once per frame.
/// </summary>
public enum TimelineMode
{
    Update
}

/// <summary>
/// Passed to timeline callbacks; Time is the step's progress from 0 to 1.
/// </summary>
public class TimelineState
{
    public float Time;
}

/// <summary>
/// A sequence of timed steps run as a coroutine of its MonoBehaviour, so it ends with that object.
/// Steps added one after another start together at the current mark; Wait and Hold move the mark.
/// </summary>
public class Timeline
{
    class Step
    {
        public float Start;
        public float Duration;
        public Timeline Nested;
        public Func<float, bool> Run;
        public bool Done;

        public float End { get { return Start + (Nested != null ? Nested.Length : Duration); } }
    }

    readonly MonoBehaviour _owner;
    readonly List<Step> _steps = new List<Step>();
    float _mark;
    float _elapsed;
    bool _played;
    bool _ended;

    public Timeline(MonoBehaviour owner)
    {
        _owner = owner;
    }

    public bool IsEnded { get { return _ended; } }

    float Length
    {
        get
        {
            float end = _mark;
            foreach (Step step in _steps)
                end = Mathf.Max(end, step.End);
            return end;
        }
    }

    /// <summary>
    /// Calls f each frame over duration with s.Time going from 0 to exactly 1; a duration of 0 or
    /// less gives a single call with 1.
    /// </summary>
    public Timeline Tween(float duration, Action<TimelineState> f)
    {
        var s = new TimelineState();
        return Add(duration, null, t =>
        {
            s.Time = t >= duration ? 1f : Mathf.Clamp01(t / duration);
            f(s);
            return t >= duration;
        });
    }

    public Timeline Do(Action<TimelineState> f)
    {
        return Add(0f, null, t =>
        {
            f(new TimelineState { Time = 1f });
            return true;
        });
    }

    /// <summary>
    /// Calls f once for each index 0..count-1, index i being due at (i+1)/count of duration with
    /// s.Time = (i+1)/count; every due index is called, even when one frame passes several.
    /// </summary>
    public Timeline Frames(float duration, int count, Action<TimelineState, int> f)
    {
        var s = new TimelineState();
        int next = 0;
        return Add(duration, null, t =>
        {
            int due = t >= duration ? count : Mathf.FloorToInt(t / duration * count);
            for (; next < due && !_ended; next++)
            {
                s.Time = (next + 1f) / count;
                f(s, next);
            }
            return next >= count;
        });
    }

    /// <summary>
    /// Adds a timeline built by build, run as one step that finishes when the nested one does.
    /// </summary>
    public Timeline Nest(Action<Timeline> build)
    {
        var nested = new Timeline(_owner);
        nested._played = true;
        build(nested);
        return Add(0f, nested, t =>
        {
            nested._elapsed = t;
            return nested.Advance();
        });
    }

    /// <summary>
    /// Moves the mark to when every step added so far has finished.
    /// </summary>
    public Timeline Wait()
    {
        _mark = Length;
        return this;
    }

    public Timeline Hold(float duration)
    {
        _mark = Length + Mathf.Max(duration, 0f);
        return this;
    }

    /// <summary>
    /// Starts the coroutine; steps due at the start run before this returns.
    /// </summary>
    public Timeline Play()
    {
        if (!_played && !_ended)
        {
            _played = true;
            _owner.StartCoroutine(Run());
        }
        return this;
    }

    public void Stop()
    {
        if (_ended)
            return;
        _ended = true;
        foreach (Step step in _steps)
        {
            if (step.Nested != null)
                step.Nested.Stop();
        }
    }

    Timeline Add(float duration, Timeline nested, Func<float, bool> run)
    {
        _steps.Add(new Step { Start = _mark, Duration = Mathf.Max(duration, 0f), Nested = nested, Run = run });
        return this;
    }

    IEnumerator Run()
    {
        while (!Advance())
        {
            yield return null;
            _elapsed += Time.deltaTime;
        }
    }

    bool Advance()
    {
        bool done = _elapsed >= _mark;
        for (int i = 0; i < _steps.Count && !_ended; i++)
        {
            Step step = _steps[i];
            if (step.Done)
                continue;
            if (step.Start <= _elapsed)
                step.Done = step.Run(_elapsed - step.Start);
            done &= step.Done;
        }
        if (done)
            _ended = true;
        return _ended;
    }
}

public static class TimelineExtensions
{
    public static Timeline Timeline(this MonoBehaviour owner, TimelineMode mode)
    {
        return new Timeline(owner);
    }
}
