using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Common;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// The scanner's serial port: finds it, sends each command and checks the answer.
    /// The answer's bytes are passed on as two-digit hex strings; the code the caller expects sits
    /// at its 1-based position idx (a query's echoed command byte, or 80 for an executed command),
    /// the payload after it.
    /// </summary>
    internal class PortManager
    {
        /// <summary>
        /// Every port access holds this lock. A lock is re-entrant on the same thread, so
        /// ExecuteCommand and RefreshConnection can call DetectComPort while holding it.
        /// </summary>
        private static readonly object _lock = new object();
        private static RS232Port _port;

        /// <summary>
        /// Finds the scanner: the port named by the ScannerComPort setting first, then the ports
        /// the machine lists, each asked for the firmware version ("$").
        /// </summary>
        internal static void DetectComPort()
        {
            lock (_lock)
            {
                // The open port is closed first so its name can be opened again in the search.
                ClosePort();
                List<string> names = new List<string>();
                string first = Settings.Get("ScannerComPort");
                if (!String.IsNullOrEmpty(first))
                    names.Add(first);
                // The configured port is tried first and left out of the machine's list, so it is
                // never probed twice.
                names.AddRange(SerialPort.GetPortNames().Where(n => n != first));
                foreach (string name in names)
                {
                    try
                    {
                        _port = new RS232Port(name);
                        // The probe needs a 7-byte answer with 24 at position 4. An exception
                        // while opening or asking just moves on to the next name.
                        if (Answer("$", 7, 4, "24") != null)
                        {
                            Logging.LogMessage("Scanner found on " + name);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.LogMessage("No scanner on " + name + ": " + ex.Message);
                    }
                    // Only a port that failed gets here. When every name fails, _port is left null
                    // and the throw follows.
                    ClosePort();
                }
                throw new IsiException("The scanner was not found on any serial port.");
            }
        }

        /// <summary>Closes the scanner's port and opens it again.</summary>
        internal static void RefreshConnection()
        {
            lock (_lock)
            {
                if (_port == null)
                {
                    DetectComPort();
                    return;
                }
                string name = _port.GetName();
                ClosePort();
                // Reopens by name without probing the scanner again.
                _port = new RS232Port(name);
                Logging.LogMessage("Port " + name + " reopened");
            }
        }

        /// <summary>
        /// Sends cmd and waits for respLen bytes. A short answer or another code at idx runs onFail;
        /// otherwise onOk gets the answer.
        /// </summary>
        internal static void ExecuteCommand(string cmd, int respLen, int idx, string code, Action onFail, Action<string[]> onOk = null)
        {
            string[] responseData;
            lock (_lock)
            {
                // The first command finds the port. If no scanner is found, the IsiException comes
                // from here, before onFail runs.
                if (_port == null)
                    DetectComPort();
                responseData = Answer(cmd, respLen, idx, code);
            }
            // The callbacks run outside the lock, so they may throw or send further commands
            // without holding the port.
            if (responseData == null)
                onFail();
            else if (onOk != null)
                onOk(responseData);
        }

        private static string[] Answer(string cmd, int respLen, int idx, string code)
        {
            _port.Send(cmd);
            // Each byte becomes two uppercase hex digits, for example 0x80 becomes "80", so code
            // must be given the same way.
            string[] responseData = _port.Receive(cmd, respLen).Select(b => b.ToString("X2")).ToArray();
            // The length is checked before the indexing. idx is 1-based, so idx 5 reads element 4.
            // Answers longer than respLen are accepted.
            if (responseData.Length >= respLen && responseData[idx - 1] == code)
                return responseData;
            Logging.LogMessage("Scanner command " + ((int)cmd[0]).ToString("X2") + " answered [" + String.Join(" ", responseData) + "], expected " + code + " at " + idx);
            return null;
        }

        private static void ClosePort()
        {
            if (_port != null)
                _port.Close();
            _port = null;
        }
    }
}
