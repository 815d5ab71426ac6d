/*
 * Holds a diamond's length, width and length-to-width ratio as plain settable values; the ratio is
 * stored as given, not computed from the other two.
 */
namespace ALRELIA.GP.gpIsiDevice
{
    public class DiamondInfo
    {
        private double _length;
        private double _width;
        private double _lwRatio;

        public double Lenght
        {
            get { return _length; }
            set { _length = value; }
        }

        public double Width
        {
            get { return _width; }
            set { _width = value; }
        }

        public double LWRation
        {
            get { return _lwRatio; }
            set { _lwRatio = value; }
        }
    }
}
