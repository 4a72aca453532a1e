/*
 * A model marker: a name with a list of instances, each placed by byte-sized region, permutation
 * and node indexes plus seven floats.
 */
namespace GbxModelConversionLib
{
    public class Marker
    {
        public string Name;
        public Instance[] Instances;

        public class Instance
        {
            public byte RegionIndex;
            public byte PermutationIndex;
            public byte NodeIndex;
            public float X;
            public float Y;
            public float Z;
            public float I;
            public float J;
            public float K;
            public float W;
        }
    }
}
