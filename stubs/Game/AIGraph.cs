// Stand-in for the game's AIGraph namespace (host program, not rebuilt here): course nodes the host places, each
// covering a sphere around its position, in one dimension of the level.
using LevelGeneration;
using UnityEngine;

namespace AIGraph
{
    public class AIG_CourseNode : Il2CppSystem.Object
    {
        public LG_Area? m_area;
        public LG_Zone? m_zone;
        public Dimension? m_dimension;
        public Vector3 Position;
        // How far from Position the node reaches.
        public float Radius = 8f;

        public eDimensionIndex DimensionIndex => m_dimension == null ? eDimensionIndex.Reality : m_dimension.DimensionIndex;

        // The node of that dimension nearest pos whose reach, widened by searchDistance, covers pos.
        public static bool TryGetCourseNode(eDimensionIndex dimensionIndex, Vector3 pos, float searchDistance, out AIG_CourseNode? courseNode)
        {
            courseNode = null;
            if (!Dimension.GetDimension(dimensionIndex, out var dimension)) return false;
            courseNode = dimension.NearestNode(pos, searchDistance);
            return courseNode != null;
        }
    }
}
