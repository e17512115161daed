/*
 * Value types shared by the touch code: TouchEvent holds one raw event queued per finger by a
 * realtime source, SingleTouch holds one finger's state for a frame, and MultiTouch pairs two of
 * them. SingleTouch.Empty, with every field at its default, serves as the "no touch" marker in
 * comparisons. SingleTouch equality compares finger, position, deltas, phase and time, but not the
 * UI flags.
 */
using UnityEngine;

public struct TouchEvent
{
    private static volatile int _nextId = 1;

    public static int GetEventID()
    {
        // Returns the current id and then increments it, so ids start at 1.
        return _nextId++;
    }

    public int eventId;
    public TouchSource source;
    public TouchPhase phase;
    public int fingerId;
    public float time;
    public int x;
    public int y;
    /// <summary>
    /// Set on the last event that a realtime source keeps as the seed for the next frame.
    /// </summary>
    public bool isStale;
}

public struct MultiTouch
{
    public static MultiTouch Empty = new MultiTouch();

    public SingleTouch first;
    public SingleTouch second;
}

public struct SingleTouch
{
    public static readonly SingleTouch Empty = new SingleTouch();

    public int fingerId;
    public Vector2 position;
    public Vector2 deltaPosition;
    public float deltaTime;
    public TouchPhase phase;
    public float time;
    public bool isOnUI;
    public bool beganOnUI;

    public SingleTouch(Touch touch)
    {
        fingerId = touch.fingerId;
        position = touch.position;
        deltaPosition = touch.deltaPosition;
        deltaTime = touch.deltaTime;
        phase = touch.phase;
        // Uses Time.time at construction, not a timestamp from the touch itself.
        time = Time.time;
        // The UI flags are filled in later by the source and by TouchInput.
        isOnUI = false;
        beganOnUI = false;
    }

    public bool IsOver(Collider col, bool blocking = false)
    {
        return IsOver(Camera.main, col, blocking);
    }

    /// <summary>
    /// Without blocking, the ray is tested against col alone, ignoring anything in front of it.
    /// With blocking, col must be the nearest collider the ray hits.
    /// </summary>
    public bool IsOver(Camera cam, Collider col, bool blocking = false)
    {
        var ray = cam.ScreenPointToRay(position);

        if (!blocking)
        {
            RaycastHit info;
            return col.Raycast(ray, out info, float.PositiveInfinity);
        }
        else
        {
            // If nothing is hit, hit stays null.
            float distance = float.MaxValue;
            Collider hit = null;
            RaycastHit[] hits = Physics.RaycastAll(ray, float.PositiveInfinity);
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].distance < distance)
                {
                    distance = hits[i].distance;
                    hit = hits[i].collider;
                }
            }

            return hit == col;
        }
    }

    public static bool operator ==(SingleTouch a, SingleTouch b)
    {
        // isOnUI and beganOnUI are left out, so touches that differ only in those flags compare
        // equal.
        return
            a.fingerId == b.fingerId &&
            a.position == b.position &&
            a.deltaPosition == b.deltaPosition &&
            a.deltaTime == b.deltaTime &&
            a.phase == b.phase &&
            a.time == b.time;
    }

    public static bool operator !=(SingleTouch a, SingleTouch b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        if (obj is SingleTouch)
        {
            return this == (SingleTouch)obj;
        }
        else
        {
            return false;
        }
    }
}
