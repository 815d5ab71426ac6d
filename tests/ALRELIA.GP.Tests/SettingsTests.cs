using System.Configuration;
using ALRELIA.GP.gpConfig;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // SaveConfig rewrites the config file that ConfigurationManager reads: not at the same time as the database tests
    [Collection("Config file")]
    public class SettingsTests
    {
        [Fact]
        public void CalibrationValueSavedIsWhatTheNextReadGives()
        {
            string before = Settings.Get("Calibration_RollPPM");
            try
            {
                Settings.SaveConfig("Calibration_RollPPM", "0.812");
                Assert.Equal("0.812", Settings.Get("Calibration_RollPPM"));
                // the device code reads the key straight from appSettings
                Assert.Equal("0.812", ConfigurationManager.AppSettings["Calibration_RollPPM"]);
            }
            finally
            {
                Settings.SaveConfig("Calibration_RollPPM", before);
            }
        }

        [Fact]
        public void AutoAlignFlagsAreKeptForEachMode()
        {
            AutoAlignMode before = Settings.CurrentAutoAlignMode;
            try
            {
                Settings.Set("AASettings_Center", "5");
                Settings.Set("AASettings_Offset", "6");
                Assert.Equal(5, Settings.getAASettings(AutoAlignMode.Center));
                Assert.Equal(6, Settings.getAASettings(AutoAlignMode.Offset));
                Settings.CurrentAutoAlignMode = AutoAlignMode.Offset;
                Assert.Equal(6, Settings.getAAsettings());
            }
            finally
            {
                Settings.CurrentAutoAlignMode = before;
                Settings.Set("AASettings_Center", "9");
                Settings.Set("AASettings_Offset", "9");
            }
        }
    }
}
