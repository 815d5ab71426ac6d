using System;
using System.IO;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Common;
using System.Xml.Serialization;
using System.Configuration;

namespace ALRELIA.GP.Logic.Managers.WS
{
    /// <summary>
    /// Class that takes care of serializing GPTransaction objects, in
    /// order to be sent later to the server.
    /// </summary>
    public class GPSerializer
    {
        static private string _transactionsFolder = ConfigurationManager.AppSettings["GPTransactionsFolder"];

        /// <summary>
        /// file access lock
        /// </summary>
        public static object fileAccesslock = new object();

        /// <summary>
        /// initializes the serializator, creating the .temp folders if needed, and
        /// starting the deserealizator.
        /// </summary>
        public static void Initialize()
        {
            //Create, if not existent, the .temp directory
            if (!Directory.Exists(_transactionsFolder))
                Directory.CreateDirectory(_transactionsFolder);

            //Start deserealizator thread
            GPDeserializer.Start();
        }

        /// <summary>
        /// Serializes the current GPTransaction object as xml in a file within 
        /// the .temp folder.
        /// </summary>
        public static void Serialize(Object obj)
        {
            // obj must implement IGPSender, or the cast below throws before anything is written.
            XmlSerializer writer = new XmlSerializer(obj.GetType());
            //takes the file name for the serializing file
            string path = ((IGPSender)obj).GetFileName();
            // StreamWriter replaces any file of the same name. Holding fileAccesslock keeps
            // GPDeserializer from reading it mid-write, or deleting it between comparing and
            // deleting.
            lock(fileAccesslock)
            using (TextWriter textWriter = new StreamWriter(Path.Combine(_transactionsFolder, path)))
            {
                // The root element is the class name, which GPDeserializer.Read uses to find the
                // type again.
                writer.Serialize(textWriter, obj);
            }
            //alert the deserializer procedure
            GPDeserializer.GoEvent.Set();
        }

        /// <summary>
        /// Stop de serializer thread
        /// </summary>
        public static void Stop()
        {
            GPDeserializer.Stop();
        }
    }
}
