using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Configuration;
using ALRELIA.GP.gpConfig;

namespace ALRELIA.GP.Logic.Managers.WS
{
    /// <summary>
    /// The background sender of the transactions GPSerializer queues: each time GoEvent is set it sends the
    /// queued files, oldest first, and deletes each one the server took. A file that fails stays (and ends
    /// the pass) for the next GoEvent or the retry timer; a file that cannot be read is logged and left.
    /// </summary>
    public static class GPDeserializer
    {
        /// <summary>
        /// This is the same setting GPSerializer writes to. If it is missing,
        /// Directory.Exists(null) is false and SendQueued sends nothing.
        /// </summary>
        static private string _transactionsFolder = ConfigurationManager.AppSettings["GPTransactionsFolder"];

        /// <summary>
        /// wakes the sender; exists before Start, since Serialize and the retry timer may set it first
        /// </summary>
        public static EventWaitHandle GoEvent = new AutoResetEvent(false);

        private static readonly object _threadLock = new object();

        /// <summary>
        /// the running sender thread; a thread that is no longer this one ends
        /// </summary>
        private static volatile Thread _thread;

        /// <summary>
        /// starts the sender thread, if not running, and sends what is queued
        /// </summary>
        public static void Start()
        {
            lock (_threadLock)
            {
                if (_thread == null)
                {
                    _thread = new Thread(Run);
                    _thread.IsBackground = true;
                    _thread.Name = "GPDeserializer";
                    _thread.Start();
                }
            }
            // Set even when the thread was already running, so every Start triggers a pass over
            // what is queued.
            GoEvent.Set();
        }

        /// <summary>
        /// stops the sender thread, waiting a while for the send in progress
        /// </summary>
        public static void Stop()
        {
            Thread thread;
            lock (_threadLock)
            {
                thread = _thread;
                // Clearing _thread is the stop signal: Run and SendQueued end once it is no longer
                // their own thread.
                _thread = null;
            }
            if (thread == null) return;
            // Wakes a thread blocked in WaitOne so it sees the cleared _thread and ends.
            GoEvent.Set();
            // Waits at most 10 seconds. A send still running then finishes its current file, and
            // the thread ends at its next check.
            thread.Join(10000);
        }

        private static void Run()
        {
            while (_thread == Thread.CurrentThread)
            {
                // This is an AutoResetEvent, so several Sets before the wait wake the thread once.
                // That is enough, since each pass reads the whole folder.
                GoEvent.WaitOne();
                if (_thread != Thread.CurrentThread) break;
                try
                {
                    SendQueued();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex);
                }
            }
        }

        /// <summary>
        /// sends the queued files in the order they were written; stops at the first that fails
        /// </summary>
        private static void SendQueued()
        {
            if (!Directory.Exists(_transactionsFolder)) return;
            FileInfo[] files = new DirectoryInfo(_transactionsFolder).GetFiles("*.xml");
            // Oldest write first, with ties broken by name so the order is stable. An overwritten
            // file gets a new write time and moves behind the others.
            Array.Sort(files, delegate(FileInfo a, FileInfo b)
            {
                int result = a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc);
                return result != 0 ? result : string.CompareOrdinal(a.Name, b.Name);
            });

            foreach (FileInfo file in files)
            {
                if (_thread != Thread.CurrentThread) return;

                string text;
                // Read under the lock Serialize writes under, so a file is never read
                // half-written.
                lock (GPSerializer.fileAccesslock)
                {
                    // The file may have been deleted or replaced since the folder was listed.
                    if (!File.Exists(file.FullName)) continue;
                    text = File.ReadAllText(file.FullName);
                }

                IGPSender item = Read(text);
                // An unreadable file is skipped, not deleted, so it is logged and tried again on
                // every pass.
                if (item == null)
                {
                    Logging.LogMessage("GPDeserializer: cannot read " + file.FullName);
                    continue;
                }

                try
                {
                    item.SendToGPServer();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex);
                    // Ends the pass, so later files are not sent ahead of the one that failed.
                    return;
                }

                lock (GPSerializer.fileAccesslock)
                {
                    // a newer item written to the same file meanwhile is still to be sent
                    if (File.Exists(file.FullName) && File.ReadAllText(file.FullName) == text)
                        File.Delete(file.FullName);
                }
            }
        }

        /// <summary>
        /// the queued object: its class (in this namespace) is the root element's name; null if unreadable
        /// </summary>
        private static IGPSender Read(string text)
        {
            try
            {
                string typeName;
                using (XmlReader reader = XmlReader.Create(new StringReader(text)))
                {
                    // Skips the XML declaration and whitespace to reach the root element, whose
                    // name XmlSerializer takes from the class.
                    reader.MoveToContent();
                    typeName = reader.LocalName;
                }

                // Only types in this assembly and namespace that implement IGPSender can be
                // created from a file.
                Type type = typeof(GPDeserializer).Assembly.GetType(typeof(GPDeserializer).Namespace + "." + typeName);
                if (type == null || !typeof(IGPSender).IsAssignableFrom(type)) return null;

                using (StringReader reader = new StringReader(text))
                {
                    return (IGPSender)new XmlSerializer(type).Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return null;
            }
        }
    }
}
