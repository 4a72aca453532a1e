/*
 * A region holds named permutations. Each permutation has five detail-level geometry links and its
 * own markers, and TotalMarkersCount sums those markers so the merged marker list can be sized.
 */
namespace GbxModelConversionLib
{
    public class Region
    {
        public string Name;
        public Permutation[] Permutations;

        public int TotalMarkersCount()
        {
            int count = 0;
            foreach (Permutation item in Permutations)
                count += (int)item.MarkersCount();
            return count;
        }

        public class Permutation
        {
            public string Name;
            /// <summary>
            /// Index 0 to 4 is the detail level. A stored 0xFFFF is read as -1, and that level's
            /// Geometries entry is null.
            /// </summary>
            public int[] GeometryIndexes = new int[5];
            /// <summary>
            /// Filled by the loader from GeometryIndexes, using the loader's shared Geometry
            /// objects.
            /// </summary>
            public Geometry[] Geometries = new Geometry[5];

            public Marker[] Markers;

            public uint MarkersCount()
            {
                return (uint)Markers.Length;
            }

            public class Marker
            {
                public string Name;
                /// <summary>
                /// The loader adds this node's position only to the merged copy in MarkersEx; this
                /// record keeps its stored X, Y and Z.
                /// </summary>
                public int NodeIndex;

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
}
