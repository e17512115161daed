// Stand-in for the Unity engine's UI, events and event system, written from the calls of this
// project's scripts; not Unity's code. Nothing is drawn: the host reads texts, colours and alphas.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent
    {
        readonly List<Action> _listeners = new List<Action>();

        public void AddListener(Action call) { _listeners.Add(call); }

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        readonly List<Action<T0>> _listeners = new List<Action<T0>>();

        public void AddListener(Action<T0> call) { _listeners.Add(call); }

        public void Invoke(T0 arg0)
        {
            foreach (var call in _listeners.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public sealed class Text : Graphic
    {
        public string text = string.Empty;
    }

    public sealed class Image : Graphic { }

    public sealed class Button : Behaviour
    {
        public readonly Events.UnityEvent onClick = new Events.UnityEvent();
    }

    public sealed class Dropdown : Behaviour
    {
        public sealed class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        int _value;

        public List<OptionData> options = new List<OptionData>();
        public readonly Events.UnityEvent<int> onValueChanged = new Events.UnityEvent<int>();

        /// <summary>Clamped to the options; a change raises onValueChanged.</summary>
        public int value
        {
            get { return _value; }
            set
            {
                var clamped = Mathf.Clamp(value, 0, options.Count - 1);
                if (clamped == _value) return;
                _value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }
}

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        internal static readonly HashSet<int> pointersOverUI = new HashSet<int>();

        public static EventSystem current { get; private set; }

        void Awake() { current = this; }

        public bool IsPointerOverGameObject() { return IsPointerOverGameObject(-1); }

        /// <summary>
        /// Reads a set the host fills and casts no UI ray, unlike Unity, which checks through its
        /// raycasters whether that pointer is over a UI object.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) { return pointersOverUI.Contains(pointerId); }
    }
}
