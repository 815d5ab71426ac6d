/*
 * Gives the rest of the program typed access to the location's appSettings through Settings, plus
 * a few process-wide flags. Each property goes back to Settings on every read and keeps nothing
 * itself; MinSpots and the laser-hole coordinates also write back through Settings.Set. Decimal
 * tolerances are parsed with the invariant culture, and getTolerance tries a per-category key
 * before the default one.
 */
using System;
using System.Globalization;
using ALRELIA.GP.gpConfig;

namespace ALRELIA.GP.Common
{
    /// <summary>
    /// The location's settings (appSettings) and the run-time flags the device code shares.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Held only in memory, unlike the properties below: nothing writes them to settings, so
        /// each process starts with false and 0 and loses them on restart.
        /// </summary>
        public static bool shrink_the_zone;
        public static bool BeingPortRefresh;
        public static int Yaw_Current_Position;

        public static string Edition { get { return Settings.Get("Edition"); } }
        public static string LocationCode { get { return Settings.Get("LocationCode"); } }
        public static string ImportConnectionString { get { return Settings.Get("ImportConnectionString"); } }
        public static string ImportSP { get { return Settings.Get("ImportSP"); } }
        public static string DBValue { get { return Settings.Get("DBValue"); } }
        public static string Host_Server_URL { get { return Settings.Get("Host_Server_URL"); } }
        public static bool RegisterOnSave { get { return Settings.GetBool("RegisterOnSave"); } }
        public static int MinSpots { get { return Settings.GetInt("MinSpots"); } set { Settings.Set("MinSpots", value); } }
        public static int TopResults { get { return Settings.GetInt("TopResults"); } }
        public static double SpotsRatio { get { return Settings.GetDouble("SpotsRatio"); } }
        /// <summary>
        /// Parsed with the invariant culture so "0.5" reads the same on any machine; text that is
        /// not a decimal makes Decimal.Parse throw on every read.
        /// </summary>
        public static decimal WeightTolerance { get { return Decimal.Parse(Settings.Get("WeightTolerance"), CultureInfo.InvariantCulture); } }
        public static decimal Dim1Tolerance { get { return Decimal.Parse(Settings.Get("Dim1Tolerance"), CultureInfo.InvariantCulture); } }
        public static decimal Dim2Tolerance { get { return Decimal.Parse(Settings.Get("Dim2Tolerance"), CultureInfo.InvariantCulture); } }
        public static decimal DepthTolerance { get { return Decimal.Parse(Settings.Get("DepthTolerance"), CultureInfo.InvariantCulture); } }
        public static int PriLaserHole_X { get { return Settings.GetInt("PriCameraLaserHoleX"); } set { Settings.Set("PriCameraLaserHoleX", value); } }
        public static int PriLaserHole_Y { get { return Settings.GetInt("PriCameraLaserHoleY"); } set { Settings.Set("PriCameraLaserHoleY", value); } }
        public static double AA_RefineSpotWeightThreshold { get { return Settings.GetDouble("AA_RefineSpotWeightThreshold"); } }
        public static int AA_RefineIntensityThreshold { get { return Settings.GetInt("AA_RefineIntensityThreshold"); } }

        /// <summary>The shadow tolerance of a shape category ("Tolerance_" + category), else the default "Tolerance".</summary>
        public static int getTolerance(string shapeCat)
        {
            // A null or empty category skips the lookup; otherwise "round" looks up
            // "Tolerance_ROUND".
            string value = String.IsNullOrEmpty(shapeCat) ? null : Settings.Get("Tolerance_" + shapeCat.ToUpper());
            // When the category lookup gives null the default "Tolerance" is used; whichever text
            // is taken must be an integer or int.Parse throws.
            return int.Parse(value ?? Settings.Get("Tolerance"), CultureInfo.InvariantCulture);
        }
    }
}
