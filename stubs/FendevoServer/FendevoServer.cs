// Stand-in for the global Fendevo server (and the India one): a WCF basicHttp host of IGPServer (GPServer) on
// 127.0.0.1 that keeps what it is sent in SQLite (Store) and answers from it.
// Run: mono FendevoServer.exe [url] [dataFolder] [clientConnectionString]; tests call Start and Stop in-process.
// clientConnectionString: the SQLite database of the client (for the Standard edition its Fendevo.sdf), into whose
// SearchResult table LiveSearch2 writes its hits.
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Xml;

namespace FendevoServerStub
{
    public static class FendevoServer
    {
        static ServiceHost _host;
        internal static string ClientConnectionString;

        public static int Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:18080/GPServer";
            string dataFolder = args.Length > 1 ? args[1] : "FendevoServerData";
            string client = args.Length > 2 ? args[2] : "Data Source=Fendevo.sdf";
            try
            {
                Start(url, dataFolder, client);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("usage: mono FendevoServer.exe [url] [dataFolder] [clientConnectionString]");
                return 1;
            }
            Console.WriteLine("Fendevo server stand-in on " + url + ", store in " + Path.GetFullPath(dataFolder));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Opens the store of dataFolder (made when missing) and starts answering on url.</summary>
        public static void Start(string url, string dataFolder, string clientConnectionString = null)
        {
            Stop();
            Store.Open(dataFolder);
            ClientConnectionString = clientConnectionString;
            BasicHttpBinding binding = new BasicHttpBinding();
            // stones travel with their fingerprint images
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            ServiceHost host = new ServiceHost(typeof(GPServer), new Uri(url));
            host.AddServiceEndpoint(typeof(ALRELIA.GP.Web.FendevoServer.IGPServer), binding, "");
            OnOwnThread(host.Open);
            _host = host;
        }

        public static void Stop()
        {
            ServiceHost host = _host;
            _host = null;
            if (host != null)
                OnOwnThread(() =>
                {
                    try
                    {
                        host.Close(TimeSpan.FromSeconds(5));
                    }
                    catch (Exception)
                    {
                        host.Abort();
                    }
                });
        }

        // Mono's ServiceHost leaves a transaction scope as the current transaction of the thread that opens and closes it
        // (SQLite connections opened there later fail): that thread is one of its own
        static void OnOwnThread(Action action)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
        }
    }
}
