using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Produces this frame's touches and moves the source on to the next frame.
/// </summary>
public abstract class TouchSource
{
    public abstract IEnumerable<SingleTouch> GetTouchesAndAdvance();
}

/// <summary>
/// Wraps an underlying realtime touch system.
/// There may be multiple events in a frame, but there will be at most one touch per finger.
/// </summary>
public abstract class RealtimeTouchSource : TouchSource
{
    /// <summary>
    /// Events are queued per finger and may arrive from another thread, so all access goes through
    /// Sync.
    /// </summary>
    private Dictionary<int, List<TouchEvent>> Events = new Dictionary<int, List<TouchEvent>>();
    private List<int> FingerIds = new List<int>();

    private object Sync = new object();

    public event Action<TouchEvent> OnTouchEvent;

    protected void RaiseTouchEvent(TouchEvent ev)
    {
        ev.source = this;
        ev.time = Time.realtimeSinceStartup;

        // Listeners get the event at once, before it is queued for the next frame poll.
        var callback = OnTouchEvent;
        if (callback != null) callback(ev);

        lock (Sync)
        {
            List<TouchEvent> list;
            if (!Events.TryGetValue(ev.fingerId, out list))
            {
                Events.Add(ev.fingerId, list = new List<TouchEvent>());
                FingerIds.Add(ev.fingerId);
            }
            list.Add(ev);
        }
    }

    public override IEnumerable<SingleTouch> GetTouchesAndAdvance()
    {
        lock (Sync)
        {
            var toRemove = new List<int>(Events.Count);

            foreach (var finger in Events)
            {
                int fingerId = finger.Key;
                var fingerEvents = finger.Value;

                var touch = new SingleTouch
                {
                    fingerId = fingerId,
                    deltaPosition = Vector2.zero,
                    deltaTime = 0f,
                    phase = TouchPhase.Stationary
                };

                bool fingerComplete = false;

                // Walks events newest first; the phase locks once it reaches Began, Ended or
                // Canceled, so that phase wins over later Moved events.
                for (int i = fingerEvents.Count - 1; i >= 0; i--)
                {
                    var ev = fingerEvents[i];
                    if (!touch.phase.In(TouchPhase.Began, TouchPhase.Ended, TouchPhase.Canceled))
                    {
                        // Last frame's stale seed leaves the phase Stationary.
                        if (!ev.isStale) touch.phase = ev.phase;
                    }
                    else
                    {
                        // A finger that has ended or just begun in this batch is dropped from the
                        // queue after this frame.
                        fingerComplete = true;
                    }

                    if (i == fingerEvents.Count - 1)
                    {
                        touch.position = new Vector2(ev.x, ev.y);
                        touch.time = ev.time;
                    }

                    // A cancel stops the walk, so the deltas stay at what was collected before it.
                    if (touch.phase == TouchPhase.Canceled) break;

                    // The delta runs from the oldest event's position to the newest; for example,
                    // positions 10, 20 and newest 30 give 20.
                    touch.deltaPosition = touch.position - new Vector2(ev.x, ev.y);
                }

                // An ended or canceled finger is dropped even when it had no other event queued.
                if (touch.phase.In(TouchPhase.Ended, TouchPhase.Canceled)) fingerComplete = true;

                if (touch.deltaPosition == Vector2.zero && touch.phase == TouchPhase.Moved)
                {
                    touch.phase = TouchPhase.Stationary;
                }

                if (fingerComplete)
                {
                    toRemove.Add(fingerId);
                }
                else
                {
                    // The newest event stays as a stale seed, so a still finger is reported as
                    // Stationary next frame.
                    var ev = fingerEvents[fingerEvents.Count - 1];
                    ev.isStale = true;
                    fingerEvents.Clear();
                    fingerEvents.Add(ev);
                }

                // The yield sits inside the lock, so Sync stays held until the caller finishes
                // iterating.
                yield return touch;
            }

            if (toRemove.Count == Events.Count)
            {
                Events.Clear();
                FingerIds.Clear();
            }
            else
            {
                foreach (int i in toRemove)
                {
                    Events.Remove(i);
                    FingerIds.Remove(i);
                }
            }
        }
    }
}
