/*
 * Exception types for named failures; each derives directly from Exception, so a catch (Exception)
 * also takes them. Two carry the caller's message, two a fixed one.
 */
using System;

namespace ALRELIA.GP.Common
{
    public class IsiException : Exception
    {
        public IsiException(string message) : base(message) { }
    }

    public class ScannerNotCalibratedException : Exception
    {
        public ScannerNotCalibratedException() : base("The scanner is not calibrated.") { }
    }

    public class TableMissException : Exception
    {
        public TableMissException(string message) : base(message) { }
    }

    public class UserNotFoundException : Exception
    {
        public UserNotFoundException() : base("User not found.") { }
    }
}
