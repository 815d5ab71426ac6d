/*
 * Process-wide GPCalibrated event raised with a null sender; the local handler copy keeps a
 * concurrent unsubscribe from nulling it mid-call.
 */
using System;

namespace ALRELIA.GP.Common
{
    public static class GPEvents
    {
        public static event EventHandler GPCalibrated;

        public static void RaiseGPCalibratedEvent()
        {
            EventHandler handler = GPCalibrated;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }
    }
}
