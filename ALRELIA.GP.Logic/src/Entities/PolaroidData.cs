using System;
using System.Drawing;

namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// A legacy (Polaroid/EuroGRS) component record to convert into a GP record.
    /// </summary>
    public class PolaroidData
    {
        public Bitmap PolaroidGPImg;
        public string OutletCode;
        public string RegistrationId;
        public string Shape;
        public string ShapeCat;
        public decimal Weight;
        public decimal Dim1;
        public decimal Dim2;
        public decimal Depth;
        /// <summary>
        /// FendevoedOn is a DateTime here, while Component keeps it as text, so converting between
        /// them needs a parse.
        /// </summary>
        public DateTime FendevoedOn;
        public int StoneID;
    }
}
