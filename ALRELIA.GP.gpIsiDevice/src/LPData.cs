/*
 * Holds one stone's light-performance data: nine images indexed by direction, the stone's info
 * fields, and the spot, brightness and symmetry scores. UpdateScales measures any missing totals
 * from the images. It then picks thresholds by shape category, scales them by weight or mounting
 * and writes three grade strings. The object owns the bitmaps it is given and frees them in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ALRELIA.GP.gpConfig;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// A stone's light performance: its nine light-performance images (indexed by ScannerManager.Direction), its
    /// record's info, the spot and brightness totals and rotational symmetry, and the grades UpdateScales gives them.
    /// </summary>
    public class LPData : IDisposable
    {
        /// <summary>
        /// One slot per direction, 0 to 8; an index outside that range throws.
        /// </summary>
        private readonly Bitmap[] rawImages = new Bitmap[9];
        private readonly Dictionary<string, string> stoneInfo = new Dictionary<string, string>();
        private Bitmap gpImage;
        private int recordId;
        private int totalNumSpots;
        private int totalBrightness;
        private double rotationalSymScore;
        private bool mounted;

        /// <summary>
        /// The three grades stay empty until UpdateScales runs.
        /// </summary>
        public string LightReturnScale = "";
        public string OpticalSymmetryScale = "";
        public string ScintillationScale = "";

        public void setRawImage(Bitmap image, int direction) { rawImages[direction] = image; }
        public Bitmap getRawImage(int direction) { return rawImages[direction]; }
        public void setGPImage(Bitmap image) { gpImage = image; }
        public void setRecordId(int id) { recordId = id; }
        public void setTotalNumSpots(int spots) { totalNumSpots = spots; }
        public int getTotalNumSpots() { return totalNumSpots; }
        public void setTotalBrightness(int brightness) { totalBrightness = brightness; }
        public int getTotalBrightness() { return totalBrightness; }
        public void setRotationalSymScore(double score) { rotationalSymScore = score; }
        public double getRotationalSymScore() { return rotationalSymScore; }
        public void setMounted(bool isMounted) { mounted = isMounted; }
        public bool getMounted() { return mounted; }
        /// <summary>
        /// Overwrites only the category, so it can correct the one given to setStoneInfo.
        /// </summary>
        public void setShapeCatName(string shapeCategoryName) { stoneInfo["ShapeCategoryName"] = shapeCategoryName; }

        public void setStoneInfo(string stoneNumber, string diamondCode, string shapeName, string shapeCategoryName, string reportNumber,
            string reportLab, string weight, string dimension1, string dimension2, string depth)
        {
            stoneInfo["StoneNumber"] = stoneNumber;
            stoneInfo["DiamondCode"] = diamondCode;
            stoneInfo["ShapeName"] = shapeName;
            stoneInfo["ShapeCategoryName"] = shapeCategoryName;
            stoneInfo["ReportNumber"] = reportNumber;
            stoneInfo["ReportLab"] = reportLab;
            stoneInfo["Weight"] = weight;
            stoneInfo["Dimension1"] = dimension1;
            stoneInfo["Dimension2"] = dimension2;
            stoneInfo["Depth"] = depth;
        }

        /// <summary>An info field by its column name (StoneNumber, DiamondCode, ShapeName, Weight, ...); "" when not set.</summary>
        public string getStoneInfoText(string key)
        {
            string value;
            // A key that was set to null also reads as "".
            return stoneInfo.TryGetValue(key, out value) && value != null ? value : "";
        }

        /// <summary>A numeric info field (Weight, Dimension1, ...); 0 when not set or not a number.</summary>
        public double getStoneInfoNum(string key)
        {
            double value;
            // Uses the current culture's number format, so "2.5" may not parse on a system that
            // uses a decimal comma, and then reads as 0.
            return double.TryParse(getStoneInfoText(key), out value) ? value : 0;
        }

        /// <summary>
        /// Grades light return (total spots), optical symmetry (rotational symmetry) and scintillation (total
        /// brightness) with the Settings.LP_* thresholds of the shape category, scaled down for mounted or heavier
        /// stones. Totals not given are first measured on the images.
        /// </summary>
        public void UpdateScales()
        {
            // Measures only when both totals are still zero and a centre image exists, so totals
            // given through the setters are kept. A stone with truly zero spots and brightness is
            // measured again on each call.
            if (totalNumSpots == 0 && totalBrightness == 0 && rawImages[(int)ScannerManager.Direction.CENTER] != null)
            {
                // All nine slots are summed; a missing image adds nothing.
                foreach (Bitmap image in rawImages)
                {
                    int spots = 0, brightness = 0;
                    if (image != null)
                        LPManager.CalculateScores_BLOB(image, ref spots, ref brightness);
                    totalNumSpots += spots;
                    totalBrightness += brightness;
                }
                // Symmetry comes from the centre image alone, judged against the stone's shape
                // category.
                rotationalSymScore = LPManager.calculateRotationalSymetry(rawImages[(int)ScannerManager.Direction.CENTER], getStoneInfoText("ShapeCategoryName"));
            }

            double[] symmetry, lightReturn, scintillation;
            // The match ignores case. Any other category, including an empty one, falls to the
            // Fancy3 thresholds.
            switch (getStoneInfoText("ShapeCategoryName").ToUpper())
            {
                case "ROUND":
                    symmetry = new[] { Settings.LP_Optical_Symmetry_Round_EX, Settings.LP_Optical_Symmetry_Round_VG, Settings.LP_Optical_Symmetry_Round_G };
                    lightReturn = new[] { Settings.LP_Light_Return_Round_EX, Settings.LP_Light_Return_Round_VG, Settings.LP_Light_Return_Round_G };
                    scintillation = new[] { Settings.LP_Scintillation_Round_EX, Settings.LP_Scintillation_Round_VG, Settings.LP_Scintillation_Round_G };
                    break;
                case "PRINCESS":
                    symmetry = new[] { Settings.LP_Optical_Symmetry_Fancy_EX, Settings.LP_Optical_Symmetry_Fancy_VG, Settings.LP_Optical_Symmetry_Fancy_G };
                    lightReturn = new[] { Settings.LP_Light_Return_Fancy_EX, Settings.LP_Light_Return_Fancy_VG, Settings.LP_Light_Return_Fancy_G };
                    scintillation = new[] { Settings.LP_Scintillation_Fancy_EX, Settings.LP_Scintillation_Fancy_VG, Settings.LP_Scintillation_Fancy_G };
                    break;
                case "CUSHION":
                    symmetry = new[] { Settings.LP_Optical_Symmetry_Fancy2_EX, Settings.LP_Optical_Symmetry_Fancy2_VG, Settings.LP_Optical_Symmetry_Fancy2_G };
                    lightReturn = new[] { Settings.LP_Light_Return_Fancy2_EX, Settings.LP_Light_Return_Fancy2_VG, Settings.LP_Light_Return_Fancy2_G };
                    scintillation = new[] { Settings.LP_Scintillation_Fancy2_EX, Settings.LP_Scintillation_Fancy2_VG, Settings.LP_Scintillation_Fancy2_G };
                    break;
                default:
                    symmetry = new[] { Settings.LP_Optical_Symmetry_Fancy3_EX, Settings.LP_Optical_Symmetry_Fancy3_VG, Settings.LP_Optical_Symmetry_Fancy3_G };
                    lightReturn = new[] { Settings.LP_Light_Return_Fancy3_EX, Settings.LP_Light_Return_Fancy3_VG, Settings.LP_Light_Return_Fancy3_G };
                    scintillation = new[] { Settings.LP_Scintillation_Fancy3_EX, Settings.LP_Scintillation_Fancy3_VG, Settings.LP_Scintillation_Fancy3_G };
                    break;
            }

            // A missing or non-numeric weight reads as 0 and keeps the factor at 1.
            double weight = getStoneInfoNum("Weight");
            double factor = 1;
            // Mounting takes MountedAdjustmentFactor at any weight. Otherwise the bands lower the
            // thresholds, e.g. an unmounted 5 ct stone gets 0.82, so an excellent threshold of 100
            // needs only 82.
            if (mounted || (weight >= 2 && weight < 4)) factor = Settings.MountedAdjustmentFactor;
            else if (weight >= 4 && weight < 6) factor = 0.82;
            else if (weight >= 6 && weight < 8) factor = 0.74;
            else if (weight >= 8 && weight < 10) factor = 0.66;
            else if (weight >= 10 && weight < 15) factor = 0.58;
            else if (weight >= 15) factor = 0.50;

            OpticalSymmetryScale = Grade(rotationalSymScore, symmetry, factor);
            LightReturnScale = Grade(totalNumSpots, lightReturn, factor);
            ScintillationScale = Grade(totalBrightness, scintillation, factor);
        }

        // thresholds: excellent, very good, good
        private static string Grade(double score, double[] thresholds, double factor)
        {
            // The first threshold reached wins, so the thresholds must descend from excellent to
            // good. With 100, 80, 60 and a factor of 1, a score of 85 gives "VERY GOOD" and 50
            // gives "FAIR".
            if (score >= thresholds[0] * factor) return "EXCELLENT";
            if (score >= thresholds[1] * factor) return "VERY GOOD";
            if (score >= thresholds[2] * factor) return "GOOD";
            return "FAIR";
        }

        /// <summary>
        /// Frees every image handed to the setters, so callers must not dispose them or use them
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            foreach (Bitmap image in rawImages)
                if (image != null)
                    image.Dispose();
            if (gpImage != null)
                gpImage.Dispose();
        }
    }
}
