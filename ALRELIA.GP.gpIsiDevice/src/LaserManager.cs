using System;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Common;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// The scanner's laser. Its power comes in two scales: levels 1..64 (the laser adjustment steps
    /// them by one, 16 raw units each) and raw values above 64 (350, 495, 500 in calibration,
    /// auto-align and zoom), which go to the laser unchanged.
    /// Commands: 'P' L H sets the raw power; 'O' 00|01 turns the laser off / on.
    /// </summary>
    public class LaserManager
    {
        internal const int MaxLevel = 64;
        internal const int RawPerLevel = 16;

        /// <summary>The raw laser power of a power level.</summary>
        public static int RawPowerLevel(int level)
        {
            // Values above 64 pass through as raw, while 64 itself becomes 1024. So 65 is far
            // weaker than 64. Example: level 10 gives 160, and 350 stays 350.
            if (level > MaxLevel)
                return level;
            return level * RawPerLevel;
        }

        public static void SetPowerLevel(int level)
        {
            int raw = RawPowerLevel(level);
            Logging.LogMessage("Laser power " + level.ToString() + " (raw " + raw.ToString() + ")");
            // The raw power goes low byte first. Example: 1024 is sent as 00 04. The answer must
            // be 7 bytes with 80 at position 5, otherwise IsiException is thrown.
            PortManager.ExecuteCommand("P" + Convert.ToChar(raw & 0xFF) + Convert.ToChar((raw >> 8) & 0xFF), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not set the laser power to " + level.ToString());
            }));
        }

        public static void TurnLaserOn()
        {
            SetLaserState(true);
        }

        public static void TurnLaserOff()
        {
            SetLaserState(false);
        }

        private static void SetLaserState(bool on)
        {
            // Convert.ToChar(1) is the byte 01, not the digit '1'.
            PortManager.ExecuteCommand("O" + Convert.ToChar(on ? 1 : 0), 7, 5, "80", new System.Action(() =>
            {
                throw new IsiException("Could not turn the laser " + (on ? "on" : "off"));
            }));
        }
    }
}
