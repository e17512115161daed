/*
 * Merges the touches of each TouchSource into one list that is rebuilt in every Update, readable
 * through static lookups by index or by finger id. A finger whose touch began over UI is
 * remembered, so its later phases carry beganOnUI until it vanishes from a frame. touchCount and
 * idleTime are refreshed each frame, and idleTime grows while no touch is present. GetMultiTouch
 * fills first and second slots, preferring the fingers that held them on the previous call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TouchInput : MonoBehaviour
{
    private List<TouchSource> _sources = new List<TouchSource>();
    private List<SingleTouch> _touchesByIndex = new List<SingleTouch>();

    /// <summary>
    /// Maps a finger id to its position in _touchesByIndex for the current frame.
    /// </summary>
    private Dictionary<int, int> _touchesByFinger = new Dictionary<int, int>();
    /// <summary>
    /// Fingers whose touch began over UI.
    /// </summary>
    private HashSet<int> _uiTouches = new HashSet<int>();

    public static TouchInput instance { get; private set; }
    public static int touchCount { get; private set; }
    public static float idleTime { get; set; }

    void Awake()
    {
        // A second instance throws, so the static accessors always refer to one object.
        if (!ReferenceEquals(instance, null))
        {
            throw new InvalidOperationException("Only one instance of touch manager can be present in an application.");
        }

        instance = this;
        idleTime = 0f;

        // Touch where it is supported, else the mouse as a touch.
        if (Input.touchSupported) _sources.Add(new UnityTouchSource());
        else _sources.Add(new UnityMouseSource());
    }

    void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    void Update()
    {
        // Everything is cleared each frame, so indices and finger lookups are valid only for the
        // current frame.
        _touchesByIndex.Clear();
        _touchesByFinger.Clear();
        TouchInput.touchCount = 0;

        for (int i = 0; i < _sources.Count; i++)
        {
            foreach (SingleTouch touch in _sources[i].GetTouchesAndAdvance())
            {
                SingleTouch fixedTouch = touch;
                if (fixedTouch.phase == TouchPhase.Began)
                {
                    if (fixedTouch.isOnUI)
                    {
                        fixedTouch.beganOnUI = true;
                        _uiTouches.Add(fixedTouch.fingerId);
                    }
                }
                else if (_uiTouches.Contains(fixedTouch.fingerId))
                {
                    fixedTouch.beganOnUI = true;
                }

                _touchesByIndex.Add(fixedTouch);
                _touchesByFinger.Add(fixedTouch.fingerId, _touchesByIndex.Count - 1);
            }
        }

        // A finger absent from this frame leaves the UI set, so a new touch that reuses its id is
        // not tagged.
        _uiTouches.RemoveWhere(fingerId => !_touchesByFinger.ContainsKey(fingerId));

        TouchInput.touchCount = _touchesByIndex.Count;

        // At 60 fps, two seconds without any touch bring idleTime to about 2.
        if (TouchInput.touchCount > 0) TouchInput.idleTime = 0f;
        else TouchInput.idleTime += Time.deltaTime;
    }

    public static SingleTouch GetSingleTouch(int index)
    {
        // The index must be below touchCount; the list's own bounds check is the only check.
        return instance._touchesByIndex[index];
    }

    public static SingleTouch GetFinger(int fingerId)
    {
        // An unknown finger gives SingleTouch.Empty.
        SingleTouch touch = SingleTouch.Empty;
        int index;

        if (instance._touchesByFinger.TryGetValue(fingerId, out index))
        {
            touch = TouchInput.GetSingleTouch(index);
        }

        return touch;
    }

    /// <summary>
    /// current is both input and output: it holds last call's slots and is replaced only when a
    /// first touch is found.
    /// </summary>
    public static bool GetMultiTouch(ref MultiTouch current)
    {
        MultiTouch multi = MultiTouch.Empty;
        bool valid = false;

        if (TouchInput.touchCount > 0)
        {
            for (int i = 0; i < TouchInput.touchCount; i++)
            {
                SingleTouch touch = GetSingleTouch(i);

                // The first slot takes the earliest touch that matches the previous first finger,
                // or any touch once that slot was empty, ended or canceled.
                if (multi.first == SingleTouch.Empty && (
                    current.first == SingleTouch.Empty ||
                    current.first.fingerId == touch.fingerId ||
                    current.first.phase.In(TouchPhase.Ended, TouchPhase.Canceled)
                ))
                {
                    multi.first = touch;
                    valid = true;
                }
                // The second slot uses the same rule but skips the touch already in first. With
                // previous slots 3 and 5 and a frame listing 5 then 3, finger 5 goes to second and
                // 3 to first.
                if (multi.second == SingleTouch.Empty && touch != multi.first && (
                    current.second == SingleTouch.Empty ||
                    current.second.fingerId == touch.fingerId ||
                    current.second.phase.In(TouchPhase.Ended, TouchPhase.Canceled)
                ))
                {
                    multi.second = touch;
                }
            }
        }

        // A false result leaves current untouched, which also happens when touches exist but none
        // fits the first slot.
        if (valid)
        {
            current = multi;
        }

        return valid;
    }
}
