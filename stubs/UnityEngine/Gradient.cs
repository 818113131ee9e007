// Stand-in for the Unity engine type UnityEngine.Gradient (not the engine):
// colour and alpha keys as data.
namespace UnityEngine
{
    public class Gradient
    {
        GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Colors.Clone(); set => m_Colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alphas.Clone(); set => m_Alphas = (GradientAlphaKey[])value.Clone(); }

        /// <summary>
        /// Any number of keys is kept; Unity allows at most eight colour keys and eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_Colors = (GradientColorKey[])colorKeys.Clone();
            m_Alphas = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }
}
