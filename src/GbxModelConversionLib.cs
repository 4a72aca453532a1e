namespace GbxModelConversionLib
{
    public class Vertex
    {
        public float X;
        public float Y;
        public float Z;
        public float U;
        public float V;
        public float I;
        public float J;
        public float K;
        /// <summary>
        /// Holds the last line built by GetNormals; the value is overwritten on every call.
        /// </summary>
        string frmString;
        
        public string GetTranslation()
        {
            // Builds an OBJ-style "v X Y Z" line; ToString() follows the current culture, so a
            // comma decimal separator can appear.
            return "v " + X.ToString() + " " + Y.ToString() + " " + Z.ToString();  
        }

        public string GetTextureVerts()
        {
            return "vt " + U.ToString() + " " + V.ToString();  
        }

        public string GetNormals()
        {   
            // Only the normal components go through ExpandPoint; position and texture values are
            // written with the plain current-culture ToString().
            frmString = "vn " + GbxModelConverter.Functions.ExpandPoint(this.I.ToString()) + " " + GbxModelConverter.Functions.ExpandPoint(this.J.ToString()) + " " + GbxModelConverter.Functions.ExpandPoint(this.K.ToString());
            return frmString;
        }
    }
    public class Geometry
    {
        public Part[] Parts;

        public int TotalUncompressedVertsCount()
        {
            int num = 0;
            // Parts must be non-null, or the loop throws; an empty array gives 0.
            foreach (Part part in Parts)
            {
                // Each uint count is cast to int before adding; a count above int.MaxValue wraps
                // to a negative value, and the sum can overflow silently.
                num += (int)part.UncompressedVertsCount;
            }
            return num;
        }

        public int TotalCompressedVertsCount()
        {  
            int num = 0;
            foreach (Part part in Parts)
            {
                num += (int)part.CompressedVertsCount;
            }
            return num;
        }

        public int TotalTrianglesCount()
        {
            int num = 0;
            foreach (Part part in Parts)
            {
                num += (int)part.TrianglesCount;
            }
            return num;
        }

        public int TotalIndexesCount()
        {
            int num = 0;
            foreach (Part part in Parts)
            {
                // Sums RealIndexCount rather than Indexes.Length, so the total can differ from the
                // number of stored index entries.
                num += part.RealIndexCount;
            }
            return num;
        }

        public class Part
        {
            public uint UncompressedVertsCount;
            public uint CompressedVertsCount;
            public uint TrianglesCount;
            public Vertex[] Verts;
            public int[] Indexes;
            public int RealIndexCount;
        }
    }
    public class Node
    {
        public string Name;
        public float X;
        public float Y;
        public float Z;
        public float I;
        public float J;
        public float K;
        public float W;
        public float F;
        public float G;
        public float H;
        /// <summary>
        /// Index of this node's parent within the node list.
        /// </summary>
        public int ParentNodeIndex;
    }
    public class Triangle
    {
        public short v1;
        public short v2;
        public short v3;
    }
    public class Marker
    {
        public string Name;
        /// <summary>
        /// Each instance ties this named marker to a region, permutation and node by index.
        /// </summary>
        public Instance[] Instances;
        
        public class Instance
        {
            public int RegionIndex;
            public int PermutationIndex;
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
    public class CombineMarker
    {
        public string Name;
        public int RegionIndex;
        public int PermutationIndex;
        public int NodeIndex;
        public float X;
        public float Y;
        public float Z;
        public float I;
        public float J;
        public float K;
        public float W;
    }
    
    public class Region
    {
        public Permutation[] Permutations;
        public string Name;

        public int TotalMarkersCount()
        {
            int num = 0;
            // Every permutation must have a non-null Markers array, or this throws.
            foreach (Permutation permutation in this.Permutations)
            {
                num += permutation.Markers.Length;
            }
            return num;
        }
        
        public class Permutation
        {
            public string Name;
            public Marker[] Markers;
            /// <summary>
            /// Both arrays always start with five slots; Geometries slots stay null until assigned.
            /// </summary>
            public Geometry[] Geometries = new Geometry[5];
            public int[] GeometryIndexes = new int[5];
            public class Marker
            {
                public string Name;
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
