using System;

namespace ALRELIA.GP.GPMATCH.GPMATCH
{
    /// <summary>One stone found by a search, local or on the Fendevo server.</summary>
    public class Result
    {
        public string stoneNumber;
        public string LocationCode;
        public string Shape;
        public string ShapeCat;
        public int NbNeurons;
        public int score;
        public DateTime DateCreated;
        /// <summary>
        /// These are decimal, like the tolerances in Config, so differences compare without binary
        /// rounding.
        /// </summary>
        public decimal Weight;
        public decimal Dim1;
        public decimal Dim2;
        public decimal Depth;
        public bool LostOrStolen;
    }
}
