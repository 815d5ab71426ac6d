using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.ServiceModel;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Web.FendevoServer;
using FendevoServerStub;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // The global Fendevo server (its stand-in, started at the address of the endpoint), reached as WSManager reaches it:
    // a channel of ChannelFactory<IGPServer>("FendevoGlobalServerHost"), each request with the MD5 of its data's GetCode().
    // The server writes into the local database (LiveSearch2): not at the same time as the database tests.
    [Collection("Config file")]
    public class FendevoServerTests : IDisposable
    {
        readonly string _data = Path.Combine(Path.GetTempPath(), "FendevoServerTests-" + Guid.NewGuid().ToString("N"));
        readonly ChannelFactory<IGPServer> _factory = new ChannelFactory<IGPServer>("FendevoGlobalServerHost");
        readonly IGPServer _server;

        public FendevoServerTests()
        {
            FendevoServer.Start(_factory.Endpoint.Address.Uri.ToString(), _data, "Data Source=Fendevo.sdf");
            _server = _factory.CreateChannel();
        }

        public void Dispose()
        {
            _factory.Abort();
            FendevoServer.Stop();
            Directory.Delete(_data, true);
        }

        static SourceItem Features(Bitmap fingerprint)
        {
            SourceItem item = new SourceItem(fingerprint);
            item.CalculateRects();
            item.CreateAllShadows(0);
            return item;
        }

        // a stone as DataManager.SaveRecord sends it
        internal static FendevoInfo Stone(string diamondCode, Bitmap fingerprint)
        {
            SourceItem item = Features(fingerprint);
            MemoryStream bmp = new MemoryStream();
            fingerprint.Save(bmp, ImageFormat.Bmp);
            return new FendevoInfo
            {
                DiamondCode = diamondCode, StoneNumber = "S" + diamondCode, ShapeName = "Round Brilliant", ShapeCategoryName = "Round",
                Weight = 1.01m, Dimension1 = 6.41m, Dimension2 = 6.45m, Depth = 3.98m, DateModified = DateTime.Now, ModifiedBy = "tester",
                GpImage = bmp.ToArray(), NbNeurons = item.blobMap.blobs.Length, NbDistinct = item.shadowsList.Count,
                DistinctRays = item.raysList.ToArray(), DistinctShadows = Helper.GetBytes(item.shadowsList.ToArray()),
                NbBlocks8 = item.AvgNbBlocks8, LocationCode = "TST1", ScannerSerialNumber = "GP-TEST-0001"
            };
        }

        // DataManager.WSComparOneToOne's request
        static CompareInfo Compared(string diamondCode, Bitmap fingerprint)
        {
            SourceItem item = Features(fingerprint);
            return new CompareInfo
            {
                DiamondCode = diamondCode, NbBlocks8 = item.AvgNbBlocks8, DistinctRays = item.raysList.ToArray(),
                DistinctShadows = Helper.GetBytes(item.shadowsList.ToArray()), LocationCode = "TST2", ScannerSerialNumber = "GP-TEST-0002"
            };
        }

        // WSManager.GetGPRecord's request, from another location
        CodeType Read(string diamondCode, out FendevoInfo gpInfo, out FendevoInfo gpInfo2)
        {
            gpInfo = new FendevoInfo { DiamondCode = diamondCode, LocationCode = "TST2", ScannerSerialNumber = "GP-TEST-0002" };
            gpInfo2 = new FendevoInfo { DiamondCode = diamondCode, LocationCode = "TST2", ScannerSerialNumber = "GP-TEST-0002" };
            return _server.GetFendevo_New(WSHelper.GetMd5Hash(gpInfo.GetCode()), ref gpInfo, ref gpInfo2).Code;
        }

        [Fact]
        public void StoneSentWithBothFingerprintsIsReadBackFromAnotherLocation()
        {
            FendevoInfo front = Stone("D1001", GpMatchTests.Draw(11, 0, 0, 1.0)), back = Stone("D1001", GpMatchTests.Draw(12, 0, 0, 1.0));
            Assert.Equal(CodeType.OK, _server.SendFendevo_New(WSHelper.GetMd5Hash(front.GetCode()), front, back).Code);

            FendevoInfo gpInfo, gpInfo2;
            Assert.Equal(CodeType.Success, Read("D1001", out gpInfo, out gpInfo2));
            Assert.Equal("SD1001", gpInfo.StoneNumber);
            Assert.Equal("TST1", gpInfo.LocationCode);
            Assert.Equal(1.01m, gpInfo.Weight);
            Assert.Equal(front.GpImage, gpInfo.GpImage);
            Assert.Equal(front.DistinctShadows, gpInfo.DistinctShadows);
            Assert.Equal(back.GpImage, gpInfo2.GpImage);
            Assert.Equal(back.DistinctRays, gpInfo2.DistinctRays);
            Assert.Equal(back.NbBlocks8, gpInfo2.NbBlocks8);
            Assert.Equal(CodeType.NotFound, Read("D1002", out gpInfo, out gpInfo2));
        }

        [Fact]
        public void CompareScoresTheSameStoneHighAnotherLowAndAnUnknownOneNotFound()
        {
            FendevoInfo stone = Stone("D2001", GpMatchTests.Draw(21, 0, 0, 1.0));
            Assert.Equal(CodeType.OK, _server.SendFendevo(WSHelper.GetMd5Hash(stone.GetCode()), stone).Code);

            CompareInfo same = Compared("D2001", GpMatchTests.Draw(21, 4, -3, 0.8));
            CompareInfo other = Compared("D2001", GpMatchTests.Draw(22, 0, 0, 1.0));
            CompareInfo unknown = Compared("D2002", GpMatchTests.Draw(21, 0, 0, 1.0));
            int score;
            Assert.Equal(CodeType.Success, _server.ComparOneToOne(WSHelper.GetMd5Hash(same.GetCode()), same, out score).Code);
            Assert.InRange(score, 90, 100);
            Assert.Equal(CodeType.Success, _server.ComparOneToOne(WSHelper.GetMd5Hash(other.GetCode()), other, out score).Code);
            Assert.InRange(score, 0, 10);
            Assert.Equal(CodeType.NotFound, _server.ComparOneToOne(WSHelper.GetMd5Hash(unknown.GetCode()), unknown, out score).Code);
        }

        [Fact]
        public void RequestWhoseHashDoesNotMatchItsDataIsRefused()
        {
            FendevoInfo stone = Stone("D3001", GpMatchTests.Draw(31, 0, 0, 1.0));
            string hash = WSHelper.GetMd5Hash(stone.GetCode());
            stone.LocationCode = "TST9";
            Assert.Equal(CodeType.InvalidHash, _server.SendFendevo(hash, stone).Code);
            FendevoInfo gpInfo, gpInfo2;
            Assert.Equal(CodeType.NotFound, Read("D3001", out gpInfo, out gpInfo2));

            CompareInfo compared = Compared("D3001", GpMatchTests.Draw(31, 0, 0, 1.0));
            int score;
            Assert.Equal(CodeType.InvalidHash, _server.ComparOneToOne(hash, compared, out score).Code);
        }
    }
}
