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
        private readonly string firmwareBefore = Settings.ScannerFirmwareVersion;
        private StandInScanner scanner;

        // the stand-in scanner on its pseudo-terminal, found as the program finds it
        private void StartScanner()
        {
            scanner = StandInScanner.Start(stateFile);
            Settings.Set("ScannerComPort", scanner.DevicePath);
            Settings.Set("ScannerStateFile", stateFile);
            Settings.GimbleMotorEnable = false;
            PortManager.DetectComPort();
        }

        private Dictionary<string, int> State()
        {
            return File.ReadAllLines(Settings.Get("ScannerStateFile")).Select(l => l.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
        }

        public void Dispose()
        {
            ScannerManager.SetCalibrated(false);
            Settings.GimbleMotorEnable = false;
            Settings.ScannerFirmwareVersion = firmwareBefore;
            if (scanner != null)
                scanner.Stop();
            File.Delete(stateFile);
        }

        [Fact]
        public void FindsTheScannerReadsItsFirmwareAndRefreshesTheConnection()
        {
            StartScanner();
            ScannerManager.SetCalibrated(true);
            Assert.True(ScannerManager.IsCalibrated());
            Assert.Equal("26", ScannerManager.FirmwareVersion);

            ScannerManager.RefreshConnection();
            Assert.False(Config.BeingPortRefresh);
            Assert.Equal("26", ScannerManager.GetSWVersion());
        }

        [Fact]
        public void LaserPowerOnAndOff()
        {
            StartScanner();
            LaserManager.SetPowerLevel(20);
            Assert.Equal(LaserManager.RawPowerLevel(20), ScannerManager.GetLaserPower());
            LaserManager.SetPowerLevel(495);
            Assert.Equal(495, ScannerManager.GetLaserPower());
            Assert.True(ScannerManager.CheckLaserStatus());

            LaserManager.TurnLaserOff();
            Assert.False(ScannerManager.CheckLaserStatus());
            Assert.Equal(0, State()["LaserOn"]);
            LaserManager.TurnLaserOn();
            Assert.True(ScannerManager.CheckLaserStatus());
        }

        [Fact]
        public void MotorsMoveReportAndReturnToZero()
        {
            // the XY stage stands where the device was left
            File.WriteAllText(stateFile, "X=12\nY=34\n");
            StartScanner();
            ScannerManager.ReportXYMotorStatus();
            Assert.Equal(new[] { 12, 34 }, new[] { ScannerManager.getXMtrPos(), ScannerManager.getYMtrPos() });
            ScannerManager.SetZeroPosition_XY(true, true);
            ScannerManager.ReportXYMotorStatus();
            Assert.Equal(new[] { 0, 0 }, new[] { ScannerManager.getXMtrPos(), ScannerManager.getYMtrPos() });

            // moves are sent only while the motors are enabled, and they are relative
            ScannerManager.MoveMotor(10, 7);
            Assert.Equal(0, State()["Roll"]);
            ScannerManager.EnableMotor(true);
            Assert.Equal(1, State()["MotorsOn"]);
            ScannerManager.MoveMotor(10, 7);
            ScannerManager.MoveMotorOnPad(5, 2);
            ScannerManager.ReportMotorStatus();
            Assert.Equal(new[] { 15, 9 }, new[] { ScannerManager.getRollPos(), ScannerManager.getPitchPos() });

            ScannerManager.MoveToZeroPosition_Yaw();
            ScannerManager.ReportMotorStatus();
            Assert.Equal(new[] { 15, 0 }, new[] { ScannerManager.getRollPos(), ScannerManager.getPitchPos() });
            ScannerManager.SetZeroPosition_Stage(true, true);
            ScannerManager.ReportMotorStatus();
            Assert.Equal(new[] { 0, 0 }, new[] { ScannerManager.getRollPos(), ScannerManager.getPitchPos() });
        }

        [Fact]
        public void CameraAxesSpeedsShippingModeAndRestart()
        {
            StartScanner();
            ScannerManager.MovePriCameraZoom(300);
            ScannerManager.MovePriCamerafocus(301);
            ScannerManager.MovePriCameraIRIS(302);
            ScannerManager.MoveSecondaryCameraZoom(400);
            ScannerManager.MoveSecondaryCamerafocus(401);
            ScannerManager.MoveSecondaryCameraIRIS(402);
            ScannerManager.mtrDLATo(77);
            ScannerManager.SaveSecondaryCameraPos();
            ScannerManager.SetMotorSpeed_Stage(15);
            ScannerManager.SetMotorSpeed_XY(80);
            ScannerManager.SetMotorSpeed_Yaw(12);
            ScannerManager.SetMotorSpeed_DLA(40);
            ScannerManager.SetPrimZoomSpeed_Stage(5);
            ScannerManager.SetPrimFocusSpeed_Stage(6);
            ScannerManager.SetSecondaryZoomSpeed_Stage(7);
            ScannerManager.SetSecondaryFocusSpeed_Stage(8);
            ScannerManager.SetShippingMode_Status(true);
            Dictionary<string, int> s = State();
            Assert.Equal(new[] { 300, 301, 302, 400, 401, 402, 77 }, new[] { s["PriZoom"], s["PriFocus"], s["PriIris"], s["SecZoom"], s["SecFocus"], s["SecIris"], s["DLA"] });
            Assert.Equal(new[] { 400, 401, 402 }, new[] { s["SavedSecZoom"], s["SavedSecFocus"], s["SavedSecIris"] });
            Assert.Equal(new[] { 15, 80, 12, 40, 5, 6, 7, 8 }, new[] { s["StageSpeed"], s["XYSpeed"], s["YawSpeed"], s["DLASpeed"], s["PriZoomSpeed"], s["PriFocusSpeed"], s["SecZoomSpeed"], s["SecFocusSpeed"] });
            Assert.Equal(1, s["ShippingMode"]);

            // a restart of the controller releases the motors and sets the laser back to zero power
            ScannerManager.EnableMotor(true);
            LaserManager.SetPowerLevel(30);
            ScannerManager.Restart();
            s = State();
            Assert.Equal(new[] { 1, 0, 0 }, new[] { s["Restarts"], s["MotorsOn"], s["LaserPower"] });
        }

        [Fact]
        public void ACommandTheScannerRejectsEndsInTheCallersMessage()
        {
            StartScanner();
            // the gimbal's speed goes up to 20
            IsiException ex = Assert.Throws<IsiException>(() => ScannerManager.SetMotorSpeed_Stage(30));
            Assert.Equal("Could not Set Stage Speed to 30", ex.Message);
            Assert.Equal(0, State()["StageSpeed"]);
        }
    }
}
