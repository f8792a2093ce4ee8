// Stand-in for the engine's animation (UnityEngine: Animator, RuntimeAnimatorController, AnimationClip, AnimationEvent, clip and
// state infos): clips are named lengths without curves; the animator plays its controller's first clip, a trigger naming a clip
// blends over to it and a clip that does not loop goes back to the first; time advances each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public partial class AnimationEvent
    {
        public string functionName, stringParameter;
        public float time;
        public int intParameter;
    }

    public partial class AnimationClip : Object
    {
        public float length = 1f;
        public bool isLooping;
        public AnimationEvent[] events = new AnimationEvent[0];
        /// <summary>
        /// This stub does nothing here, whereas Unity poses the object's animated properties as
        /// they are at the given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    public partial struct AnimatorStateInfo
    {
        public float normalizedTime;
    }

    public partial class Animator : Behaviour
    {
        const float Blend = 0.15f;
        public RuntimeAnimatorController runtimeAnimatorController;
        [NonSerialized] AnimationClip cur, next;
        [NonSerialized] float curTime, nextTime, blendTime;

        public Animator() { Engine.tickers.Add(this); }

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null ? (AnimatorControllerParameter[])runtimeAnimatorController.parameters.Clone() : new AnimatorControllerParameter[0];
        AnimationClip First => runtimeAnimatorController != null && runtimeAnimatorController.animationClips.Length > 0 ? runtimeAnimatorController.animationClips[0] : null;

        /// <summary>
        /// Here the trigger starts a blend to the clip with the same name, ignoring parameters and
        /// transitions. In Unity, SetTrigger sets a trigger parameter that the controller's
        /// transitions consume.
        /// </summary>
        public void SetTrigger(string name)
        {
            if (runtimeAnimatorController == null) return;
            var c = Array.Find(runtimeAnimatorController.animationClips, x => x != null && x.name == name);
            if (c != null) { next = c; nextTime = 0f; blendTime = 0f; }
        }

        public bool IsInTransition(int layer) => next != null;
        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (cur == null) cur = First;
            if (cur != null) clips.Add(new AnimatorClipInfo { clip = cur, weight = next != null ? 1f - blendTime / Blend : 1f });
        }
        public void GetNextAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (next != null) clips.Add(new AnimatorClipInfo { clip = next, weight = blendTime / Blend });
        }
        static AnimatorStateInfo Info(AnimationClip c, float t) => c == null ? default
            : new AnimatorStateInfo { normalizedTime = c.length > 0f ? t / c.length : 0f };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { if (cur == null) cur = First; return Info(cur, curTime); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => Info(next, nextTime);

        internal override void Tick(float dt)
        {
            if (cur == null) { cur = First; curTime = 0f; }
            curTime += dt;
            if (next != null)
            {
                nextTime += dt;
                blendTime += dt;
                if (blendTime >= Blend) { cur = next; curTime = nextTime; next = null; }
            }
            else if (cur != null && !cur.isLooping && curTime >= cur.length && First != null && cur != First)
            {
                next = First; nextTime = 0f; blendTime = 0f;
            }
        }
    }
}
