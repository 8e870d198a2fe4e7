// Stand-in for UnityEngine.Gradient, GradientColorKey and GradientAlphaKey: colour keys over time, stored only.
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        // A new gradient is opaque white, as in Unity.
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        // The getters hand out copies, as Unity does.
        public GradientColorKey[] colorKeys => (GradientColorKey[])_colorKeys.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])_alphaKeys.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }
}
