/*
 * A named node with a parent index, where 65535 means none, plus seven floats.
 */
namespace GbxModelConversionLib
{
    public partial class Node
    {
        public string Name;
        public int ParentNodeIndex;

        public float X;
        public float Y;
        public float Z;
        public float I;
        public float J;
        public float K;
        public float W;
    }
}
