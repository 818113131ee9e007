// Stand-in for the Unity engine type UnityEngine.LineRenderer (not the engine): points and look as data.
namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];

        public int positionCount
        {
            get => m_Positions.Length;
            set { var p = new Vector3[value]; System.Array.Copy(m_Positions, p, System.Math.Min(value, m_Positions.Length)); m_Positions = p; }
        }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        /// <summary>
        /// Returns the stored Gradient itself, so editing its keys changes this line; Unity's
        /// getter returns a copy that must be assigned back.
        /// </summary>
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < m_Positions.Length && i < positions.Length; i++) m_Positions[i] = positions[i];
        }
    }
}
