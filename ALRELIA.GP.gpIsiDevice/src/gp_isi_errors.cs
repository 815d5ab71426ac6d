/*
 * Defines numeric codes for LED detection failures, lid position and device errors, each group in
 * its own range of values.
 */
namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// Every member is negative and they run consecutively from -1 to -12, so no member shares a
    /// value with another.
    /// </summary>
    enum LedStatusErrors
    {  
        TooMuchLight			= -1,
	    LedNotDetected			= -2,
	    BadColerDepth			= -3,
	    BadImageSize	        = -4,
	    CantCreateDIB	        = -5,
	    FlipFailed				= -6,
	    CropFailed				= -7,
	    SmoothFailed			= -8,
	    ThresholdFailed			= -9,
	    CleanFailed				= -10,
	    SearchFailed			= -11,
        InsufficientMem         = -12
    }

    enum LidState
    {
        LidOpen                 = 1,
        LidClosed               = 2
    }

    /// <summary>
    /// Codes run consecutively from 40001 to 40011, well apart from the values in the other two
    /// enums.
    /// </summary>
    enum gpIsiErrors
    {
        gpIsiAbort                  = 40001,
        gpIsiComPortBusy            = 40002,
        gpIsiComPortInvalid         = 40003,
        gpIsiExpectedStartOfTx      = 40004,
        gpIsiInvalidChecksum        = 40005,
        gpIsiTimeout                = 40006,
        gpIsiInvalidLaserPower      = 40007,
        gpIsiInvalidVideoSource     = 40008,
        gpIsiScannerNotCalibrated   = 40009,
        gpIsiComPortOpenError       = 40010,
        gpIsiCameraInvalid          = 40011

    }
}
