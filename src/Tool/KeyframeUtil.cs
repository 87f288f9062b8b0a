using UnityEngine;

namespace Telnefen.Package.Tool
{
    public enum TangentMode
    {
        Editable = 0,
        Smooth = 1,
        Linear = 2,
        Stepped = Linear | Smooth,
    }

    /// <summary>
    /// Tangent modes kept in Keyframe.tangentMode: bit 0 broken, bits 1-2 the left mode, bits 3-4 the right mode.
    /// </summary>
    public class KeyframeUtil
    {
        private const int kBrokenMask = 1;
        private const int kLeftTangentMask = 3 << 1;
        private const int kRightTangentMask = 3 << 3;

        public static Keyframe GetNew(float time, float value, TangentMode leftMode, TangentMode rightMode)
        {
            Keyframe key = new Keyframe(time, value);
            key.tangentMode = (int)leftMode << 1 | (int)rightMode << 3 | (leftMode != rightMode ? kBrokenMask : 0);
            return key;
        }

        /// <summary>
        /// Sets the broken flag on a boxed Keyframe; the caller unboxes it afterwards.
        /// </summary>
        public static void SetKeyBroken(object keyframe, bool broken)
        {
            var property = typeof(Keyframe).GetProperty("tangentMode");
            int mode = (int)property.GetValue(keyframe);
            property.SetValue(keyframe, broken ? mode | kBrokenMask : mode & ~kBrokenMask);
        }

        public static TangentMode GetKeyTangentMode(Keyframe keyframe, int leftRight)
        {
            if (leftRight == 0)
                return (TangentMode)((keyframe.tangentMode & kLeftTangentMask) >> 1);
            return (TangentMode)((keyframe.tangentMode & kRightTangentMask) >> 3);
        }
    }
}
