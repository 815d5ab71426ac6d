using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using System.Threading;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Web.FendevoServer;
using FendevoServerStub;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // The queue of transactions to the Fendevo server: WSManager writes an item (GPSerializer), the background sender
    // (GPDeserializer) reads it back and sends it, and deletes its file once the server took it. The server stand-in is
    // started at the address of the endpoint, as in the server tests.
    [Collection("Config file")]
    public class QueueTests : IDisposable
    {
        readonly string _data = Path.Combine(Path.GetTempPath(), "QueueTests-" + Guid.NewGuid().ToString("N"));
        readonly string _queue = ConfigurationManager.AppSettings["GPTransactionsFolder"];

        public QueueTests()
        {
            // Leftover items from an earlier run are deleted, so that Assert.Single counts only
            // the stone queued here.
            if (Directory.Exists(_queue))
                foreach (string file in Directory.GetFiles(_queue))
                    File.Delete(file);
            // The sender starts only after the folder is emptied, so it never picks up a stale
            // item.
            WSManager.Start();
        }

        public void Dispose()
        {
            WSManager.Stop();
            FendevoServer.Stop();
            if (Directory.Exists(_data))
                Directory.Delete(_data, true);
        }

        [Fact]
        public void QueuedStoneIsKeptWhileTheServerIsDownAndSentOnTheRetry()
        {
            byte[] image = { 0, 1, 2, 3, 254, 255 };
            WSManager.SaveFendevo(new FendevoInfo
            {
                DiamondCode = "TST1-1000", StoneNumber = "Q1000", LocationCode = "TST1", ScannerSerialNumber = "GP-TEST-0001",
                Weight = 1.23m, ShapeName = "Round Brilliant", GpImage = image, DateCreated = new DateTime(2020, 1, 2, 3, 4, 5)
            });

            // the server is down: the stone stays queued
            Thread.Sleep(1000);
            // A second with no server: the item must still be on disk, as one file.
            Assert.Single(Directory.GetFiles(_queue, "*.xml"));

            // the server is up: the retry timer's wake-up sends it
            FendevoServer.Start(WSManager.channelFactory.Endpoint.Address.Uri.ToString(), _data);
            Assert.Equal(new[] { "TST1-1000" }, WSManagerTests.Arrived(Path.Combine(_data, "GlobalFendevo.db"), "SELECT DiamondCode FROM GlobalFendevo"));

            // Only the key and the asking location are filled in, so every value asserted below
            // must come back from the server.
            FendevoInfo gpInfo = new FendevoInfo { DiamondCode = "TST1-1000", LocationCode = "TST2", ScannerSerialNumber = "GP-TEST-0002" };
            FendevoInfo gpInfo2 = new FendevoInfo { DiamondCode = "TST1-1000", LocationCode = "TST2", ScannerSerialNumber = "GP-TEST-0002" };
            IGPServer server = WSManager.channelFactory.CreateChannel();
            try
            {
                // The hash of the item's code goes along with the request.
                Assert.Equal(CodeType.Success, server.GetFendevo_New(WSHelper.GetMd5Hash(gpInfo.GetCode()), ref gpInfo, ref gpInfo2).Code);
            }
            finally
            {
                ((ICommunicationObject)server).Abort();
            }
            // Each field of the queued stone, its image bytes and date included, survived the
            // write to file, the read back and the send.
            Assert.Equal("Q1000", gpInfo.StoneNumber);
            Assert.Equal("TST1", gpInfo.LocationCode);
            Assert.Equal(1.23m, gpInfo.Weight);
            Assert.Equal("Round Brilliant", gpInfo.ShapeName);
            Assert.Equal(image, gpInfo.GpImage);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), gpInfo.DateCreated);
        }
    }
}
