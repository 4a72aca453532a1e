/*
 * A geometry is a list of parts. The Total methods each sum one stored count over all parts, and
 * the loader uses these sums to step over a geometry's vertex and index data.
 */
namespace GbxModelConversionLib
{
    public partial class Geometry
    {
        public Part[] Parts;

        public uint TotalUncompressedVertsCount()
        {
            uint i = 0;
            foreach (Part part in Parts)
                i += part.UncompressedVertsCount;
            return i;
        }

        public uint TotalCompressedVertsCount()
        {
            uint i = 0;
            foreach (Part part in Parts)
                i += part.CompressedVertsCount;
            return i;
        }

        public uint TotalTrianglesCount()
        {
            uint i = 0;
            foreach (Part part in Parts)
                i += part.TrianglesCount;
            return i;
        }

        public class Part
        {
            public Vertex[] Verts;
            public int[] Indexes;

            /// <summary>
            /// The number of Indexes entries read before a -1 ended the strip; it is at most three
            /// times TrianglesCount.
            /// </summary>
            public int RealIndexCount;

            public uint UncompressedVertsCount;
            public uint CompressedVertsCount;
            public uint TrianglesCount;
        }
    }
}
