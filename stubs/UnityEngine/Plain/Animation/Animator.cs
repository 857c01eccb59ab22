// Stand-in for the Unity engine: Animator and its controller types, keeping parameter values only (nothing is animated).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        Head = 10,
        LeftHand = 17,
        RightHand = 18,
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public int nameHash { get { return Animator.StringToHash(name); } }
    }

    public class AnimationClip : Object
    {
        /// <summary>Poses the object as at time in the clip; a clip here has no curves, so nothing moves.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
        }
    }

    /// <summary>The controller an Animator runs; here it only holds the parameters and clips it
    /// declares (set by whoever builds it).</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        private Dictionary<int, bool> bools;
        private Dictionary<int, float> floats;
        private Dictionary<HumanBodyBones, Transform> bones;
        // Instantiate copies fields as they are, so the collections are made again for each new owner.
        private int keptFor;

        private void Own()
        {
            if (keptFor == GetInstanceID() && bools != null) return;
            keptFor = GetInstanceID();
            bools = bools == null ? new Dictionary<int, bool>() : new Dictionary<int, bool>(bools);
            floats = floats == null ? new Dictionary<int, float>() : new Dictionary<int, float>(floats);
            bones = bones == null ? new Dictionary<HumanBodyBones, Transform>() : new Dictionary<HumanBodyBones, Transform>(bones);
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public float speed { get; set; } = 1f;

        /// <summary>The state last cross-faded to (stand-in only, for reading back).</summary>
        public string currentState { get; private set; }

        /// <summary>True when bones were mapped with SetBoneTransform.</summary>
        public bool isHuman
        {
            get { Own(); return bones.Count > 0; }
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var c = runtimeAnimatorController;
                return c != null && c.parameters != null ? (AnimatorControllerParameter[])c.parameters.Clone() : new AnimatorControllerParameter[0];
            }
        }

        /// <summary>A stable hash of the name (FNV-1a), the same in every run.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char ch in name ?? "")
                {
                    h ^= ch;
                    h *= 16777619;
                }
                return (int)h;
            }
        }

        public void SetBool(int id, bool value) { Own(); bools[id] = value; }
        public bool GetBool(int id) { Own(); return bools.TryGetValue(id, out var b) && b; }
        public void SetFloat(int id, float value) { Own(); floats[id] = value; }
        public float GetFloat(int id) { Own(); return floats.TryGetValue(id, out var f) ? f : 0f; }

        /// <summary>No states exist here.</summary>
        public bool HasState(int layerIndex, int stateID)
        {
            return false;
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration)
        {
            currentState = stateName;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            Own();
            return bones.TryGetValue(humanBoneId, out var t) ? t : null;
        }

        /// <summary>Stand-in only: maps a humanoid bone to a transform (what an avatar does in Unity).</summary>
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone)
        {
            Own();
            if (bone == null) bones.Remove(humanBoneId);
            else bones[humanBoneId] = bone;
        }
    }
}
