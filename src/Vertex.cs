using System;

namespace GbxModelConversionLib
{
    /// <summary>
    /// A decoded full vertex. U and V are already scaled by the model's UV factors.
    /// </summary>
    public partial class Vertex
    {
        public float X;
        public float Y;
        public float Z;

        public float I;
        public float J;
        public float K;

        public float U;
        public float V;

        /// <summary>
        /// Uses the current culture's number format, so some cultures write a decimal comma into
        /// the OBJ line.
        /// </summary>
        public string GetTranslation()
        {
            string[] writeText = new string[6] {	"v ",
					X.ToString(), 
					" ", 
					Y.ToString(), 
					" ", 
					Z.ToString()	};

            return String.Concat(writeText);
        }
        /// <summary>
        /// V is already flipped around 0.5 at load time.
        /// </summary>
        public string GetTextureVerts()
        {
            string[] writeText = new string[4] {	"vt ",
					U.ToString(), 
					" ", 
					V.ToString()	};

            return String.Concat(writeText);
        }
    }
}
