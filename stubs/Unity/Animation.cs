// Stand-in for the Unity Editor: animation curves and clips as Unity keeps them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public float inWeight { get; set; }
        public float outWeight { get; set; }
        public int tangentMode { get; set; }

        public Keyframe(float time, float value) : this(time, value, 0, 0)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent) : this()
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get { return _keys.ToArray(); }
            set { _keys = value.OrderBy(k => k.time).ToList(); }
        }

        public int length
        {
            get { return _keys.Count; }
        }

        public Keyframe this[int index]
        {
            get { return _keys[index]; }
        }

        /// <summary>Adds the key in time order; a key at a time that already has one is refused (-1).</summary>
        public int AddKey(Keyframe key)
        {
            if (_keys.Any(k => k.time == key.time))
                return -1;
            int index = _keys.TakeWhile(k => k.time < key.time).Count();
            _keys.Insert(index, key);
            return index;
        }

        public int MoveKey(int index, Keyframe key)
        {
            _keys.RemoveAt(index);
            return AddKey(key);
        }

        /// <summary>Gives the key the slope between its neighbours on both sides.</summary>
        public void SmoothTangents(int index, float weight)
        {
            // The weight argument is ignored in this stub: the key simply takes the slope between
            // its neighbours, while Unity uses the weight when smoothing the tangents.
            Keyframe key = _keys[index];
            Keyframe prev = _keys[Math.Max(index - 1, 0)];
            Keyframe next = _keys[Math.Min(index + 1, _keys.Count - 1)];
            float slope = next.time == prev.time ? 0 : (next.value - prev.value) / (next.time - prev.time);
            key.inTangent = slope;
            key.outTangent = slope;
            _keys[index] = key;
        }
    }

    public class AnimationClip : Object
    {
        internal readonly List<UnityEditor.AnimationClipCurveData> _curves = new List<UnityEditor.AnimationClipCurveData>();

        public bool legacy { get; set; }

        public float length
        {
            get { return _curves.Count == 0 ? 0 : _curves.Max(c => c.curve.length == 0 ? 0 : c.curve[c.curve.length - 1].time); }
        }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            _curves.RemoveAll(c => c.path == relativePath && c.type == type && c.propertyName == propertyName);
            if (curve != null)
                _curves.Add(new UnityEditor.AnimationClipCurveData { path = relativePath, type = type, propertyName = propertyName, curve = curve });
        }

        public void ClearCurves()
        {
            _curves.Clear();
        }

        internal override Object CloneObject()
        {
            var copy = new AnimationClip { legacy = legacy };
            foreach (var c in _curves)
                copy.SetCurve(c.path, c.type, c.propertyName, new AnimationCurve(c.curve.keys));
            return copy;
        }
    }
}

namespace UnityEditor
{
    public struct EditorCurveBinding
    {
        public string path;
        public Type type;
        public string propertyName;
    }

    public class AnimationClipCurveData
    {
        public string path;
        public Type type;
        public string propertyName;
        public UnityEngine.AnimationCurve curve;

        public AnimationClipCurveData()
        {
        }

        public AnimationClipCurveData(EditorCurveBinding binding)
        {
            path = binding.path;
            type = binding.type;
            propertyName = binding.propertyName;
        }
    }

    public static class AnimationUtility
    {
        public static EditorCurveBinding[] GetCurveBindings(UnityEngine.AnimationClip clip)
        {
            return clip._curves.Select(c => new EditorCurveBinding { path = c.path, type = c.type, propertyName = c.propertyName }).ToArray();
        }

        public static UnityEngine.AnimationCurve GetEditorCurve(UnityEngine.AnimationClip clip, EditorCurveBinding binding)
        {
            var data = clip._curves.FirstOrDefault(c => c.path == binding.path && c.type == binding.type && c.propertyName == binding.propertyName);
            return data == null ? null : new UnityEngine.AnimationCurve(data.curve.keys);
        }
    }
}
