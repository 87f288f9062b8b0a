/*
 * Pairs a Unity animation Keyframe with a 2D position and holds no logic.
 */
using UnityEngine;

namespace Telnefen.Package.Tool
{
    public class AnimEventKeyframeSample
    {
        public Keyframe keyframe;
        public Vector2 pos;
    }
}
