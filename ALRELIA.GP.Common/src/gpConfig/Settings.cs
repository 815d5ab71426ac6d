/*
 * Reads and writes the program's appSettings through one Configuration object, opened lazily from
 * the current AppDomain's config file and shared by every member. Get and Set work on that
 * in-memory copy under a single lock. The typed getters parse the stored string on every call, so
 * a missing or malformed key throws when the property is read, not at startup. Setters change
 * memory only; nothing reaches disk until a SaveConfig overload runs, and that writes every
 * setting, not just the changed ones.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace ALRELIA.GP.gpConfig
{
    /// <summary>
    /// The scanner program's settings: the appSettings of the running program's config file.
    /// Setters change the loaded copy; SaveConfig writes it back to the file.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Guards _config and every read, write and save, so a save never runs while another thread
        /// changes the collection.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null until the first access through Current. After that it is the one copy every member
        /// reads and writes, and it is never reloaded.
        /// </summary>
        private static Configuration _config;

        /// <summary>
        /// Opens the config on first use. It is only reached from inside the lock, so two threads
        /// cannot both open it.
        /// </summary>
        private static Configuration Current
        {
            get
            {
                if (_config == null)
                {
                    ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                    // Points at the running program's own config file, the one
                    // ConfigurationManager loads, so SaveConfig writes where the program reads
                    // from.
                    map.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                    _config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                }
                return _config;
            }
        }

        /// <summary>
        /// Gives null, not an error, for an absent key; the typed getters then throw when they
        /// parse it.
        /// </summary>
        public static string Get(string key)
        {
            lock (_lock)
            {
                KeyValueConfigurationElement e = Current.AppSettings.Settings[key];
                return e == null ? null : e.Value;
            }
        }

        /// <summary>
        /// Adds an absent key or overwrites an existing one, in memory only.
        /// </summary>
        public static void Set(string key, string value)
        {
            lock (_lock)
            {
                KeyValueConfigurationCollection s = Current.AppSettings.Settings;
                if (s[key] == null)
                    s.Add(key, value);
                else
                    s[key].Value = value;
            }
        }

        /// <summary>
        /// A missing key reaches int.Parse as null and throws. The invariant culture makes "0.75"
        /// read as 0.75 even where the machine's culture uses a comma as the decimal separator.
        /// </summary>
        public static int GetInt(string key) { return int.Parse(Get(key), CultureInfo.InvariantCulture); }
        public static double GetDouble(string key) { return double.Parse(Get(key), CultureInfo.InvariantCulture); }
        /// <summary>
        /// bool.Parse ignores case and surrounding spaces, so "true", "True" and " TRUE " all give
        /// true, while "1" throws.
        /// </summary>
        public static bool GetBool(string key) { return bool.Parse(Get(key)); }
        /// <summary>
        /// The typed setters land here. Numbers are written in invariant form (0.5 becomes "0.5")
        /// and bools as "True" or "False", which the getters above parse back.
        /// </summary>
        public static void Set(string key, object value) { Set(key, Convert.ToString(value, CultureInfo.InvariantCulture)); }

        /// <summary>
        /// Sets one key and then saves the whole configuration, so any other pending Set calls are
        /// written too.
        /// </summary>
        public static void SaveConfig(string key, string value)
        {
            Set(key, value);
            SaveConfig();
        }

        /// <summary>
        /// Writes every setting to a temporary file beside the config, swaps it in and clears the
        /// runtime's cached copy. Later ConfigurationManager reads then see the new values. _config
        /// is kept, since it already holds them.
        /// </summary>
        public static void SaveConfig()
        {
            lock (_lock)
            {
                // Full: under Mono a Modified save with nothing left to save (another thread's save wrote the changes)
                // empties the file. Written aside and renamed, so that a reader never meets a half-written file.
                string path = Current.FilePath;
                // forceSaveAll true, together with Full, writes all sections whether or not they
                // changed.
                Current.SaveAs(path + ".tmp", ConfigurationSaveMode.Full, true);
                // File.Replace needs an existing target, so the first save of a config that is not
                // yet on disk moves the temporary file instead. The null argument means no backup
                // copy is kept.
                if (File.Exists(path))
                    File.Replace(path + ".tmp", path, null);
                else
                    File.Move(path + ".tmp", path);
                // Makes ConfigurationManager.AppSettings, which other code may read directly,
                // reread the section.
                ConfigurationManager.RefreshSection("appSettings");
                // Mono's RefreshSection does not read the file again: drop the copy its ConfigurationManager keeps
                object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                // Both fields are looked up by name through reflection. Where the runtime has no
                // such field, the ?. chain yields null and the cache is left alone.
                FieldInfo cached = system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance);
                if (cached != null)
                    cached.SetValue(system, null);
            }
        }

        // auto-align flags (bits 0..6) kept for each mode
        public static byte getAASettings(AutoAlignMode mode) { return byte.Parse(Get("AASettings_" + mode)); }
        /// <summary>
        /// Reads the current mode, then that mode's flag byte. With Strict the key is
        /// "AASettings_Strict", and a stored "5" gives 5, with bits 0 and 2 set. A value above 255
        /// or a missing key throws.
        /// </summary>
        public static byte getAAsettings() { return getAASettings(CurrentAutoAlignMode); }
        public static int getXYstep() { return GetInt("XY_Step"); }
        public static int getXYiterations() { return GetInt("XY_Iterations"); }
        public static int getPauseinMilliseconds_AA() { return GetInt("PauseinMilliseconds_AA"); }

        /// <summary>
        /// The setter goes through the object overload and stays in memory until a SaveConfig call.
        /// </summary>
        public static int PowerLevel { get { return GetInt("PowerLevel"); } set { Set("PowerLevel", value); } }
        public static int LiveViewPowerLevel { get { return GetInt("LiveViewPowerLevel"); } }
        public static AutoAlignMode CurrentAutoAlignMode
        {
            // Enum.Parse is case-sensitive here and also accepts a number: "2" gives Center, the
            // third member. An unknown name throws.
            get { return (AutoAlignMode)Enum.Parse(typeof(AutoAlignMode), Get("CurrentAutoAlignMode")); }
            // Stores the name, not the number, so reordering AutoAlignMode does not change what a
            // saved value means.
            set { Set("CurrentAutoAlignMode", value.ToString()); }
        }
        /// <summary>
        /// A second mode value under its own key, parsed and written the same way as
        /// CurrentAutoAlignMode.
        /// </summary>
        public static AutoAlignMode Original_auto_mode
        {
            get { return (AutoAlignMode)Enum.Parse(typeof(AutoAlignMode), Get("Original_auto_mode")); }
            set { Set("Original_auto_mode", value.ToString()); }
        }
        /// <summary>
        /// Written as "True" or "False" and read by GetBool, so the value round-trips.
        /// </summary>
        public static bool GimbleMotorEnable { get { return GetBool("GimbleMotorEnable"); } set { Set("GimbleMotorEnable", value); } }
        public static int MotorSleepTime { get { return GetInt("MotorSleepTime"); } }
        public static int SleepTime { get { return GetInt("SleepTime"); } }
        public static string ScannerSerialNumber { get { return Get("ScannerSerialNumber"); } set { Set("ScannerSerialNumber", value); } }
        public static string ScannerFirmwareVersion { get { return Get("ScannerFirmwareVersion"); } set { Set("ScannerFirmwareVersion", value); } }
        public static bool AppRestarting { get { return GetBool("AppRestarting"); } set { Set("AppRestarting", value); } }
        public static bool MultiThreaded { get { return GetBool("MultiThreaded"); } }
        public static bool ShowProgressBar { get { return GetBool("ShowProgressBar"); } }
        /// <summary>
        /// Returned exactly as stored; Logging puts the file name straight after it.
        /// </summary>
        public static string Log_Folder { get { return Get("Log_Folder"); } }
        public static int LaserAdjustCounter { get { return GetInt("LaserAdjustCounter"); } }
        public static double MinSpotsDiff { get { return GetDouble("MinSpotsDiff"); } }
        /// <summary>
        /// The setter writes the double in invariant form, which GetDouble reads back.
        /// </summary>
        public static double CalibrationSpotWeight { get { return GetDouble("CalibrationSpotWeight"); } set { Set("CalibrationSpotWeight", value); } }
        /// <summary>
        /// Four sample points (right, bottom, left, top), each an X/Y pair of ints under separate
        /// keys. Setting one coordinate leaves its partner unchanged.
        /// </summary>
        public static int rightsampleX { get { return GetInt("rightsampleX"); } set { Set("rightsampleX", value); } }
        public static int rightsampleY { get { return GetInt("rightsampleY"); } set { Set("rightsampleY", value); } }
        public static int bottomsampleX { get { return GetInt("bottomsampleX"); } set { Set("bottomsampleX", value); } }
        public static int bottomsampleY { get { return GetInt("bottomsampleY"); } set { Set("bottomsampleY", value); } }
        public static int leftsampleX { get { return GetInt("leftsampleX"); } set { Set("leftsampleX", value); } }
        public static int leftsampleY { get { return GetInt("leftsampleY"); } set { Set("leftsampleY", value); } }
        public static int topsampleX { get { return GetInt("topsampleX"); } set { Set("topsampleX", value); } }
        public static int topsampleY { get { return GetInt("topsampleY"); } set { Set("topsampleY", value); } }
        public static string PrimaryCameraName { get { return Get("PrimaryCameraName"); } }
        public static string SecondaryCameraName { get { return Get("SecondaryCameraName"); } }
        /// <summary>
        /// Camera locations come back as raw strings and are not parsed here.
        /// </summary>
        public static string PrimaryCamXLocation { get { return Get("PrimaryCamXLocation"); } }
        public static string PrimaryCamYLocation { get { return Get("PrimaryCamYLocation"); } }
        public static string SecondaryCamXLocation { get { return Get("SecondaryCamXLocation"); } }
        public static string SecondaryCamYLocation { get { return Get("SecondaryCamYLocation"); } }
        public static int PriCameraScrollX { get { return GetInt("PriCameraScrollX"); } }
        public static int PriCameraScrollY { get { return GetInt("PriCameraScrollY"); } }
        /// <summary>
        /// Six factors, K1 to K6, each parsed as a double on every read.
        /// </summary>
        public static double DistortionCorrectionFactorK1 { get { return GetDouble("DistortionCorrectionFactorK1"); } }
        public static double DistortionCorrectionFactorK2 { get { return GetDouble("DistortionCorrectionFactorK2"); } }
        public static double DistortionCorrectionFactorK3 { get { return GetDouble("DistortionCorrectionFactorK3"); } }
        public static double DistortionCorrectionFactorK4 { get { return GetDouble("DistortionCorrectionFactorK4"); } }
        public static double DistortionCorrectionFactorK5 { get { return GetDouble("DistortionCorrectionFactorK5"); } }
        public static double DistortionCorrectionFactorK6 { get { return GetDouble("DistortionCorrectionFactorK6"); } }
        public static string ImportConnectionString { get { return Get("ImportConnectionString"); } }

        // light-performance grade thresholds
        public static double MountedAdjustmentFactor { get { return GetDouble("MountedAdjustmentFactor"); } }
        /// <summary>
        /// Keys follow the pattern metric, shape group, grade. Three metrics times four shape
        /// groups (Round, Fancy, Fancy2, Fancy3) times three grades (EX, VG, G) gives these 36
        /// read-only thresholds, each throwing if its key is absent.
        /// </summary>
        public static double LP_Optical_Symmetry_Round_EX { get { return GetDouble("LP_Optical_Symmetry_Round_EX"); } }
        public static double LP_Optical_Symmetry_Round_VG { get { return GetDouble("LP_Optical_Symmetry_Round_VG"); } }
        public static double LP_Optical_Symmetry_Round_G { get { return GetDouble("LP_Optical_Symmetry_Round_G"); } }
        public static double LP_Optical_Symmetry_Fancy_EX { get { return GetDouble("LP_Optical_Symmetry_Fancy_EX"); } }
        public static double LP_Optical_Symmetry_Fancy_VG { get { return GetDouble("LP_Optical_Symmetry_Fancy_VG"); } }
        public static double LP_Optical_Symmetry_Fancy_G { get { return GetDouble("LP_Optical_Symmetry_Fancy_G"); } }
        public static double LP_Optical_Symmetry_Fancy2_EX { get { return GetDouble("LP_Optical_Symmetry_Fancy2_EX"); } }
        public static double LP_Optical_Symmetry_Fancy2_VG { get { return GetDouble("LP_Optical_Symmetry_Fancy2_VG"); } }
        public static double LP_Optical_Symmetry_Fancy2_G { get { return GetDouble("LP_Optical_Symmetry_Fancy2_G"); } }
        public static double LP_Optical_Symmetry_Fancy3_EX { get { return GetDouble("LP_Optical_Symmetry_Fancy3_EX"); } }
        public static double LP_Optical_Symmetry_Fancy3_VG { get { return GetDouble("LP_Optical_Symmetry_Fancy3_VG"); } }
        public static double LP_Optical_Symmetry_Fancy3_G { get { return GetDouble("LP_Optical_Symmetry_Fancy3_G"); } }
        public static double LP_Light_Return_Round_EX { get { return GetDouble("LP_Light_Return_Round_EX"); } }
        public static double LP_Light_Return_Round_VG { get { return GetDouble("LP_Light_Return_Round_VG"); } }
        public static double LP_Light_Return_Round_G { get { return GetDouble("LP_Light_Return_Round_G"); } }
        public static double LP_Light_Return_Fancy_EX { get { return GetDouble("LP_Light_Return_Fancy_EX"); } }
        public static double LP_Light_Return_Fancy_VG { get { return GetDouble("LP_Light_Return_Fancy_VG"); } }
        public static double LP_Light_Return_Fancy_G { get { return GetDouble("LP_Light_Return_Fancy_G"); } }
        public static double LP_Light_Return_Fancy2_EX { get { return GetDouble("LP_Light_Return_Fancy2_EX"); } }
        public static double LP_Light_Return_Fancy2_VG { get { return GetDouble("LP_Light_Return_Fancy2_VG"); } }
        public static double LP_Light_Return_Fancy2_G { get { return GetDouble("LP_Light_Return_Fancy2_G"); } }
        public static double LP_Light_Return_Fancy3_EX { get { return GetDouble("LP_Light_Return_Fancy3_EX"); } }
        public static double LP_Light_Return_Fancy3_VG { get { return GetDouble("LP_Light_Return_Fancy3_VG"); } }
        public static double LP_Light_Return_Fancy3_G { get { return GetDouble("LP_Light_Return_Fancy3_G"); } }
        public static double LP_Scintillation_Round_EX { get { return GetDouble("LP_Scintillation_Round_EX"); } }
        public static double LP_Scintillation_Round_VG { get { return GetDouble("LP_Scintillation_Round_VG"); } }
        public static double LP_Scintillation_Round_G { get { return GetDouble("LP_Scintillation_Round_G"); } }
        public static double LP_Scintillation_Fancy_EX { get { return GetDouble("LP_Scintillation_Fancy_EX"); } }
        public static double LP_Scintillation_Fancy_VG { get { return GetDouble("LP_Scintillation_Fancy_VG"); } }
        public static double LP_Scintillation_Fancy_G { get { return GetDouble("LP_Scintillation_Fancy_G"); } }
        public static double LP_Scintillation_Fancy2_EX { get { return GetDouble("LP_Scintillation_Fancy2_EX"); } }
        public static double LP_Scintillation_Fancy2_VG { get { return GetDouble("LP_Scintillation_Fancy2_VG"); } }
        public static double LP_Scintillation_Fancy2_G { get { return GetDouble("LP_Scintillation_Fancy2_G"); } }
        public static double LP_Scintillation_Fancy3_EX { get { return GetDouble("LP_Scintillation_Fancy3_EX"); } }
        public static double LP_Scintillation_Fancy3_VG { get { return GetDouble("LP_Scintillation_Fancy3_VG"); } }
        public static double LP_Scintillation_Fancy3_G { get { return GetDouble("LP_Scintillation_Fancy3_G"); } }
    }
}
