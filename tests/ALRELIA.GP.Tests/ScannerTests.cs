using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALRELIA.GP.Common;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.Stubs;
using Xunit;

// the jobs of one test may need the scanner, the databases and the Fendevo server at once (shared statics, settings and
// ports): the collections run one after the other
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALRELIA.GP.Tests
{
    // test classes that drive the scanner (its port, the motor flag in Settings) share this collection
    [CollectionDefinition("Scanner")]
    public class ScannerCollection { }

    [Collection("Scanner")]
    public class ScannerTests : IDisposable
    {
        private readonly string stateFile = Path.Combine(Path.GetTempPath(), "scanner-" + Guid.NewGuid().ToString("N") + ".state");
        /// <summary>
        /// Captured before any test runs, because a refresh reads the firmware again into this
        /// shared setting; Dispose puts it back.
        /// </summary>
        private readonly string firmwareBefore = Settings.ScannerFirmwareVersion;
        private StandInScanner scanner;

        // the stand-in scanner on its pseudo-terminal, found as the program finds it
        private void StartScanner()
        {
            scanner = StandInScanner.Start(stateFile);
            Settings.Set("ScannerComPort", scanner.DevicePath);
            Settings.Set("ScannerStateFile", stateFile);
            // Motors off at the start, so a move is not sent until EnableMotor(true).
            Settings.GimbleMotorEnable = false;
            PortManager.DetectComPort();
        }

        private Dictionary<string, int> State()
        {
            // One "name=value" line per entry; a line without '=', a value that is not an integer,
            // or a repeated name throws here.
            return File.ReadAllLines(Settings.Get("ScannerStateFile")).Select(l => l.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
        }

        public void Dispose()
        {
            // Settings are static and shared by the collection's other classes, so the motor flag
            // and firmware are reset.
            Settings.GimbleMotorEnable = false;
            Settings.ScannerFirmwareVersion = firmwareBefore;
            if (scanner != null)
                scanner.Stop();
            File.Delete(stateFile);
        }

        [Fact]
        public void RefreshesTheConnectionAndReadsTheFirmwareAgain()
        {
            StartScanner();
            ScannerManager.RefreshConnection();
            Assert.False(Config.BeingPortRefresh);
            Assert.Equal("26", ScannerManager.GetSWVersion());
        }

        [Fact]
        public void LaserPowerAboveTheScaleIsRawAndTheLaserStatusIsRead()
        {
            StartScanner();
            LaserManager.SetPowerLevel(495);
            Assert.Equal(495, ScannerManager.GetLaserPower());
            Assert.True(ScannerManager.CheckLaserStatus());

            LaserManager.TurnLaserOff();
            Assert.False(ScannerManager.CheckLaserStatus());
        }

        [Fact]
        public void XYStageReportsAndZeroesAndTheGimbalMovesOnlyWhileEnabled()
        {
            // the XY stage stands where the device was left
            File.WriteAllText(stateFile, "X=12\nY=34\n");
            StartScanner();
            ScannerManager.ReportXYMotorStatus();
            Assert.Equal(new[] { 12, 34 }, new[] { ScannerManager.getXMtrPos(), ScannerManager.getYMtrPos() });
            // the X axis alone
            ScannerManager.SetZeroPosition_XY(true, false);
            ScannerManager.ReportXYMotorStatus();
            Assert.Equal(new[] { 0, 34 }, new[] { ScannerManager.getXMtrPos(), ScannerManager.getYMtrPos() });
            ScannerManager.SetZeroPosition_XY(true, true);
            ScannerManager.ReportXYMotorStatus();
            Assert.Equal(new[] { 0, 0 }, new[] { ScannerManager.getXMtrPos(), ScannerManager.getYMtrPos() });

            // moves are sent only while the motors are enabled
            ScannerManager.MoveMotor(10, 7);
            // The motors are still disabled, so Roll stays 0.
            Assert.Equal(0, State()["Roll"]);
            ScannerManager.EnableMotor(true);
            ScannerManager.MoveMotor(10, 7);
            Assert.Equal(10, State()["Roll"]);
            // the stage's zero, of the pitch alone
            ScannerManager.SetZeroPosition_Stage(false, true);
            // Zeroing the pitch alone leaves Roll at 10.
            Assert.Equal(new[] { 10, 0 }, new[] { State()["Roll"], State()["Pitch"] });
        }

        [Fact]
        public void ShippingModeIsSet()
        {
            StartScanner();
            ScannerManager.SetShippingMode_Status(true);
            Assert.Equal(1, State()["ShippingMode"]);
        }

        [Fact]
        public void ACommandTheScannerRejectsEndsInTheCallersMessage()
        {
            StartScanner();
            // the gimbal's speed goes up to 20
            IsiException ex = Assert.Throws<IsiException>(() => ScannerManager.SetMotorSpeed_Stage(30));
            Assert.Equal("Could not Set Stage Speed to 30", ex.Message);
            // A refused speed is not stored: StageSpeed keeps its 0.
            Assert.Equal(0, State()["StageSpeed"]);
        }
    }
}
