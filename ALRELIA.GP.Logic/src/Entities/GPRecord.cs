/*
 * A stored stone held in plain public fields with no behavior. The descriptive part mixes types:
 * DateCreated and DateModified are DateTimes, but VerifiedOn and polishedDate are strings. The
 * Bitmap fields are disposable objects that this class never disposes, so whoever fills a record
 * owns them.
 */
using System;
using System.Drawing;

namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// A stored stone: its description and its fingerprint(s), the second set (suffix 2) from the 180 degree capture.
    /// </summary>
    public class GPRecord
    {
        public string StoneNumber;
        public string DiamondCode;
        public string LocationCode;
        public string ShapeName;
        public string ShapeCatName;
        public string ShapeMapping;
        public decimal Weight;
        public decimal Dimension1;
        public decimal Dimension2;
        public decimal Depth;
        public string CertNo;
        public string ReportLab;
        public string LotNumber;
        public string RoughID;
        public decimal RoughWeight;
        public string Comments;
        public DateTime DateCreated;
        public DateTime DateModified;
        public bool Registered;
        public DateTime DateRegistered;
        public bool Transferred;
        public bool LostStolen;
        public string VerifyResult;
        public string VerifiedOn;
        public string polishedDate;
        public int powerlevel;

        /// <summary>
        /// First fingerprint set: the image, three counts and three byte arrays of features.
        /// </summary>
        public Bitmap GpImage;
        public int NbNeurons;
        public int NbBlocks8;
        public int NbDistinct;
        public byte[] DistinctRays;
        public byte[] DistinctShadows;
        public byte[] DistinctAngles;

        /// <summary>
        /// Same layout as the first set, with a 2 appended to every name, so NbBlocks82 is the
        /// second set's NbBlocks8.
        /// </summary>
        public Bitmap GpImage2;
        public int NbNeurons2;
        public int NbBlocks82;
        public int NbDistinct2;
        public byte[] DistinctRays2;
        public byte[] DistinctShadows2;
        public byte[] DistinctAngles2;
    }
}
