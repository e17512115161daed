/*
 * Presents the left mouse button as one touch with finger id -1 on platforms without touch
 * support. While the button is held, and on the frame it is released, one touch is yielded, with
 * its delta measured from the previous touch this source yielded. After release, that previous
 * touch resets to Empty, so the next press starts with zero delta.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class UnityMouseSource : TouchSource
{
    public const int MOUSE_FINGER_ID = -1;

    private SingleTouch _previous;

    public override IEnumerable<SingleTouch> GetTouchesAndAdvance()
    {
        if (Input.mousePresent)
        {
            // With the button up and not just released, the source yields nothing.
            if (Input.GetMouseButton(0) || Input.GetMouseButtonUp(0))
            {
                _previous = TouchFromMouse(_previous);
                yield return _previous;
            }
            if (Input.GetMouseButtonUp(0))
            {
                _previous = SingleTouch.Empty;
            }
        }
    }

    public static SingleTouch TouchFromMouse(SingleTouch previousMouse)
    {
        var touch = new SingleTouch();

        touch.fingerId = UnityMouseSource.MOUSE_FINGER_ID;
        touch.time = Time.time;
        touch.position = Input.mousePosition;
        // The UI flag comes from the EventSystem's check for the pointer over a game object.
        touch.isOnUI = EventSystem.current.IsPointerOverGameObject();

        // A previous touch at (100,50) and a current one at (110,50) give a delta of (10,0) and
        // the phase Moved.
        if (previousMouse != SingleTouch.Empty)
        {
            touch.deltaPosition = touch.position - previousMouse.position;
            touch.deltaTime = Time.time - previousMouse.time;
        }
        else
        {
            touch.deltaPosition = Vector2.zero;
            touch.deltaTime = 0f;
        }

        // A press outranks a release, which outranks movement; no movement gives Stationary.
        touch.phase =
            Input.GetMouseButtonDown(0) ? TouchPhase.Began :
            (Input.GetMouseButtonUp(0) ? TouchPhase.Ended :
                (touch.deltaPosition != Vector2.zero ? TouchPhase.Moved : TouchPhase.Stationary)
            );

        return touch;
    }
}
