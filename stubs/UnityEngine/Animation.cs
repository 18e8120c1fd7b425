// Stand-in for Unity's animation and assets: Animator (a humanoid rig found by bone names, which
// holds its rest pose each frame as the game's idle animation would), AnimationClip, TextAsset,
// AssetBundle over a folder of files, and the playables that play a clip: a playing graph moves
// its clips' time on by deltaTime x speed each frame. A clip is a blank placeholder: it moves no bone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
    }

    public sealed class Animator : Behaviour
    {
        private Dictionary<Transform, Quaternion> _rest;

        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

        /// <summary>The rig's bone of that role: the child transform named after it, or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone.ToString());

        /// <summary>Writes the rest pose over the bones, as the game's animation does before LateUpdate.</summary>
        internal void Evaluate()
        {
            Transform[] bones = Enum.GetValues(typeof(HumanBodyBones)).Cast<HumanBodyBones>()
                .Select(GetBoneTransform).Where(t => t != null).ToArray();
            _rest ??= bones.ToDictionary(t => t, t => t.localRotation);
            foreach (Transform t in bones) if (_rest.TryGetValue(t, out Quaternion q)) t.localRotation = q;
        }
    }

    public class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; } = "";
    }

    public sealed class AssetBundle : Object
    {
        private string _folder;

        /// <summary>A bundle is a folder of asset files; null when there is none at the path.</summary>
        public static AssetBundle LoadFromFile(string path) =>
            Directory.Exists(path) ? new AssetBundle { _folder = path, name = Path.GetFileName(path) } : null;

        /// <summary>An .anim file is a clip, any other file a text asset; null when the bundle has no such asset.</summary>
        public T LoadAsset<T>(string assetName) where T : Object
        {
            if (_folder == null) return null;
            foreach (string file in Directory.GetFiles(_folder).Where(f => Path.GetFileNameWithoutExtension(f) == assetName))
            {
                bool clip = Path.GetExtension(file) == ".anim";
                Object asset = clip
                    ? new AnimationClip { name = assetName }
                    : new TextAsset { name = assetName, text = File.ReadAllText(file) };
                if (asset is T found) return found;
            }
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects) => _folder = null;
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        private static readonly List<Graph> Graphs = new List<Graph>();

        internal sealed class Graph
        {
            internal bool Valid = true, Playing;
            internal DirectorUpdateMode Mode;
            internal readonly List<Animations.AnimationClipPlayable.Clip> Clips = new List<Animations.AnimationClipPlayable.Clip>();
        }

        internal Graph Data;

        public static PlayableGraph Create(string name)
        {
            var g = new PlayableGraph { Data = new Graph() };
            Graphs.Add(g.Data);
            return g;
        }

        public bool IsValid() => Data != null && Data.Valid;
        public void Play() { if (IsValid()) Data.Playing = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { if (IsValid()) Data.Mode = mode; }

        public void Destroy()
        {
            if (!IsValid()) return;
            Data.Valid = false;
            Graphs.Remove(Data);
        }

        internal static void AdvanceAll(float deltaTime)
        {
            foreach (Graph g in Graphs.Where(g => g.Playing && g.Mode != DirectorUpdateMode.Manual).ToList())
                foreach (var clip in g.Clips) clip.Time += deltaTime * clip.Speed;
        }

        internal static void DestroyAll()
        {
            foreach (Graph g in Graphs) g.Valid = false;
            Graphs.Clear();
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal sealed class Clip
        {
            internal double Time, Speed = 1d;
        }

        internal Clip Data;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var p = new AnimationClipPlayable { Data = new Clip() };
            graph.Data?.Clips.Add(p.Data);
            return p;
        }

        public double GetTime() => Data?.Time ?? 0d;
        public void SetTime(double time) { if (Data != null) Data.Time = time; }
        public double GetSpeed() => Data?.Speed ?? 0d;
        public void SetSpeed(double speed) { if (Data != null) Data.Speed = speed; }
        /// <summary>A clip's end and foot IK change nothing here: the time runs on and no bone moves.</summary>
        public void SetDuration(double duration) { }
        public void SetApplyFootIK(bool on) { }
    }

    public struct AnimationPlayableOutput
    {
        private Animator _target;
        private float _weight;
        private AnimationClipPlayable _source;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) =>
            new AnimationPlayableOutput { _target = target, _weight = 1f };

        public void SetSourcePlayable(AnimationClipPlayable source) => _source = source;
        public void SetWeight(float weight) => _weight = weight;
    }
}
