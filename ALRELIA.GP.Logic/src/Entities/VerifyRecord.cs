/*
 * A stored verification with two Bitmaps, VerifyImage and VerifyImage180. Here VerifiedOn is a
 * DateTime, while GPRecord keeps it as a string.
 */
using System;
using System.Drawing;

namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// A stored verification of a stone.
    /// </summary>
    public class VerifyRecord
    {
        public string StoneNumber;
        public string LocationCode;
        public DateTime VerifiedOn;
        public string VerifiedBy;
        public int VerifyPerc;
        public string VerifyResult;
        public string Comments;
        public Bitmap VerifyImage;
        public Bitmap VerifyImage180;
    }
}
