// Stand-in for Unity's Animator, which does not run here: the parameters, and one layer's current
// state with its normalized time. There is no state machine: the host moves it with Play or
// CrossFadeInFixedTime where the controller's transitions would, and every state lasts one second.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public struct AnimatorStateInfo
    {
        internal string stateName;

        public int fullPathHash => stateName.GetHashCode();
        public float normalizedTime { get; internal set; }

        public bool IsName(string name) => name == stateName;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private string state = "";
        private float normalizedTime;
        private string nextState;
        private float transitionTimeLeft;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];

        public void SetTrigger(string name) => bools[name] = true;

        public void ResetTrigger(string name) => bools[name] = false;

        public void SetBool(string name, bool value) => bools[name] = value;

        /// <summary>Also reads a trigger, as in Unity.</summary>
        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo { stateName = state, normalizedTime = normalizedTime };
        }

        public bool IsInTransition(int layerIndex) => nextState != null;

        public void Play(string stateName)
        {
            state = stateName;
            normalizedTime = 0f;
            nextState = null;
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration)
        {
            nextState = stateName;
            transitionTimeLeft = fixedTransitionDuration;
        }

        /// <summary>Back to the default state, with every parameter cleared.</summary>
        public void Rebind()
        {
            bools.Clear();
            floats.Clear();
            Play("");
        }

        public void Update(float deltaTime)
        {
            normalizedTime += deltaTime;
            transitionTimeLeft -= deltaTime;
            if (nextState != null && transitionTimeLeft <= 0f) Play(nextState);
        }
    }
}
