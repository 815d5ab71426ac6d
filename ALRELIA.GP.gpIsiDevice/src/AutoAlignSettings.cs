/*
 * Holds the auto-align flags for the current mode, set once in the constructor, plus a derived
 * switch that says whether any alignment runs at all.
 */
namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// The auto-align flags of the current mode (bits 0..6 of the mode's settings byte).
    /// </summary>
    public class AutoAlignSettings
    {
        public bool doAlignStage;
        public bool doAlignXY;
        public bool doAlignXYFirst;
        public bool doRefineAlignment;
        public bool XYuseSymmetry;
        public bool XYuseRawImage;
        public bool XYuseNumberSpots;
        public bool EnableAlign;

        public AutoAlignSettings(bool alignStage, bool alignXY, bool alignXYFirst, bool refineAlignment,
            bool useSymmetry, bool useRawImage, bool useNumberSpots)
        {
            doAlignStage = alignStage;
            doAlignXY = alignXY;
            doAlignXYFirst = alignXYFirst;
            doRefineAlignment = refineAlignment;
            XYuseSymmetry = useSymmetry;
            XYuseRawImage = useRawImage;
            XYuseNumberSpots = useNumberSpots;
            // Only the stage, XY and refine flags turn alignment on. With only alignXYFirst or the
            // XY-use flags set, e.g. useSymmetry alone, EnableAlign stays false.
            EnableAlign = alignStage || alignXY || refineAlignment;
        }
    }
}
