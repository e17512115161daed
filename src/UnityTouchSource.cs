/*
 * Wraps Unity's touches for the frame as SingleTouch values in Input order, marking each as on UI
 * when the EventSystem reports its finger over a UI object.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class UnityTouchSource : TouchSource
{
    public override IEnumerable<SingleTouch> GetTouchesAndAdvance()
    {
        for (int i = 0; i < Input.touchCount; i++)
        {
            var touch = new SingleTouch(Input.GetTouch(i));
            touch.isOnUI = EventSystem.current.IsPointerOverGameObject(touch.fingerId);
            yield return touch;
        }
    }
}
