/*
 * Carries one fingerprint search request over the service contract. Every property is a
 * DataMember, so its name is its serialized name and renaming one changes what is sent. The
 * descriptive fields (grades, lab, store, client) travel with the request, but only location,
 * scanner, shape category and weight reach GetCode. The byte arrays and counts hold the features
 * or the images.
 */
using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// A fingerprint search request: the stone's description and its features (or images for an offline request).
    /// </summary>
    [DataContract]
    public class SearchInfo
    {
        [DataMember]
        public string LocationCode { get; set; }

        [DataMember]
        public string ScannerSerialNumber { get; set; }

        [DataMember]
        public string ShapeCatName { get; set; }

        [DataMember]
        public decimal Weight { get; set; }

        [DataMember]
        public bool IsWeightApproximate { get; set; }

        [DataMember]
        public decimal Dimension1 { get; set; }

        [DataMember]
        public decimal Dimension2 { get; set; }

        [DataMember]
        public decimal Depth { get; set; }

        [DataMember]
        public bool IsMeasurementsApproximate { get; set; }

        [DataMember]
        public string Color { get; set; }

        [DataMember]
        public string Clarity { get; set; }

        [DataMember]
        public string Polish { get; set; }

        [DataMember]
        public string Symmetry { get; set; }

        [DataMember]
        public string LabName { get; set; }

        [DataMember]
        public string LabReportNumber { get; set; }

        [DataMember]
        public string StorePurchased { get; set; }

        [DataMember]
        public string ClientName { get; set; }

        [DataMember]
        public string Comments { get; set; }

        [DataMember]
        public byte[] GpImage { get; set; }

        [DataMember]
        public byte[] RawImageCorrected { get; set; }

        [DataMember]
        public int NbBlocks8 { get; set; }

        [DataMember]
        public int NbNeurons { get; set; }

        [DataMember]
        public int NbDistinct { get; set; }

        [DataMember]
        public byte[] DistinctRays { get; set; }

        [DataMember]
        public byte[] DistinctShadows { get; set; }

        /// <summary>The text the hash is made of: who searches, and for what shape and weight.</summary>
        public string GetCode()
        {
            // The invariant culture keeps a dot as the decimal separator on every machine.
            // Example: "L1", "S9", "Round" and 1.25m give "L1|S9|Round|1.25". Null strings join as
            // empty text, giving "||Round|1.25". A decimal keeps its scale, so 1.250m gives
            // "...|1.250", and that is a different code from 1.25m.
            return LocationCode + "|" + ScannerSerialNumber + "|" + ShapeCatName + "|" + Weight.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
