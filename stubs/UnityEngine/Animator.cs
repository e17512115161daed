// Stand-in for the Unity engine's Animator and state machine behaviours, written from the calls of
// this project's scripts; not Unity's code. A controller is a set of named states, each with a length,
// an optional bool parameter that skips it, and its behaviours; nothing is animated.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Director;

namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        static readonly Dictionary<int, string> _hashes = new Dictionary<int, string>();
        readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();
        AnimatorState _state;
        float _stateTime;

        public float speed = 1f;
        public RuntimeAnimatorController runtimeAnimatorController;

        /// <summary>Host-facing: the parameters set so far and their values.</summary>
        public IDictionary<string, object> parameters { get { return _parameters; } }

        public static int StringToHash(string name)
        {
            // Ids come from string.GetHashCode, not Unity's own hash, so they need not match the
            // numbers Unity's StringToHash returns.
            int hash = name.GetHashCode();
            _hashes[hash] = name;
            return hash;
        }

        public void SetBool(string name, bool value) { _parameters[name] = value; }
        public bool GetBool(string name) { object value; return _parameters.TryGetValue(name, out value) && (bool)value; }
        public void SetInteger(string name, int value) { _parameters[name] = value; }
        public void SetInteger(int id, int value) { _parameters[_hashes[id]] = value; }
        public void SetTrigger(string name) { _parameters[name] = "trigger"; }

        public void Play(string stateName, int layer, float normalizedTime)
        {
            // The layer argument is ignored, and an unknown state name throws from First, whereas
            // Unity logs a message instead.
            var state = runtimeAnimatorController.states.First(s => s.name == stateName);
            Enter(state, normalizedTime * state.length);
        }

        void Enter(AnimatorState state, float time)
        {
            var info = new AnimatorStateInfo();
            if (_state != null)
                foreach (var behaviour in _state.behaviours) behaviour.OnStateExit(this, info, 0);
            _state = state;
            _stateTime = time;
            // Behaviours get an empty state info, layer 0 and an empty playable, unlike Unity,
            // which passes the real state data.
            foreach (var behaviour in state.behaviours) behaviour.OnStateEnter(this, info, 0, new AnimatorControllerPlayable());
        }

        /// <summary>As when its GameObject is deactivated: parameters and state back to their defaults.</summary>
        internal void ResetToDefaults()
        {
            _parameters.Clear();
            _state = null;
        }

        internal void Advance(float deltaTime)
        {
            if (runtimeAnimatorController == null) return;
            if (_state == null) Enter(runtimeAnimatorController.states.First(s => s.name == runtimeAnimatorController.defaultState), 0f);
            _stateTime += deltaTime * speed;
            var skip = _state.skipParameter != null && GetBool(_state.skipParameter);
            if (_state.name != runtimeAnimatorController.defaultState && (skip || (_state.length > 0f && _stateTime >= _state.length)))
                Enter(runtimeAnimatorController.states.First(s => s.name == runtimeAnimatorController.defaultState), 0f);
        }
    }

    public sealed class RuntimeAnimatorController : Object
    {
        public string defaultState = "default";
        public readonly List<AnimatorState> states = new List<AnimatorState>();

        /// <summary>A length of 0 or less never ends by itself.</summary>
        public AnimatorState AddState(string name, float length, string skipParameter = null, params StateMachineBehaviour[] behaviours)
        {
            var state = new AnimatorState { name = name, length = length, skipParameter = skipParameter, behaviours = behaviours };
            states.Add(state);
            return state;
        }
    }

    public sealed class AnimatorState
    {
        public string name;
        public float length;
        public string skipParameter;
        public StateMachineBehaviour[] behaviours;
    }

    public struct AnimatorStateInfo { }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex, AnimatorControllerPlayable controller) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}

namespace UnityEngine.Experimental.Director
{
    public struct AnimatorControllerPlayable { }
}
