using System.Drawing;

namespace ALRELIA.GP.gpFile
{
    /// <summary>
    /// A stone of a .gp transfer file item, with its fingerprint image.
    /// </summary>
    public class Component
    {
        public int ComponentId;
        public string Cut;
        public string Color;
        public string Clarity;
        public string GemType;
        public double Dimension1;
        public double Dimension2;
        public double Height;
        public double Weight;
        public string SalesPersonName;
        /// <summary>
        /// FendevoedOn and RegisteredOn are kept as text, not dates.
        /// </summary>
        public string FendevoedOn;
        public string RegisteredOn;
        public string RegistrationId;
        /// <summary>
        /// Bitmap is IDisposable and holds its image until disposed.
        /// </summary>
        public Bitmap FendevoImage;
    }
}
