/*
 * Plays keyframed clips on a rig's bone transforms and cross-fades between them. Setup must run
 * first: it maps bone names to indices case-insensitively and sizes the pose buffers from the
 * pack. Play then selects a clip. Each LateUpdate advances time, samples the current clip (and the
 * outgoing one during a fade) into those buffers, and writes the result to the bones.
 * LastPoseFrame records the frame a pose was written, so later scripts can tell whether the bones
 * hold a fresh pose.
 */
using System.Collections.Generic;
using UltronSurvivor.Data;
using UnityEngine;

namespace UltronSurvivor.Model
{
    public sealed class UltronAnimDriver : MonoBehaviour
    {
        UltronRigInstance  _rig;
        UltronModelPack    _pack;
        UltronClipSet      _clips;
        UltronClip         _current;
        UltronClip         _prev;
        float              _time;
        /// <summary>
        /// Time of the outgoing clip when the fade began. LateUpdate never advances it, so the old
        /// clip is held as a still pose while it fades out.
        /// </summary>
        float              _prevTime;
        float              _speed = 1f;
        bool               _loop  = true;
        float              _blendDuration;
        float              _blendElapsed;
        /// <summary>
        /// Per-bone pose buffers indexed like the pack's BoneNames. The work set holds the current
        /// clip's sample and the prev set holds the outgoing clip's.
        /// </summary>
        Vector3[]          _workPos;
        Quaternion[]       _workRot;
        Vector3[]          _workScale;
        Vector3[]          _prevPos;
        Quaternion[]       _prevRot;
        Vector3[]          _prevScale;

        readonly Dictionary<string, int>       _boneIdx       = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-clip map from channel index to bone index, with -1 for channels naming no known
        /// bone. It is keyed by clip reference and filled lazily.
        /// </summary>
        readonly Dictionary<UltronClip, int[]> _channelBones  = new Dictionary<UltronClip, int[]>();
        public int LastPoseFrame { get; private set; } = -1;

        public string CurrentClipName => _current?.Name ?? "";
        public bool IsOneShotPlaying
        {
            // Becomes false once a one-shot reaches its end, because LateUpdate clamps _time to
            // exactly Duration.
            get { return _current != null && !_loop && _time < _current.Duration; }
        }

        public void Setup(UltronRigInstance rig, UltronModelPack pack, UltronClipSet clips)
        {
            _rig   = rig;
            _pack  = pack;
            _clips = clips;
            _boneIdx.Clear();
            // Cached channel mappings depend on the old pack's bone order, so a new pack discards
            // them.
            _channelBones.Clear();
            // The pack's rest arrays are read with the same indices, so they must be at least as
            // long as BoneNames.
            int count = pack.BoneNames.Length;
            _workPos   = new Vector3[count];
            _workRot   = new Quaternion[count];
            _workScale = new Vector3[count];
            _prevPos   = new Vector3[count];
            _prevRot   = new Quaternion[count];
            _prevScale = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                _boneIdx[pack.BoneNames[i]] = i;
                _workPos[i]   = pack.RestPos[i];
                _workRot[i]   = pack.RestRot[i];
                _workScale[i] = pack.RestScale[i];
            }
        }

        public bool HasClip(string name)
        {
            return _clips != null && !string.IsNullOrEmpty(name) && _clips.Clips.ContainsKey(name);
        }

        /// <param name="forceRestart">Re-trigger clip even if it is already active.</param>
        public void Play(string clipName, bool loop = true, float speed = 1f, float crossFade = 0.14f, bool forceRestart = false)
        {
            if (_clips == null || string.IsNullOrEmpty(clipName)) return;
            if (!_clips.Clips.TryGetValue(clipName, out var clip)) return;

            // Requesting the clip already playing, with the same loop mode, keeps its time and
            // only changes speed, so repeated calls don't restart it. This path stores speed as
            // given, without the 0.05 floor used below.
            if (!forceRestart && ReferenceEquals(_current, clip) && _loop == loop)
            {
                _speed = speed;
                return;
            }

            // With no current clip, or a crossFade of 0.001 s or less, the switch is a hard cut.
            // For example, the default 0.14 s at 60 fps spans about 8 frames.
            if (_current != null && crossFade > 0.001f)
            {
                _prev          = _current;
                _prevTime      = _time;
                _blendDuration = crossFade;
                _blendElapsed  = 0f;
            }
            else
            {
                _prev          = null;
                _blendDuration = 0f;
            }

            _current = clip;
            _time    = 0f;
            _loop    = loop;
            _speed   = Mathf.Max(0.05f, speed);
        }

        void LateUpdate()
        {
            if (_rig == null || _pack == null || _current == null) return;

            float dt = Time.deltaTime;
            _time += dt * _speed;

            if (_loop)
            {
                // Looping wraps by modulo. Clips of 1 ms or shorter are left unwrapped, which
                // avoids a modulo by near zero.
                if (_current.Duration > 1e-3f)
                    _time %= _current.Duration;
            }
            else
            {
                if (_time > _current.Duration)
                    _time = _current.Duration;
            }

            EvaluateClip(_current, _time, _workPos, _workRot, _workScale);

            float blend = 1f;
            // The fade weight rises from 0 (all outgoing) to 1 (all current) over _blendDuration
            // seconds of unscaled frame time. At 1 the outgoing clip is dropped.
            if (_prev != null && _blendDuration > 1e-3f)
            {
                _blendElapsed += dt;
                blend = Mathf.Clamp01(_blendElapsed / _blendDuration);
                if (blend < 1f)
                    EvaluateClip(_prev, _prevTime, _prevPos, _prevRot, _prevScale);
                else
                    _prev = null;
            }

            int boneCount = Mathf.Min(_rig.Bones.Length, _workPos.Length);
            for (int i = 0; i < boneCount; i++)
            {
                var t = _rig.Bones[i];
                if (t == null) continue;

                // Bone 0 is pinned to the identity transform, so any clip motion on it is
                // discarded.
                if (i == 0)
                {
                    t.localPosition = Vector3.zero;
                    t.localRotation = Quaternion.identity;
                    t.localScale    = Vector3.one;
                    continue;
                }

                if (blend < 1f)
                {
                    t.localPosition = Vector3.Lerp(_prevPos[i], _workPos[i], blend);
                    t.localRotation = Quaternion.Slerp(_prevRot[i], _workRot[i], blend);
                    t.localScale    = Vector3.Lerp(_prevScale[i], _workScale[i], blend);
                }
                else
                {
                    t.localPosition = _workPos[i];
                    t.localRotation = _workRot[i];
                    t.localScale    = _workScale[i];
                }
            }

            // UltronCape reads this to confirm the bones were overwritten this frame before it
            // adds its offsets.
            LastPoseFrame = Time.frameCount;
        }

        int[] ChannelBones(UltronClip clip)
        {
            if (_channelBones.TryGetValue(clip, out var cached))
                return cached;

            cached = new int[clip.Channels.Count];
            for (int c = 0; c < cached.Length; c++)
                cached[c] = _boneIdx.TryGetValue(clip.Channels[c].Bone, out int idx) ? idx : -1;
            _channelBones[clip] = cached;
            return cached;
        }

        void EvaluateClip(UltronClip clip, float t, Vector3[] outPos, Quaternion[] outRot, Vector3[] outScale)
        {
            // Every bone starts from rest, so bones without a channel, and channels resolved to
            // -1, keep their rest values.
            int boneCount = _pack.BoneNames.Length;
            for (int i = 0; i < boneCount; i++)
            {
                outPos[i]   = _pack.RestPos[i];
                outRot[i]   = _pack.RestRot[i];
                outScale[i] = _pack.RestScale[i];
            }

            var boneIdxs = ChannelBones(clip);
            for (int c = 0; c < boneIdxs.Length; c++)
            {
                int boneIdx = boneIdxs[c];
                if (boneIdx < 0) continue;

                var ch = clip.Channels[c];
                int keyCount = ch.Times.Length;
                if (keyCount == 0) continue;

                int i0, i1;
                float alpha = 0f;
                // Single-key channels, and times before the first key, clamp to key 0. Times past
                // the last key clamp to the last key. Keys are assumed to be ascending.
                if (keyCount == 1 || t <= ch.Times[0])
                {
                    i0 = i1 = 0;
                }
                else if (t >= ch.Times[keyCount - 1])
                {
                    i0 = i1 = keyCount - 1;
                }
                else
                {
                    // Binary search for adjacent keys with Times[lo] <= t < Times[hi]. Example:
                    // times 0, 0.5, 1 and t = 0.7; mid 1 gives lo 1, leaving hi 2, and alpha =
                    // (0.7 - 0.5) / 0.5 = 0.4.
                    int lo = 0, hi = keyCount - 1;
                    while (hi - lo > 1)
                    {
                        int mid = (lo + hi) >> 1;
                        if (ch.Times[mid] <= t) lo = mid;
                        else hi = mid;
                    }
                    i0     = lo;
                    i1     = hi;
                    float dt = ch.Times[i1] - ch.Times[i0];
                    alpha = dt > 1e-5f ? (t - ch.Times[i0]) / dt : 0f;
                }

                // Values pack keys back to back: three floats per key for position (Type 0) and
                // scale (Type 2), and four for rotation (Type 1, read as x, y, z, w). Other types
                // are ignored.
                if (ch.Type == 0)
                {
                    Vector3 p0 = new Vector3(ch.Values[i0 * 3 + 0], ch.Values[i0 * 3 + 1], ch.Values[i0 * 3 + 2]);
                    Vector3 p1 = new Vector3(ch.Values[i1 * 3 + 0], ch.Values[i1 * 3 + 1], ch.Values[i1 * 3 + 2]);
                    outPos[boneIdx] = alpha > 0f ? Vector3.Lerp(p0, p1, alpha) : p0;
                }
                else if (ch.Type == 1)
                {
                    Quaternion q0 = new Quaternion(ch.Values[i0 * 4 + 0], ch.Values[i0 * 4 + 1], ch.Values[i0 * 4 + 2], ch.Values[i0 * 4 + 3]);
                    Quaternion q1 = new Quaternion(ch.Values[i1 * 4 + 0], ch.Values[i1 * 4 + 1], ch.Values[i1 * 4 + 2], ch.Values[i1 * 4 + 3]);
                    outRot[boneIdx] = alpha > 0f ? Quaternion.Slerp(q0, q1, alpha) : q0;
                }
                else if (ch.Type == 2)
                {
                    Vector3 s0 = new Vector3(ch.Values[i0 * 3 + 0], ch.Values[i0 * 3 + 1], ch.Values[i0 * 3 + 2]);
                    Vector3 s1 = new Vector3(ch.Values[i1 * 3 + 0], ch.Values[i1 * 3 + 1], ch.Values[i1 * 3 + 2]);
                    outScale[boneIdx] = alpha > 0f ? Vector3.Lerp(s0, s1, alpha) : s0;
                }
            }
        }
    }
}
