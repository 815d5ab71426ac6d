/*
 * Holds plain public fields with no behavior. SpotsTotal and BrightnessTotal are int totals; the
 * measurements and proportions are decimals; descriptive grades are strings. CalcWeight and
 * Actualweight are kept side by side, and so are the minimum and maximum pavilion and crown
 * angles.
 */
namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// A stone's light-performance totals with its Sarin measurements and lab grades, for data mining.
    /// </summary>
    public class LPDataMining
    {
        public int SpotsTotal;
        public int BrightnessTotal;
        public decimal CalcWeight;
        public decimal Actualweight;
        public decimal Diameter;
        public decimal Length;
        public decimal Width;
        public string dmsign;
        public decimal LWRatio;
        public decimal TotalDepth;
        public decimal TotalDepthPC;
        public decimal AvgDepthPC;
        public decimal PavilionDepth;
        public decimal PavilionDepthPC;
        public decimal PavilionAngle;
        public decimal PavilionAngleMin;
        public decimal PavilionAnglemax;
        public decimal CrownHeight;
        public decimal CrownHeightPC;
        public decimal CrownAngle;
        public decimal CrownAngleMin;
        public decimal CrownAngleMax;
        public decimal TableSize;
        public decimal TableSizePC;
        public decimal CuletPC;
        public string CuletDesc;
        public decimal GirdleMinPC;
        public decimal GirdleMaxPC;
        public string GirdleMinDesc;
        public string GirdleMaxDesc;
        public decimal GirdleAvgPC;
        public string GirdleAvgDesc;
        public decimal GirdleThickness;
        public decimal GirdleThicknessPC;
        public decimal CuletOffCenter;
        public decimal TableOffCenter;
        /// <summary>
        /// Grades are stored as text. The symmetry and brilliance images are referenced only by
        /// file path strings and are not loaded here.
        /// </summary>
        public string ALRELIAOpticalSymmetry;
        public string ALRELIASymmetry;
        public string ALRELIASymmetryImageFilepath;
        public string ALRELIABrillianceGrade;
        public string ALRELIABrillianceGradeText;
        public string ALRELIABrillianceImageFilepath;
    }
}
