// Stand-in for UnityEngine.AnimationCurve and UnityEngine.Keyframe: keyed curves evaluated with Hermite tangents.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        internal float time;
        internal float value;
        internal float inTangent;
        internal float outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            foreach (Keyframe key in keys) AddKey(key);
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));

        // Inserts the key in time order; returns its index, or -1 when a key already sits at that time.
        public int AddKey(Keyframe key)
        {
            int index = 0;
            while (index < _keys.Count && _keys[index].time < key.time) index++;
            if (index < _keys.Count && _keys[index].time == key.time) return -1;
            _keys.Insert(index, key);
            return index;
        }

        // Clamped outside the keys; cubic Hermite between neighbouring keys (out tangent of the left key,
        // in tangent of the right key).
        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            Keyframe last = _keys[_keys.Count - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe k0 = _keys[i - 1], k1 = _keys[i];
            float dt = k1.time - k0.time;
            float t = (time - k0.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * dt * k0.outTangent
                   + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * dt * k1.inTangent;
        }
    }
}
