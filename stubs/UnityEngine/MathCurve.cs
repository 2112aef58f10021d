// Stand-in for the engine's AnimationCurve, Keyframe and WrapMode (UnityEngine), written from the mod's calls; not the engine's code.
// Evaluate is a cubic Hermite spline through the keys, with the keys' tangents.
using System;

namespace UnityEngine
{
    public enum WrapMode
    {
        Clamp = 1,
        Loop = 2,
        PingPong = 4
    }

    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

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

    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = Sorted(keys);
        }

        public AnimationCurve()
        {
            m_Keys = new Keyframe[0];
        }

        public WrapMode preWrapMode { get; set; } = WrapMode.Clamp;
        public WrapMode postWrapMode { get; set; } = WrapMode.Clamp;

        /// <summary>A copy of the keys; assigning replaces them (sorted by time).</summary>
        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = Sorted(value);
        }

        public int length => m_Keys.Length;

        public Keyframe this[int index] => m_Keys[index];

        private static Keyframe[] Sorted(Keyframe[] keys)
        {
            if (keys == null) return new Keyframe[0];
            Keyframe[] copy = (Keyframe[])keys.Clone();
            // Stable by time, as keys arrive in order in the common case.
            Keyframe[] result = new Keyframe[copy.Length];
            int[] order = new int[copy.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            Array.Sort(order, (a, b) => copy[a].time != copy[b].time ? copy[a].time.CompareTo(copy[b].time) : a.CompareTo(b));
            for (int i = 0; i < order.Length; i++) result[i] = copy[order[i]];
            return result;
        }

        public float Evaluate(float time)
        {
            Keyframe[] k = m_Keys;
            if (k.Length == 0) return 0f;
            if (k.Length == 1) return k[0].value;
            float first = k[0].time, last = k[k.Length - 1].time, span = last - first;
            if (time < first) time = Wrap(preWrapMode, time, first, span);
            else if (time > last) time = Wrap(postWrapMode, time, first, span);
            if (time <= first) return k[0].value;
            if (time >= last) return k[k.Length - 1].value;
            int i = 0;
            while (i < k.Length - 2 && time >= k[i + 1].time) i++;
            return Hermite(k[i], k[i + 1], time);
        }

        private static float Wrap(WrapMode mode, float time, float first, float span)
        {
            if (span <= 0f) return first;
            if (mode == WrapMode.Loop) return first + Mathf.Repeat(time - first, span);
            if (mode == WrapMode.PingPong) return first + Mathf.PingPong(time - first, span);
            return time;
        }

        private static float Hermite(Keyframe a, Keyframe b, float time)
        {
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt;
            float s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }
    }
}
