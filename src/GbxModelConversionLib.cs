/*
 * Adds members to partial model classes: Vertex formats its I, J, K normal as a space-separated
 * "vn" line, Geometry totals index counts across its parts, and Node and Triangle carry plain
 * numeric fields.
 */
using System.Globalization;

namespace GbxModelConversionLib
{
    public partial class Vertex
    {
        /// <summary>
        /// Overwritten on every GetNormals call, so it holds only the last line built.
        /// </summary>
        string frmString;

        /// <summary>
        /// Invariant culture keeps a dot decimal separator, so 0.5 is never written as "0,5".
        /// </summary>
        public string GetNormals()
        {   
            // Only the normal components go through ExpandPoint; position and texture values are
            // written with the plain invariant-culture ToString().
            frmString = "vn " + GbxModelConverter.Functions.ExpandPoint(this.I.ToString(CultureInfo.InvariantCulture)) + " " + GbxModelConverter.Functions.ExpandPoint(this.J.ToString(CultureInfo.InvariantCulture)) + " " + GbxModelConverter.Functions.ExpandPoint(this.K.ToString(CultureInfo.InvariantCulture));
            return frmString;
        }
    }
    public partial class Geometry
    {
        public int TotalIndexesCount()
        {
            // Stays 0 when Parts is empty.
            int num = 0;
            foreach (Part part in Parts)
            {
                num += part.RealIndexCount;
            }
            return num;
        }
    }
    public partial class Node
    {
        public float F;
        public float G;
        public float H;
    }
    public class Triangle
    {
        /// <summary>
        /// As shorts, these fields hold values up to 32767.
        /// </summary>
        public short v1;
        public short v2;
        public short v3;
    }
}
