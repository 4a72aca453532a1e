/*
 * A vertex with position, I J K values and texture coordinates, which formats itself as OBJ text
 * lines.
 */
using System;
using System.Globalization;

namespace GbxModelConversionLib
{
    public partial class Vertex
    {
        public float X;
        public float Y;
        public float Z;

        public float I;
        public float J;
        public float K;

        /// <summary>
        /// U and V arrive already scaled by the loader, and V is mirrored about 0.5.
        /// </summary>
        public float U;
        public float V;

        /// <summary>
        /// Uses the invariant number format, so the OBJ line always has a decimal point.
        /// </summary>
        public string GetTranslation()
        {
            string[] writeText = new string[6] {	"v ",
					X.ToString(CultureInfo.InvariantCulture), 
					" ", 
					Y.ToString(CultureInfo.InvariantCulture), 
					" ", 
					Z.ToString(CultureInfo.InvariantCulture)	};

            return String.Concat(writeText);
        }
        /// <summary>
        /// Gives the OBJ texture line, such as vt 0.5 0.75, using invariant formatting.
        /// </summary>
        public string GetTextureVerts()
        {
            string[] writeText = new string[4] {	"vt ",
					U.ToString(CultureInfo.InvariantCulture), 
					" ", 
					V.ToString(CultureInfo.InvariantCulture)	};

            return String.Concat(writeText);
        }
    }
}
