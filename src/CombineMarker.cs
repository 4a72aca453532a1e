/*
 * Holds one merged marker: name, seven floats, and node, region and permutation indexes.
 */
namespace GbxModelConversionLib
{
    public class CombineMarker
    {
        public string Name;

        public float X;
        public float Y;
        public float Z;
        public float I;
        public float J;
        public float K;
        public float W;

        public int NodeIndex;
        public int RegionIndex;
        public int PermutationIndex;
    }
}
