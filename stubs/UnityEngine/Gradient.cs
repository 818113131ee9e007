// Stand-in for the Unity engine type UnityEngine.Gradient (not the engine): colour and alpha keys,
// evaluated by linear blending between the keys around the asked time.
namespace UnityEngine
{
    public class Gradient
    {
        GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Colors.Clone(); set => m_Colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alphas.Clone(); set => m_Alphas = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_Colors = (GradientColorKey[])colorKeys.Clone();
            m_Alphas = (GradientAlphaKey[])alphaKeys.Clone();
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            float a = 1f;
            if (m_Colors.Length > 0)
            {
                int i = 0;
                while (i < m_Colors.Length && m_Colors[i].time < time) i++;
                if (i == 0) c = m_Colors[0].color;
                else if (i == m_Colors.Length) c = m_Colors[i - 1].color;
                else
                {
                    var k0 = m_Colors[i - 1]; var k1 = m_Colors[i];
                    c = Color.Lerp(k0.color, k1.color, (time - k0.time) / (k1.time - k0.time));
                }
            }
            if (m_Alphas.Length > 0)
            {
                int i = 0;
                while (i < m_Alphas.Length && m_Alphas[i].time < time) i++;
                if (i == 0) a = m_Alphas[0].alpha;
                else if (i == m_Alphas.Length) a = m_Alphas[i - 1].alpha;
                else
                {
                    var k0 = m_Alphas[i - 1]; var k1 = m_Alphas[i];
                    a = Mathf.Lerp(k0.alpha, k1.alpha, (time - k0.time) / (k1.time - k0.time));
                }
            }
            c.a = a;
            return c;
        }
    }
}
