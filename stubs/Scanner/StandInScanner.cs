// Stand-in for the Fendevo scanner on its serial port: the device that PortManager, ScannerManager and
// LaserManager (ALRELIA.GP.gpIsiDevice) drive. It opens a pseudo-terminal, answers every command in the
// scanner's framing from the state it keeps, and writes that state after every command to a state file
// (key=value lines, read by the camera stand-in).
//
// The gimbal: Roll and Pitch are the positions it reports, counted from its zero; GimbalRoll and GimbalPitch are
// where it physically stands (what the camera sees). A relative move ("d") moves both; setting the zero ("5")
// zeroes the counters only, of the axes its first byte names (1 roll, 2 pitch, 3 both; "@" likewise X and Y);
// "C" brings the yaw (the pitch axis) back to its zero; enabling the motors homes the gimbal to its zero
// (CenterStage turns them off and on for that).
//
// The laser's commands (LaserManager; ScannerManager does not use these bytes):
//   'P' (50) L H     set the raw laser power, uint16 little-endian, 0..1024
//   'O' (4F) 00|01   laser off / on
//
// Answer frame: 02 <length> 00 | echo of the command byte | body | checksum 03
//   a query's body is its payload; an executed command's body is 80.
//   A command it does not know, or a value out of range, is rejected: 02 07 00 | 15 | command byte | checksum 03.
//
// Run: mono Scanner.exe [stateFile] [portFile] [program [arguments]] - prints the pseudo-terminal's path and links
// portFile to it (a fixed name for the program's port setting); given a program, runs it as its child process, which
// inherits PtyModemLines (a Mono program there opens the port), and ends with it, with its exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ALRELIA.GP.Stubs
{
    public class StandInScanner
    {
        private const byte Ack = 0x80;
        private const byte Nak = 0x15;
        private const int FirmwareVersion = 0x26;
        private const int SerialNumber = 0x0107;

        // the state file's keys, in its order
        private static readonly string[] Keys = { "LaserOn", "LaserPower", "MotorsOn", "Roll", "Pitch", "GimbalRoll", "GimbalPitch", "X", "Y",
            "PriZoom", "PriFocus", "PriIris", "SecZoom", "SecFocus", "SecIris", "DLA", "ShippingMode",
            "SavedSecZoom", "SavedSecFocus", "SavedSecIris", "StageSpeed", "XYSpeed", "YawSpeed", "DLASpeed",
            "PriZoomSpeed", "PriFocusSpeed", "SecZoomSpeed", "SecFocusSpeed", "Firmware", "Serial", "Restarts" };

        // commands that set one value: its key, how many argument bytes (1, or 2 as uint16 LE), the highest value taken
        private static readonly Dictionary<char, (string Key, int Args, int Max)> Setters = new Dictionary<char, (string, int, int)>
        {
            { 'P', ("LaserPower", 2, 1024) }, { 'O', ("LaserOn", 1, 1) }, { '0', ("MotorsOn", 1, 1) }, { 'e', ("ShippingMode", 1, 1) },
            { 'S', ("PriZoom", 2, 0xFFFF) }, { 'T', ("PriFocus", 2, 0xFFFF) }, { 'U', ("PriIris", 2, 0xFFFF) },
            { '\\', ("SecZoom", 2, 0xFFFF) }, { ']', ("SecFocus", 2, 0xFFFF) }, { '^', ("SecIris", 2, 0xFFFF) }, { 'I', ("DLA", 2, 0xFFFF) },
            { 'A', ("StageSpeed", 1, 20) }, { 'G', ("YawSpeed", 1, 20) }, { 'B', ("XYSpeed", 1, 100) }, { 'L', ("DLASpeed", 1, 255) },
            { 'Y', ("PriZoomSpeed", 1, 255) }, { 'Z', ("PriFocusSpeed", 1, 255) }, { 'b', ("SecZoomSpeed", 1, 255) }, { 'c', ("SecFocusSpeed", 1, 255) },
        };

        private readonly Dictionary<string, int> state = new Dictionary<string, int>();
        private readonly string stateFile;
        private int master = -1, slave = -1;
        private volatile bool running = true;
        private Thread thread;

        /// <summary>The serial side of the pseudo-terminal, e.g. /dev/pts/7: the port the program opens.</summary>
        public string DevicePath { get; private set; }

        public static void Main(string[] args)
        {
            StandInScanner scanner = Start(args.Length > 0 ? args[0] : "scanner.state");
            string portFile = args.Length > 1 ? args[1] : "scanner.port";
            File.Delete(portFile);
            symlink(scanner.DevicePath, portFile);
            Console.WriteLine(scanner.DevicePath);
            if (args.Length < 3)
                Thread.Sleep(Timeout.Infinite);
            Process program = Process.Start(new ProcessStartInfo(args[2], string.Join(" ", args.Skip(3).Select(a => "\"" + a + "\""))) { UseShellExecute = false });
            program.WaitForExit();
            Environment.Exit(program.ExitCode);
        }

        /// <summary>
        /// Opens a pseudo-terminal and answers on it until Stop; lets this process's Mono open it as a serial port.
        /// An existing state file gives the positions to start from.
        /// </summary>
        public static StandInScanner Start(string stateFile)
        {
            // the program opens the port in this process
            PtyModemLines.Install();
            StandInScanner s = new StandInScanner(stateFile);
            s.thread = new Thread(s.Run) { IsBackground = true, Name = "StandInScanner" };
            s.thread.Start();
            return s;
        }

        private StandInScanner(string stateFile)
        {
            this.stateFile = stateFile;
            foreach (string k in Keys)
                state[k] = 0;
            if (File.Exists(stateFile))
                foreach (string line in File.ReadAllLines(stateFile))
                {
                    string[] kv = line.Split('=');
                    if (kv.Length == 2 && state.ContainsKey(kv[0]))
                        state[kv[0]] = int.Parse(kv[1]);
                }
            state["Firmware"] = FirmwareVersion;
            state["Serial"] = SerialNumber;
            PowerOn();

            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("Could not open a pseudo-terminal");
            DevicePath = Marshal.PtrToStringAnsi(ptsname(master));
            // keep the serial side open ourselves, so the program may close and reopen it; and make it raw
            slave = open(DevicePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            WriteState();
        }

        public void Stop()
        {
            running = false;
            thread.Join(2000);
            close(slave);
            close(master);
        }

        // what a (re)start of the device's controller does: motors released, laser on at zero power
        private void PowerOn()
        {
            state["MotorsOn"] = 0;
            state["LaserOn"] = 1;
            state["LaserPower"] = 0;
        }

        private void Run()
        {
            byte[] buf = new byte[256];
            List<byte> pending = new List<byte>();
            PollFd[] fds = { new PollFd { fd = master, events = 1 } };
            while (running)
            {
                if (poll(fds, 1, 100) <= 0 || (fds[0].revents & 1) == 0)
                    continue;
                int n = (int)read(master, buf, (IntPtr)buf.Length);
                for (int i = 0; i < n; i++)
                    pending.Add(buf[i]);
                while (pending.Count > 0)
                {
                    int len = Length((char)pending[0]);
                    byte[] answer;
                    if (len == 0)
                    {
                        // unknown: its length is unknown too, so drop what came with it
                        answer = Frame(Nak, pending[0]);
                        pending.Clear();
                    }
                    else if (pending.Count < len)
                        break;
                    else
                    {
                        answer = Handle(pending.GetRange(0, len).ToArray());
                        pending.RemoveRange(0, len);
                    }
                    // the state is on file before the program has the answer
                    WriteState();
                    write(master, answer, (IntPtr)answer.Length);
                }
            }
        }

        private static int Length(char c)
        {
            (string, int Args, int) s;
            if (Setters.TryGetValue(c, out s))
                return 1 + s.Args;
            if (c == 'd')
                return 5;
            if ("125@C".IndexOf(c) >= 0)
                return 3;
            return "$%&#38N'".IndexOf(c) >= 0 ? 1 : 0;
        }

        private byte[] Handle(byte[] c)
        {
            char cmd = (char)c[0];
            (string Key, int Args, int Max) s;
            if (Setters.TryGetValue(cmd, out s))
            {
                int v = s.Args == 1 ? c[1] : c[1] | c[2] << 8;
                if (v > s.Max)
                    return Frame(Nak, c[0]);
                if (cmd == '0' && v == 1 && state["MotorsOn"] == 0)
                    MoveGimbal(-state["Roll"], -state["Pitch"]);
                state[s.Key] = v;
                return Frame(c[0], Ack);
            }
            switch (cmd)
            {
                case '$': return Frame(c[0], (byte)state["Firmware"]);
                case '%': return Frame(c[0], Lo("Serial"), Hi("Serial"));
                case '&': return Frame(c[0], Status());
                case '#': return Frame(c[0], Lo("LaserPower"), Hi("LaserPower"));
                case '3': return Frame(c[0], Lo("Roll"), Hi("Roll"), Status(), Lo("Pitch"), Hi("Pitch"), 0);
                case '8': return Frame(c[0], Lo("X"), Hi("X"), Status(), Lo("Y"), Hi("Y"), 0);
                // relative moves, int16 LE: the gimbal's pitch then roll; the X and Y stage
                case 'd': MoveGimbal((short)(c[3] | c[4] << 8), (short)(c[1] | c[2] << 8)); break;
                case '1': state["X"] += (short)(c[1] | c[2] << 8); break;
                case '2': state["Y"] += (short)(c[1] | c[2] << 8); break;
                // zero positions, of the axes the first byte names: the gimbal's and the XY stage's here; the yaw (pitch) moved back to its zero
                case '5': if ((c[1] & 1) != 0) state["Roll"] = 0; if ((c[1] & 2) != 0) state["Pitch"] = 0; break;
                case '@': if ((c[1] & 1) != 0) state["X"] = 0; if ((c[1] & 2) != 0) state["Y"] = 0; break;
                case 'C': MoveGimbal(0, -state["Pitch"]); break;
                case 'N': state["SavedSecZoom"] = state["SecZoom"]; state["SavedSecFocus"] = state["SecFocus"]; state["SavedSecIris"] = state["SecIris"]; break;
                case '\'': state["Restarts"]++; PowerOn(); break;
            }
            return Frame(c[0], Ack);
        }

        private void MoveGimbal(int roll, int pitch)
        {
            state["Roll"] += roll;
            state["GimbalRoll"] += roll;
            state["Pitch"] += pitch;
            state["GimbalPitch"] += pitch;
        }

        // status bits: 01 motors enabled, 20 laser wave (on, with power), 40 shipping mode
        private byte Status()
        {
            int st = state["MotorsOn"] != 0 ? 0x01 : 0;
            if (state["LaserOn"] != 0 && state["LaserPower"] > 0)
                st |= 0x20;
            if (state["ShippingMode"] != 0)
                st |= 0x40;
            return (byte)st;
        }

        private byte Lo(string key) { return (byte)(state[key] & 0xFF); }
        private byte Hi(string key) { return (byte)((state[key] >> 8) & 0xFF); }

        private static byte[] Frame(byte echo, params byte[] body)
        {
            byte[] f = new byte[body.Length + 6];
            f[0] = 0x02;
            f[1] = (byte)f.Length;
            f[3] = echo;
            body.CopyTo(f, 4);
            int sum = 0;
            for (int i = 1; i < f.Length - 2; i++)
                sum += f[i];
            f[f.Length - 2] = (byte)sum;
            f[f.Length - 1] = 0x03;
            return f;
        }

        private void WriteState()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string k in Keys)
                sb.Append(k).Append('=').Append(state[k]).Append('\n');
            // write aside and rename, so a reader never sees half a file
            File.WriteAllText(stateFile + ".tmp", sb.ToString());
            rename(stateFile + ".tmp", stateFile);
        }

        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern IntPtr read(int fd, [Out] byte[] buf, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);
        [DllImport("libc")] private static extern int tcgetattr(int fd, [Out] byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw([In, Out] byte[] termios);
        [DllImport("libc")] private static extern int rename(string from, string to);
        [DllImport("libc")] private static extern int symlink(string target, string linkPath);
    }
}
