/*
 * Editor utilities that shrink AnimationClip data. TrimAnimationClip copies a clip, removes curve
 * keys that change too little to matter, and rounds values and tangents to three decimals.
 * CompressAnimationClip only rounds every key, time included, and SaveAnim writes either kind of
 * copy as an asset. RoundAnim works on the text of an animation file instead: it rounds decimal
 * numbers on matching lines and rewrites the file in place. On the trim path, TrimClipData picks a
 * position, rotation or scale trimmer by property name, and each trimmer reads samples from
 * TakeSamples; their results live in static buffers shared by all these calls, so the calls are
 * not reentrant. CurveExtension recomputes linear and smooth tangents for a curve's keys.
 */
using UnityEditor;
using UnityEngine;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;

namespace Telnefen.Package.Tool
{


    public class AnimEventTool : EditorWindow
    {

        /// <summary>
        /// Pairs a key with its (time, value) point. Because this is a class, writing
        /// samples[i].keyframe.outTangent changes the stored sample, while a local copy of
        /// .keyframe is a separate struct value.
        /// </summary>
        private class KeyframeSample
        {
            public enum Type
            {
                Position,
                Rotation,
                Scale,
                Other
            }
            public Keyframe keyframe;
            public Vector2 pos;
        }

        /// <summary>
        /// These set how far a trimmed curve may drift before a key is kept; the rotation threshold
        /// is also multiplied by m_depthScale and by the property-name depth.
        /// </summary>
        private static float m_positionError = 0.01f;
        private static float m_rotationError = 0.01f;
        private static float m_scaleError = 0.01f;
        private static float m_depthScale = 1.25f;
        /// <summary>
        /// These are shared result buffers: TrimClipData, the trim methods and TakeSamples clear
        /// and refill them, so a returned list is valid only until the next trim call.
        /// </summary>
        private static List<Keyframe> __keyframes = new List<Keyframe>();
        private static List<KeyframeSample> __samples = new List<KeyframeSample>();


        /// <summary>
        /// 裁减动画Clip,去除无用的帧
        /// </summary>
        /// <param name="clip"></param>
        /// <param name="overwrite"></param>
        public static AnimationClip TrimAnimationClip(AnimationClip clip, bool overwrite = false)
        {
            // A clip that is not saved as an asset has no path, and then null is returned without
            // any work.
            string path = AssetDatabase.GetAssetPath(clip);
            if (!string.IsNullOrEmpty(path))
            {
                EditorCurveBinding[] bindings = AnimationUtility.GetCurveBindings(clip);
                // The copy keeps the clip's settings, and ClearCurves empties it, so only the
                // curves set in the loop below end up in the result; the source clip is not
                // changed.
                AnimationClip newAnim = GameObject.Instantiate(clip);
                newAnim.ClearCurves();

                for (int i = 0; i < bindings.Length; i++)
                {
                    AnimationCurve curve = AnimationUtility.GetEditorCurve(clip, bindings[i]);
                    // TrimClipData falls back to the curve read above when this binding-built data
                    // has no curve of its own.
                    AnimationClipCurveData curveData = new AnimationClipCurveData(bindings[i]);
                    // Any property whose name contains Scale, such as m_LocalScale.x, skips key
                    // trimming here and is instead filtered as a whole in the else branch.
                    if (curveData.propertyName.IndexOf("Scale") == -1)
                    {
                        // Keys are removed first, then values, tangents and weights are rounded to
                        // three decimals; key times are left as they are.
                        curveData = TrimClipData(curveData, curve);
                        var tempCurve = new AnimationCurve();
                        var keyframes = curveData.curve.keys;
                        for (int j = 0; j < keyframes.Length; j++)
                        {
                            var keyframe = keyframes[j];
                            keyframe.value = (float)Math.Round(keyframe.value, 3);
                            keyframe.inTangent = (float)Math.Round(keyframe.inTangent, 3);
                            keyframe.outTangent = (float)Math.Round(keyframe.outTangent, 3);
                            keyframe.inWeight = (float)Math.Round(keyframe.inWeight, 3);
                            keyframe.outWeight = (float)Math.Round(keyframe.outWeight, 3);
                            tempCurve.AddKey(keyframe);
                        }
                        curveData.curve = tempCurve;
                        newAnim.SetCurve(curveData.path, curveData.type, curveData.propertyName, curveData.curve);
                    }
                    else
                    {
                        // A scale curve is kept only if some key leaves the band 0.95 to 1.05. For
                        // keys 1.0, 1.02 and 0.98 the whole curve is dropped from the copy, while
                        // a single key at 1.2 keeps it with all its keys, rounded.
                        bool keepCurve = false;
                        for (int j = 0; j < curve.keys.Length; j++)
                        {
                            var keyframe = curve.keys[j];
                            if (keyframe.value < 0.95f || keyframe.value > 1.05f)
                            {
                                keepCurve = true;
                                break;

                            }

                        }
                        if (keepCurve)
                        {
                            var tempData = curveData;
                            var tempCurve = new AnimationCurve();
                            var keyframes = curve.keys;
                            for (int j = 0; j < keyframes.Length; j++)
                            {
                                var keyframe = keyframes[j];
                                keyframe.value = (float)Math.Round(keyframe.value, 3);
                                keyframe.inTangent = (float)Math.Round(keyframe.inTangent, 3);
                                keyframe.outTangent = (float)Math.Round(keyframe.outTangent, 3);
                                keyframe.inWeight = (float)Math.Round(keyframe.inWeight, 3);
                                keyframe.outWeight = (float)Math.Round(keyframe.outWeight, 3);
                                tempCurve.AddKey(keyframe);
                            }
                            tempData.curve = tempCurve;
                            newAnim.SetCurve(tempData.path, tempData.type, tempData.propertyName, tempData.curve);

                        }
                    }

                }
                return newAnim;

            }
            else
            {
                return null;
            }
        }



        /// <summary>
        /// 压缩动画的小数点位数
        /// </summary>
        /// <param name="clip"></param>
        /// <returns></returns>
        public static AnimationClip CompressAnimationClip(AnimationClip clip)
        {

            // Rounds every key of every curve to three decimals, time included, without removing
            // any key; the result is a fresh copy, as with TrimAnimationClip, and clip is not
            // changed.
            EditorCurveBinding[] bindings = AnimationUtility.GetCurveBindings(clip);

            AnimationClip newAnim = GameObject.Instantiate(clip);
            newAnim.ClearCurves();

            for (int i = 0; i < bindings.Length; i++)
            {
                AnimationCurve curve = AnimationUtility.GetEditorCurve(clip, bindings[i]);
                AnimationClipCurveData curveData = new AnimationClipCurveData(bindings[i]);

                // The curve read from the clip is used when the binding-built data has none; a
                // binding whose curve still cannot be found is skipped and left out of the copy.
                if (curveData.curve == null)
                {
                    curveData.curve = curve;
                }

                if (curveData.curve == null || curveData.curve.keys == null)
                {
                    continue;
                }

                AnimationCurve tempCurve = new AnimationCurve();
                var keyframes = curveData.curve.keys;
                for (int j = 0; j < keyframes.Length; j++)
                {
                    var keyframe = keyframes[j];
                    // Example: a key at 0.0333333 s moves to 0.033 s, and a value of 1.23456
                    // becomes 1.235.
                    keyframe.time = (float)Math.Round(keyframe.time, 3);
                    keyframe.value = (float)Math.Round(keyframe.value, 3);
                    keyframe.inTangent = (float)Math.Round(keyframe.inTangent, 3);
                    keyframe.outTangent = (float)Math.Round(keyframe.outTangent, 3);
                    keyframe.inWeight = (float)Math.Round(keyframe.inWeight, 3);
                    keyframe.outWeight = (float)Math.Round(keyframe.outWeight, 3);
                    tempCurve.AddKey(keyframe);
                }
                curveData.curve = tempCurve;
                newAnim.SetCurve(curveData.path, curveData.type, curveData.propertyName, curveData.curve);

            }
            return newAnim;






        }

        public static void SaveAnim(AnimationClip clip, string targetPath)
        {
            // CreateAsset needs an object that is not an asset yet, which holds for the copies
            // returned by the two methods above; SaveAssets then writes pending asset changes to
            // disk.
            AssetDatabase.CreateAsset(clip, targetPath);
            AssetDatabase.SaveAssets();
        }


        /// <summary>
        /// Text buffer reused by RoundAnim: it is created once with room for 50,000,000 characters
        /// and is emptied, not reallocated, on later calls.
        /// </summary>
        static StringBuilder _cacheSb = null;

        private static readonly char[] WriteSpaceChars = new char[] { ' ', '\t', '\r', '\n' };





        /// <summary>
        /// 动画小数点取3位有效数字
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool RoundAnim(string path)
        {

            try
            {
                // A missing file returns false with nothing written; any exception while reading
                // or writing is logged and also returns false.
                if (!File.Exists(path))
                {
                    return false;
                }

                if (_cacheSb == null)
                {
                    _cacheSb = new StringBuilder(50000000);
                }

                string lineTxt = "";
                // The pattern takes an optional minus, the integer digits, a point and digits, so
                // "19.999998" becomes "20". Tokens without a point are left alone.
                Regex numReg = new Regex(@"-?\d*\.\d+");
                StringBuilder stringBuilder = _cacheSb;
                stringBuilder.Length = 0;
                using (StreamReader streamReader = new StreamReader(path))
                {
                    while (streamReader.Peek() > 0)
                    {
                        lineTxt = streamReader.ReadLine();
                        // Only lines that contain one of these words anywhere are rewritten, by a
                        // plain substring test; every other line is copied unchanged.
                        if (lineTxt.Contains("time") || lineTxt.Contains("value") || lineTxt.Contains("inSlope") || lineTxt.Contains("outSlope") || lineTxt.Contains("inWeight") || lineTxt.Contains("outWeight") || lineTxt.Contains("m_Center") || lineTxt.Contains("m_Extent"))
                        {
                            // Splitting on single spaces keeps the original spacing, because the
                            // tokens, empty ones from runs of spaces included, are joined again
                            // with one space each.
                            string[] arrFloat = lineTxt.Split(' ');
                            string lineTxt2 = string.Empty;
                            for (int i = 0; i < arrFloat.Length; i++)
                            {
                                // Only the first decimal in a token is rounded, but Replace
                                // changes every copy of that text within the token, so
                                // "0.12345678," becomes "0.123,". A token with no match fails to
                                // parse and stays as it was.
                                var match = numReg.Match(arrFloat[i]);
                                float val;
                                if (float.TryParse(match.Groups[0].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                                {
                                    arrFloat[i] = arrFloat[i].Replace(match.Groups[0].Value, Math.Round(val, 3).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                }
                                lineTxt2 += arrFloat[i];
                                if (i < arrFloat.Length - 1)
                                {
                                    lineTxt2 += " ";
                                }
                            }
                            stringBuilder.AppendLine(lineTxt2);
                        }
                        else
                        {
                            stringBuilder.AppendLine(lineTxt);
                        }
                    }
                    streamReader.Close();
                }
                //写入动画文件
                using (StreamWriter sw = new StreamWriter(path, false))
                {
                    sw.Write(stringBuilder.ToString());
                    sw.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return false;
            }

        }


        /// <summary>
        /// Returns curveData as given for curves not on Transform, for curves with one key, and for
        /// Transform properties other than position, rotation and scale; for the rest, the chosen
        /// trimmer decides which keys stay.
        /// </summary>
        static AnimationClipCurveData TrimClipData(AnimationClipCurveData curveData, AnimationCurve curve = null)
        {
            //不修改非transfrom属性
            var keyframes = __keyframes; keyframes.Clear();
            var samples = __samples; samples.Clear();

            // curve is the fallback for data built from a binding alone, which is how
            // TrimAnimationClip passes it.
            if (curveData.curve == null && curve != null)
            {
                curveData.curve = curve;
            }

            if (curveData.type != typeof(Transform) || curveData.curve.length == 1)
            {
                return curveData;
            }
            string propertyName = curveData.propertyName;
            int level = propertyName.Split('/').Length;
            KeyframeSample.Type type = KeyframeSample.Type.Other;
            // Scale is tested first, so a name containing both words goes to the scale trimmer;
            // m_LocalPosition.y goes to position and m_LocalRotation.w to rotation.
            if (propertyName.IndexOf("Scale") != -1)
            {
                keyframes = TrimScaleKeyframes(curveData);
            }
            else if (propertyName.IndexOf("Position") != -1)
            {
                keyframes = TrimPositionKeyframes(curveData);
            }
            else if (propertyName.IndexOf("Rotation") != -1)
            {
                keyframes = TrimRotationKeyframes(curveData);
            }
            else
            {
                // Other Transform curves, such as Euler angles, are returned untrimmed.
                return curveData;
            }


            var count = curveData.curve.keys.Length;
            Assert(keyframes.Count >= 2);
            // The new AnimationCurve is built from a copy of the shared buffer, so it does not
            // change when the buffer is reused; when no key was dropped, the incoming curveData
            // and its curve are returned as they were.
            if (keyframes.Count != count)
            {
                AnimationClipCurveData newData = new AnimationClipCurveData();
                newData.path = curveData.path;
                newData.propertyName = curveData.propertyName;
                newData.type = curveData.type;
                newData.curve = new AnimationCurve(keyframes.ToArray());
                curveData = newData;
            }
            return curveData;
        }

        /// <summary>
        /// Keeps the first and last key, plus each interior key that is a turning point, lets the
        /// value drift more than m_positionError from the last kept key, or shows a tangent jump;
        /// the key just before each kept interior key is kept too.
        /// </summary>
        static List<Keyframe> TrimPositionKeyframes(AnimationClipCurveData curveData)
        {
            var keyframes = __keyframes;
            keyframes.Clear();

            float maxValue, minValue, averageValue;
            var samples = TakeSamples(curveData, out maxValue, out minValue, out averageValue);

            int level = curveData.propertyName.Split('/').Length;
            int sampleCount = samples.Count;
            bool deferExpend = false;
            Keyframe candidateKeyframe = new Keyframe();
            float error = Mathf.Abs(m_positionError);
            float prevDiffValue = 0;
            // With fewer than two keys there are no segments to compare, so the keys are logged
            // and returned as they are.
            if (samples.Count < 2)
            {
                Debug.LogError("keyframe count有异常: " + curveData.path);
                for (int i = 0; i < samples.Count; i++)
                {
                    keyframes.Add(samples[i].keyframe);
                }
                return keyframes;
            }

            // The first key's out tangent becomes the straight slope to the second key; this
            // changes the stored sample, so the key added carries the new tangent.
            samples[0].keyframe.outTangent = (samples[1].keyframe.value - samples[0].keyframe.value) / (samples[1].keyframe.time - samples[0].keyframe.time);
            keyframes.Add(samples[0].keyframe);
            for (int i = 1; i < sampleCount - 1; i++)
            {
                var kfSample = samples[i];
                var kf = kfSample.keyframe;
                bool needAdd = false;
                // These are the slopes of the segments before and after key i. A product below
                // -1e-05 means they point in opposite directions, so key i is a peak or dip and is
                // kept.
                float leftK = (samples[i].pos.y - samples[i - 1].pos.y) / (samples[i].pos.x - samples[i - 1].pos.x);
                float rightK = (samples[i + 1].pos.y - samples[i].pos.y) / (samples[i + 1].pos.x - samples[i].pos.x);

                float diffValue = samples[i].pos.y - samples[i - 1].pos.y;
                // prevDiffValue sums the steps since the last kept key, which equals the change in
                // value since that key; it resets to zero whenever a key is kept.
                prevDiffValue += diffValue;
                if (Mathf.Abs(prevDiffValue) <= error)
                {
                    var inTan1 = samples[i - 1].keyframe.outTangent;
                    var inTan2 = samples[i].keyframe.inTangent;
                    var outTan1 = samples[i].keyframe.outTangent;
                    var outTan2 = samples[i + 1].keyframe.inTangent;
                    // Even within the drift limit, a key is kept when the out tangent of the key
                    // before differs from key i's in tangent by more than 0.1, or when the same
                    // holds on its right side.
                    if (Mathf.Abs(inTan1 - inTan2) > 0.1f || Mathf.Abs(outTan1 - outTan2) > 0.1f)
                    {
                        needAdd = true;
                    }
                }

                // Example with m_positionError 0.01 and matching tangents: values 0, 0.002, 0.004
                // and 0.02 at times 0 to 3 keep only the first and last key, because the interior
                // drift stays at or below 0.01 and both slopes are positive.
                if (leftK * rightK < -1e-05f || Mathf.Abs(prevDiffValue) > error || needAdd)
                {
                    // When deferExpend is set, candidateKeyframe is always the key at i - 1, so it
                    // is added before key i to hold the curve's shape into the kept key.
                    if (deferExpend)
                    {
                        keyframes.Add(candidateKeyframe);
                        deferExpend = false;
                    }
                    keyframes.Add(kf);
                    prevDiffValue = 0;
                }
                else
                {
                    deferExpend = true;
                    candidateKeyframe = kf;
                }
            }
            // The last key's in tangent becomes the straight slope from the key before it.
            samples[sampleCount - 1].keyframe.inTangent = (samples[sampleCount - 1].keyframe.value - samples[sampleCount - 2].keyframe.value) / (samples[sampleCount - 1].keyframe.time - samples[sampleCount - 2].keyframe.time);
            keyframes.Add(samples[sampleCount - 1].keyframe);
            // When only the two ends remain and their values differ by less than m_positionError,
            // both are rebuilt through KeyframeUtil.GetNew with Linear in and out modes, at the
            // same time and value.
            if (keyframes.Count == 2)
            {
                if (System.Math.Abs(keyframes[0].value - keyframes[1].value) < Mathf.Abs(m_positionError))
                {
                    keyframes[0] = KeyframeUtil.GetNew(keyframes[0].time, keyframes[0].value, TangentMode.Linear, TangentMode.Linear);
                    keyframes[1] = KeyframeUtil.GetNew(keyframes[1].time, keyframes[1].value, TangentMode.Linear, TangentMode.Linear);
                }
            }
            return keyframes;
        }

        /// <summary>
        /// Uses the same selection as the position trimmer, but with a threshold scaled by depth
        /// and stricter tangent tests; deferred keys are marked broken before they are added.
        /// </summary>
        static List<Keyframe> TrimRotationKeyframes(AnimationClipCurveData curveData)
        {
            var keyframes = __keyframes; keyframes.Clear();

            float maxValue, minValue, averageValue;
            var samples = TakeSamples(curveData, out maxValue, out minValue, out averageValue);

            int level = curveData.propertyName.Split('/').Length;
            int sampleCount = samples.Count;
            bool deferExpend = false;
            Keyframe candidateKeyframe = new Keyframe();
            // level counts the '/'-separated parts of the property name, so with the defaults a
            // name with no '/' gives 0.01 * 1 * 1.25 = 0.0125.
            float error = Mathf.Abs(m_rotationError) * level * m_depthScale;
            float prevDiffValue = 0;
            if (samples.Count < 2)
            {
                Debug.LogError("keyframe count有异常: " + curveData.path);
                for (int i = 0; i < samples.Count; i++)
                {
                    keyframes.Add(samples[i].keyframe);
                }
                return keyframes;
            }

            samples[0].keyframe.outTangent = (samples[1].pos.y - samples[0].pos.y) / (samples[1].keyframe.time - samples[0].keyframe.time);
            keyframes.Add(samples[0].keyframe);
            for (int i = 1; i < sampleCount - 1; i++)
            {
                var kfSample = samples[i];
                var kf = kfSample.keyframe;
                bool needAdd = false;
                float leftK = (samples[i].pos.y - samples[i - 1].pos.y) / (samples[i].pos.x - samples[i - 1].pos.x);
                float rightK = (samples[i + 1].pos.y - samples[i].pos.y) / (samples[i + 1].pos.x - samples[i].pos.x);

                float diffValue = samples[i].pos.y - samples[i - 1].pos.y;
                prevDiffValue += diffValue;
                if (Mathf.Abs(prevDiffValue) <= error)
                {
                    var inTan1 = samples[i - 1].keyframe.outTangent;
                    var inTan2 = samples[i].keyframe.inTangent;
                    var outTan1 = samples[i].keyframe.outTangent;
                    var outTan2 = samples[i + 1].keyframe.inTangent;
                    // While the drift is still within error, a key is kept when the tangents
                    // across key i have opposite signs or differ by more than 0.05.
                    if (inTan1 * inTan2 < -1e-05f || outTan1 * outTan2 < -1e-05f || Mathf.Abs(inTan1 - inTan2) > 0.05f || Mathf.Abs(outTan1 - outTan2) > 0.05f)
                    {
                        needAdd = true;
                    }
                }

                if (leftK * rightK < -1e-05f || Mathf.Abs(prevDiffValue) > error || needAdd)
                {
                    if (deferExpend)
                    {
                        // Keyframe is a struct: SetKeyBroken receives this boxed copy, and the key
                        // added is unboxed from the same box, so whatever it sets there is kept
                        // while candidateKeyframe itself is untouched.
                        object breakKeyframe = candidateKeyframe;
                        KeyframeUtil.SetKeyBroken(breakKeyframe, true);
                        keyframes.Add((Keyframe)breakKeyframe);
                        deferExpend = false;

                    }
                    keyframes.Add(kf);
                    prevDiffValue = 0;
                }
                else
                {
                    deferExpend = true;
                    candidateKeyframe = kf;
                }
            }
            samples[sampleCount - 1].keyframe.inTangent = (samples[sampleCount - 1].pos.y - samples[sampleCount - 2].pos.y) / (samples[sampleCount - 1].keyframe.time - samples[sampleCount - 2].keyframe.time);
            keyframes.Add(samples[sampleCount - 1].keyframe);
            if (keyframes.Count == 2)
            {
                if (System.Math.Abs(keyframes[0].value - keyframes[1].value) < Mathf.Abs(m_positionError))
                {
                    keyframes[0] = KeyframeUtil.GetNew(keyframes[0].time, keyframes[0].value, TangentMode.Linear, TangentMode.Linear);
                    keyframes[1] = KeyframeUtil.GetNew(keyframes[1].time, keyframes[1].value, TangentMode.Linear, TangentMode.Linear);
                }
            }
            return keyframes;
        }

        /// <summary>
        /// Keeps a key once the summed gaps between each sample and the last kept key pass
        /// m_scaleError; there are no slope or tangent tests, and the end tangents are left as they
        /// are.
        /// </summary>
        static List<Keyframe> TrimScaleKeyframes(AnimationClipCurveData curveData)
        {
            var keyframes = __keyframes; keyframes.Clear();

            float maxValue, minValue, averageValue;
            var samples = TakeSamples(curveData, out maxValue, out minValue, out averageValue);

            int level = curveData.propertyName.Split('/').Length;
            int sampleCount = samples.Count;
            //add first and last keyframe
            keyframes.Add(samples[0].keyframe);
            bool deferExpend = false;
            Keyframe candidateKeyframe = new Keyframe();
            float error = m_scaleError;
            float prevDiffValue = 0;
            for (int i = 1; i < sampleCount - 1; i++)
            {
                var kfSample = samples[i];
                var kf = kfSample.keyframe;
                // Unlike the other trimmers, each step adds the full gap to the last kept key, so
                // a steady offset counts again on every sample. With a last kept value of 1.0
                // followed by values of 1.004, the sums are 0.004, 0.008, then 0.012, and that
                // third key is kept together with the one before it.
                float diffValue = samples[i].pos.y - keyframes[keyframes.Count - 1].value;
                prevDiffValue += diffValue;
                if (Mathf.Abs(prevDiffValue) > error)
                {
                    if (deferExpend)
                    {
                        keyframes.Add(candidateKeyframe);
                        deferExpend = false;
                    }
                    keyframes.Add(kf);
                    prevDiffValue = 0;
                }
                else
                {
                    deferExpend = true;
                    candidateKeyframe = kf;
                }
            }
            keyframes.Add(samples[sampleCount - 1].keyframe);
            if (keyframes.Count == 2)
            {
                if (System.Math.Abs(keyframes[0].value - keyframes[1].value) < Mathf.Abs(m_positionError))
                {
                    keyframes[0] = KeyframeUtil.GetNew(keyframes[0].time, keyframes[0].value, TangentMode.Linear, TangentMode.Linear);
                    keyframes[1] = KeyframeUtil.GetNew(keyframes[1].time, keyframes[1].value, TangentMode.Linear, TangentMode.Linear);
                }
            }
            return keyframes;
        }

        /// <summary>
        /// Builds one sample per key with pos = (time, value) and reports the largest, smallest and
        /// mean value; the mean is the sum divided by the key count, so an empty curve gives NaN.
        /// </summary>
        static List<KeyframeSample> TakeSamples(AnimationClipCurveData curveData, out float maxValue, out float minValue, out float averageValue)
        {
            var samples = __samples; samples.Clear();

            float sumValue = 0;
            float average = 0;
            float minV = float.MaxValue;
            float maxV = System.Single.MinValue;
            AnimationCurve curve = curveData.curve;
            int keyCount = curve.keys.Length;
            for (int i = 0; i < keyCount; i++)
            {
                float value = curve.keys[i].value;
                if (value > maxV)
                {
                    maxV = value;
                }
                if (value < minV)
                {
                    minV = value;
                }
                sumValue += value;
                KeyframeSample kfSample = new KeyframeSample();
                kfSample.keyframe = curve.keys[i];
                kfSample.pos = new Vector2(curve.keys[i].time, value);
                samples.Add(kfSample);
            }
            maxValue = maxV;
            minValue = minV;
            averageValue = sumValue / keyCount;
            return samples;
        }

        static private void SplitBaseFilename(string soruce, out string param1, out string ext)
        {
            param1 = "";
            ext = "";
        }




        #region Assert
        /// <summary>
        /// 断言
        /// </summary>
        /// <param name="condition"></param>
        static void Assert(bool condition)
        {
        }

        #endregion

        private static readonly System.Text.RegularExpressions.Regex Player_PrefabFileNamePattern = new System.Text.RegularExpressions.Regex(@"^player_\d");
        private static readonly System.Text.RegularExpressions.Regex Mount_PrefabFileNamePattern = new System.Text.RegularExpressions.Regex(@"^mount_\d+");
        private static readonly string RolePrefabRoot = "Prefab/";
        private static readonly string ResourcesPath = "Assets/GameAssets/Resources";
        private static readonly string RoleModelBasePath = "Assets/GameAssets/RawResources/";
        private static readonly string RoleModelBaseTempPath = RoleModelBasePath + "_temp";
        private static readonly string RolePrefabPath = ResourcesPath + "/" + RolePrefabRoot;
        private static readonly string[] NpcAnimationList = { "idle", "idle_rest1" };
        private static readonly string[] MonsterAnimationList = { "baseattack1", "baseattack2", "baseattack3", "battleready", "dead1", "beattacked", "idle", "idle_rest1", "run", "walk" };
        private static readonly string[] MountAnimationList = { "battleready", "cast", "dead2", "idle", "idle_rest1", "idle_rest2", "in_air", "jump", "land", "run", "rush", "rush2", "skillcast4", "skillcast5", "skillcast6", "starup", "stop", "walk" };
        private static readonly string[] PlayerAnimationList = { "baseattack1", "baseattack2", "baseattack3", "battleready", "cast", "dead1", "dead2", "idle", "idle_rest1", "idle_rest2", "in_air", "jump", "land", "liuguang", "move", "run", "rush", "shape_idle", "shape_idle_rest", "skillcast1", "skillcast2", "skillcast3", "skillcast4", "skillcast5", "skillcast6", "skillcast7", "skillcast8", "skillcast9", "skillcast10", "skillcast11", "skillcast12", "starup", "stop", "walk", "wuqiliuguang" };
        private const string Npc_PrefabFileNamePattern = @"m_";
        private const string Monster_PrefabFileNamePattern = @"m_";

        /// <summary>
        /// True when the name contains "m_" anywhere, starts with "player_" plus a digit, or starts
        /// with "mount_" plus digits; "mount_12" and "player_3a" match, while "player_a" does not.
        /// </summary>
        private static bool RoleModelFileMatcher(string baseName)
        {
            return (baseName.IndexOf(Npc_PrefabFileNamePattern) != -1 || Player_PrefabFileNamePattern.IsMatch(baseName) || Mount_PrefabFileNamePattern.IsMatch(baseName) || baseName.IndexOf(Monster_PrefabFileNamePattern) != -1);
        }
    }

    /// <summary>
    /// Recomputes key tangents from each key's tangent modes, where mode index 0 is paired with the
    /// in tangent and 1 with the out tangent.
    /// </summary>
    public static class CurveExtension
    {
        public static void UpdateAllLinearTangents(this AnimationCurve curve)
        {
            // Keys are handled in order from the first, and each call reads the neighbouring keys
            // from the curve as it stands at that point.
            for (int i = 0; i < curve.keys.Length; i++)
            {
                UpdateTangentsFromMode(curve, i);
            }
        }

        public static void UpdateTangentsFromMode(AnimationCurve curve, int index)
        {
            // Indexes outside the curve are ignored.
            if (index < 0 || index >= curve.length)
                return;

            Keyframe key = curve[index];
            // A linear in tangent is the slope to the previous key, so it is skipped for the first
            // key; MoveKey writes the changed copy back at the same time.
            if (KeyframeUtil.GetKeyTangentMode(key, 0) == TangentMode.Linear && index >= 1)
            {
                key.inTangent = CalculateLinearTangent(curve, index, index - 1);
                curve.MoveKey(index, key);
            }
            // The same local key, already holding any new in tangent, gets a linear out tangent
            // toward the next key; this is skipped for the last key.
            if (KeyframeUtil.GetKeyTangentMode(key, 1) == TangentMode.Linear && index + 1 < curve.length)
            {
                key.outTangent = CalculateLinearTangent(curve, index, index + 1);
                curve.MoveKey(index, key);
            }
            // If either side is Smooth, SmoothTangents with weight 0 is applied after any linear
            // updates above.
            if (KeyframeUtil.GetKeyTangentMode(key, 0) != TangentMode.Smooth && KeyframeUtil.GetKeyTangentMode(key, 1) != TangentMode.Smooth)
                return;
            curve.SmoothTangents(index, 0);
        }

        private static float CalculateLinearTangent(AnimationCurve curve, int index, int toIndex)
        {
            // Secant slope between two keys, with the same sign whichever key comes first: values
            // 0 at 1 s and 2 at 2 s give 2 in both directions.
            return (curve[index].value - curve[toIndex].value) / (curve[index].time - curve[toIndex].time);
        }
    }
}
