// Stand-in for UnityEngine.AnimationCurve, Keyframe, Gradient and its keys: real evaluation
// (Hermite between curve keys using their tangents, clamped outside; gradient blends between colour and alpha keys).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// Unity's Keyframe also has inWeight, outWeight and weightedMode; without them, this stub
        /// cannot express weighted tangents.
        /// </summary>
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Curve;

        public AnimationCurve(params Keyframe[] keys) { m_Curve = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0]; Array.Sort(m_Curve, (a, b) => a.time.CompareTo(b.time)); }

        public Keyframe[] keys => (Keyframe[])m_Curve.Clone();
        public int length => m_Curve.Length;

        public float Evaluate(float time)
        {
            Keyframe[] k = m_Curve;
            if (k.Length == 0) return 0f;
            // Outside the key range this stub always clamps to the end values, whereas Unity
            // follows preWrapMode and postWrapMode, which are absent here.
            if (time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (time > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            if (float.IsInfinity(m0) || float.IsInfinity(m1)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * m0 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * m1;
        }
    }

    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public Color Evaluate(float time)
        {
            Color c = Pick(m_ColorKeys.Length, i => m_ColorKeys[i].time, i => (Vector4)m_ColorKeys[i].color, time);
            c.a = Pick(m_AlphaKeys.Length, i => m_AlphaKeys[i].time, i => new Vector4(m_AlphaKeys[i].alpha, 0f, 0f, 0f), time).x;
            return c;
        }

        Vector4 Pick(int n, Func<int, float> t, Func<int, Vector4> v, float time)
        {
            if (n == 0) return new Vector4(1f, 1f, 1f, 1f);
            if (time <= t(0)) return v(0);
            for (int i = 1; i < n; i++)
            {
                if (time > t(i)) continue;
                if (mode == GradientMode.Fixed) return v(i);
                float f = (time - t(i - 1)) / (t(i) - t(i - 1));
                return v(i - 1) + (v(i) - v(i - 1)) * f;
            }
            return v(n - 1);
        }
    }
}
