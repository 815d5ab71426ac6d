// Stand-in for the global Fendevo server: the operations of IGPServer that the project calls, answered from what the
// server has been sent (Store). A request that carries a hash is refused (InvalidHash) unless the hash is the MD5 of the
// sent data's GetCode(), as lower-case hex of its UTF-8 bytes (WSHelper.GetMd5Hash on the client). Unknown stones are
// NotFound; a failure is Error. Searches score the stored fingerprints with GPMATCH as the local SearchManager does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlServerCe;
using ALRELIA.GP.Common;
using ALRELIA.GP.GPMATCH.GPMATCH;
using ALRELIA.GP.Web.FendevoServer;
using Mono.Data.Sqlite;
using CompareInfo = ALRELIA.GP.Web.FendevoServer.CompareInfo;

namespace FendevoServerStub
{
    public class GPServer : IGPServer
    {
        // the properties of a stone's second fingerprint (the columns ending in 2)
        static readonly string[] Fingerprint = { "GpImage", "RawImageCorrected", "TotalPix", "NbNeurons", "NbDistinct", "NbBlocks8",
            "DistinctRays", "DistinctShadows", "DistinctAngles" };

        // a date in a string literal of the SQL text the clients send (yyyy-M-d, or M/d/yyyy with a time)
        static readonly Regex DateLiteral = new Regex(@"'(\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{4}(?: \d{1,2}:\d{2}(?::\d{2})?(?: ?[AP]M)?)?)'");

        static ResultCode Answer(Func<CodeType> work)
        {
            try
            {
                lock (Store.Lock)
                    return new ResultCode { Code = work() };
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return new ResultCode { Code = CodeType.Error };
            }
        }

        static bool HashOk(string hash, string code)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(code ?? "")))
                    sb.Append(b.ToString("x2"));
                return string.Equals(sb.ToString(), hash, StringComparison.OrdinalIgnoreCase);
            }
        }

        static Dictionary<string, object> Stone(string diamondCode)
        {
            return Store.Row("SELECT * FROM GlobalFendevo WHERE DiamondCode = @dc", "@dc", diamondCode);
        }

        static CodeType Found(int changed)
        {
            return changed > 0 ? CodeType.Success : CodeType.NotFound;
        }

        // a stone sent again or updated replaces what is stored; a changed fingerprint image is kept in its history
        static CodeType SaveStone(FendevoInfo gpInfo, FendevoInfo gpInfo2)
        {
            Dictionary<string, object> values = Store.Values(gpInfo, "");
            if (gpInfo2 != null)
                foreach (KeyValuePair<string, object> value in Store.Values(gpInfo2, "2", Fingerprint))
                    values[value.Key] = value.Value;
            Dictionary<string, object> old = Stone(gpInfo.DiamondCode);
            if (old == null)
                values["DateCreated"] = values["DateCreated"] ?? DateTime.Now;
            else
            {
                values.Remove("DateCreated");
                byte[] image = Store.Get<byte[]>(old, "GpImage"), image2 = Store.Get<byte[]>(old, "GpImage2");
                byte[] newImage2 = gpInfo2 == null ? image2 : gpInfo2.GpImage;
                if (!Same(image, gpInfo.GpImage) || !Same(image2, newImage2))
                    Store.Insert("GlobalFendevoUpdate", Store.Values(new GPUpdateInfo
                    {
                        DiamondCode = gpInfo.DiamondCode,
                        StockNumber = gpInfo.StoneNumber,
                        DateModified = gpInfo.DateModified == default(DateTime) ? DateTime.Now : gpInfo.DateModified,
                        CreatedBy = Store.Get<string>(old, "CreatedBy"),
                        ModifiedBy = gpInfo.ModifiedBy,
                        MachineName = gpInfo.MachineName,
                        ScannerSerialNumber = gpInfo.ScannerSerialNumber,
                        GPImgOriginal = image,
                        GPImgOriginal2 = image2,
                        GPImgNew = gpInfo.GpImage,
                        GPImgNew2 = newImage2
                    }, ""));
            }
            Store.Upsert("GlobalFendevo", "DiamondCode", values);
            return CodeType.Success;
        }

        static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == b;
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        // one registration a stone: a new one replaces the last
        static CodeType SaveRegistration(RegistrationInfo regInfo, bool isNew)
        {
            Dictionary<string, object> values = Store.Values(regInfo, "");
            if (isNew || Store.Row("SELECT regID FROM GlobalRegistration WHERE DiamondCode = @dc", "@dc", regInfo.DiamondCode) == null)
                values["DateAdded"] = DateTime.Now;
            Store.Upsert("GlobalRegistration", "DiamondCode", values);
            Store.Execute("UPDATE GlobalFendevo SET Registered = 1, RegisteredOn = @on WHERE DiamondCode = @dc AND IFNULL(Registered, 0) = 0",
                "@on", DateTime.Now, "@dc", regInfo.DiamondCode);
            return CodeType.Success;
        }

        static CodeType Notice(string kind, string diamondCode, string locationCode, string email, string message)
        {
            Store.Insert("GlobalNotice", new Dictionary<string, object> { { "Kind", kind }, { "DiamondCode", diamondCode },
                { "LocationCode", locationCode }, { "Email", email }, { "Message", message }, { "DateAdded", DateTime.Now } });
            return CodeType.Success;
        }

        static CodeType SaveVerification(VerificationInfo verifyInfo, bool calibration)
        {
            Dictionary<string, object> values = Store.Values(verifyInfo, "");
            values["IsCalibration"] = calibration;
            Store.Insert("GlobalVerification", values);
            if (!calibration)
                Store.Execute("UPDATE GlobalFendevo SET IsVerifiedWithLost = IsLostOrStolen WHERE DiamondCode = @dc", "@dc", verifyInfo.DiamondCode);
            return CodeType.Success;
        }

        // SearchManager.SearchItemMethod's score: features matched over the smaller spot count, in percent
        static int Score(byte[] rays, byte[] shadows, int nbBlocks8, Dictionary<string, object> stone, string suffix)
        {
            byte[] storedRays = Store.Get<byte[]>(stone, "DistinctRays" + suffix);
            int storedBlocks = Store.Get<int>(stone, "NbBlocks8" + suffix);
            if (storedRays == null || Math.Min(nbBlocks8, storedBlocks) <= 0)
                return 0;
            int p = 0, q = 0;
            int dist = Compare.Local_compareOneToOne(rays, storedRays, shadows, Store.Get<byte[]>(stone, "DistinctShadows" + suffix), ref p, ref q);
            return Math.Min(100, (int)(100 * dist / (double)Math.Min(nbBlocks8, storedBlocks) + 0.5));
        }

        static string Range(string column, decimal value, decimal tolerance, List<object> args)
        {
            if (value == 0)
                return "";
            args.AddRange(new object[] { "@lo" + column, value - tolerance, "@hi" + column, value + tolerance });
            return " AND (" + column + " = 0 OR (" + column + " >= @lo" + column + " AND " + column + " <= @hi" + column + "))";
        }

        // the stones whose spot count, shape category and sizes fit, by score (0..100), lost stones first, at most
        // TopResults a score, as the local search does
        static List<WSSearchResult>[] Search(SearchInfo searchInfo, double spotsRatio, decimal weightTolerance,
            decimal dim1Tolerance, decimal dim2Tolerance, decimal depthTolerance)
        {
            List<WSSearchResult>[] found = new List<WSSearchResult>[101];
            for (int i = 0; i < found.Length; i++)
                found[i] = new List<WSSearchResult>();
            List<object> args = new List<object> { "@min", (int)(searchInfo.NbNeurons - spotsRatio * searchInfo.NbNeurons / 100.0),
                "@max", (int)(searchInfo.NbNeurons / (1 - spotsRatio / 100.0)) };
            string where = "NbNeurons > @min AND NbNeurons < @max";
            if (searchInfo.ShapeCatName != "N/A")
            {
                where += " AND (ShapeCategoryName = @cat OR ShapeCategoryName = 'N/A')";
                args.AddRange(new object[] { "@cat", searchInfo.ShapeCatName ?? "" });
            }
            where += Range("Weight", searchInfo.Weight, weightTolerance, args) + Range("Dimension1", searchInfo.Dimension1, dim1Tolerance, args)
                + Range("Dimension2", searchInfo.Dimension2, dim2Tolerance, args) + Range("Depth", searchInfo.Depth, depthTolerance, args);
            int top = Config.TopResults;
            foreach (Dictionary<string, object> stone in Store.Rows("SELECT StockNumber, LocationCode, ShapeName, ShapeCategoryName, Weight, "
                + "Dimension1, Dimension2, Depth, NbNeurons, NbBlocks8, DistinctRays, DistinctShadows, IsLostOrStolen, DateCreated "
                + "FROM GlobalFendevo WHERE " + where + " ORDER BY IsLostOrStolen DESC", args.ToArray()))
            {
                int score = Score(searchInfo.DistinctRays, searchInfo.DistinctShadows, searchInfo.NbBlocks8, stone, "");
                if (found[score].Count < top)
                    found[score].Add(new WSSearchResult
                    {
                        stoneNumber = Store.Get<string>(stone, "StockNumber"),
                        LocationCode = Store.Get<string>(stone, "LocationCode"),
                        Shape = Store.Get<string>(stone, "ShapeName"),
                        ShapeCat = Store.Get<string>(stone, "ShapeCategoryName"),
                        NbNeurons = Store.Get<int>(stone, "NbNeurons"),
                        DateCreated = Store.Get<DateTime>(stone, "DateCreated"),
                        Weight = Store.Get<decimal>(stone, "Weight"),
                        Dim1 = Store.Get<decimal>(stone, "Dimension1"),
                        Dim2 = Store.Get<decimal>(stone, "Dimension2"),
                        Depth = Store.Get<decimal>(stone, "Depth"),
                        LostOrStolen = Store.Get<bool>(stone, "IsLostOrStolen")
                    });
            }
            return found;
        }

        static List<string> Distinct(string column, string where)
        {
            List<string> list = new List<string>();
            foreach (Dictionary<string, object> row in Store.Rows("SELECT DISTINCT " + column + " AS v FROM GlobalFendevo WHERE "
                + column + " IS NOT NULL" + where + " ORDER BY 1"))
                list.Add(Store.Get<string>(row, "v"));
            return list;
        }

        // SQL Server reads a date literal as a date, SQLite compares it as text with the stored yyyy-MM-dd HH:mm:ss...
        static string FullDates(string sql)
        {
            return DateLiteral.Replace(sql, m =>
            {
                DateTime date;
                return DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                    ? "'" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'" : m.Value;
            });
        }

        #region queued transactions

        public ResultCode SendFendevo(string hash, FendevoInfo gpInfo)
        {
            return Answer(() => HashOk(hash, gpInfo.GetCode()) ? SaveStone(gpInfo, null) : CodeType.InvalidHash);
        }

        public ResultCode SendFendevo_New(string hash, FendevoInfo gpInfo, FendevoInfo gpInfo2)
        {
            return Answer(() => HashOk(hash, gpInfo.GetCode()) ? SaveStone(gpInfo, gpInfo2) : CodeType.InvalidHash);
        }

        public ResultCode UpdateFendevo(string hash, FendevoInfo gpInfo)
        {
            return Answer(() => HashOk(hash, gpInfo.GetCode()) ? SaveStone(gpInfo, null) : CodeType.InvalidHash);
        }

        public ResultCode UpdateFendevo_New(string hash, FendevoInfo gpInfo, FendevoInfo gpInfo2)
        {
            return Answer(() => HashOk(hash, gpInfo.GetCode()) ? SaveStone(gpInfo, gpInfo2) : CodeType.InvalidHash);
        }

        public ResultCode SendRegistration(string hash, RegistrationInfo regInfo)
        {
            return Answer(() => HashOk(hash, regInfo.GetCode()) ? SaveRegistration(regInfo, true) : CodeType.InvalidHash);
        }

        public ResultCode UpdateRegistration(string hash, RegistrationInfo regInfo)
        {
            return Answer(() => HashOk(hash, regInfo.GetCode()) ? SaveRegistration(regInfo, false) : CodeType.InvalidHash);
        }

        public ResultCode SendGNCert(string hash, RegistrationInfo regInfo)
        {
            return Answer(() => HashOk(hash, regInfo.GetCode())
                ? Notice("GNCert", regInfo.DiamondCode, regInfo.LocationCode, regInfo.Email, "certificate " + regInfo.CertNumber + " for " + regInfo.FirstName + " " + regInfo.LastName)
                : CodeType.InvalidHash);
        }

        public ResultCode SendLPEmail(string hash, RegistrationInfo regInfo)
        {
            return Answer(() => HashOk(hash, regInfo.GetCode())
                ? Notice("LPEmail", regInfo.DiamondCode, regInfo.LocationCode, regInfo.Email, "light performance for " + regInfo.FirstName + " " + regInfo.LastName)
                : CodeType.InvalidHash);
        }

        public ResultCode SendVerification(VerificationInfo verifyInfo)
        {
            return Answer(() => SaveVerification(verifyInfo, false));
        }

        public ResultCode SendCalibrationVerifyRecord(VerificationInfo verifyInfo)
        {
            return Answer(() => SaveVerification(verifyInfo, true));
        }

        public ResultCode SendSimulant(SimulantInfo simInfo)
        {
            return Answer(() =>
            {
                Dictionary<string, object> values = Store.Values(simInfo, "");
                values["DateAdded"] = DateTime.Now;
                Store.Upsert("GlobalSimulant", "DiamondCode", values);
                return CodeType.Success;
            });
        }

        public ResultCode SendLightPerformance(LightPerformanceInfo lpInfo)
        {
            return Answer(() =>
            {
                Store.Upsert("GlobalLightPerformance", "DiamondCode", Store.Values(lpInfo, ""));
                return CodeType.Success;
            });
        }

        public ResultCode UpdateLabGrownFlag(string diamondCode)
        {
            return Answer(() => Found(Store.Execute("UPDATE GlobalFendevo SET IsLabGrown = 1 WHERE DiamondCode = @dc", "@dc", diamondCode)));
        }

        public ResultCode RaiseGPLaserWarning(string locationCode, string message)
        {
            return Answer(() => Notice("LaserWarning", null, locationCode, null, message));
        }

        #endregion

        #region direct calls

        public ResultCode ComparOneToOne(string hash, CompareInfo compInfo, out int score)
        {
            int best = 0;
            ResultCode rc = Answer(() =>
            {
                if (!HashOk(hash, compInfo.GetCode()))
                    return CodeType.InvalidHash;
                Dictionary<string, object> stone = Stone(compInfo.DiamondCode);
                if (stone == null)
                    return CodeType.NotFound;
                best = Math.Max(Score(compInfo.DistinctRays, compInfo.DistinctShadows, compInfo.NbBlocks8, stone, ""),
                    Score(compInfo.DistinctRays, compInfo.DistinctShadows, compInfo.NbBlocks8, stone, "2"));
                return CodeType.Success;
            });
            score = best;
            return rc;
        }

        // an offline search: the request and the stones found for it are kept (the server's own tolerances)
        public ResultCode SearchRequest(string hash, SearchInfo searchInfo)
        {
            return Answer(() =>
            {
                if (!HashOk(hash, searchInfo.GetCode()))
                    return CodeType.InvalidHash;
                Dictionary<string, object> values = Store.Values(searchInfo, "");
                values["DateAdded"] = DateTime.Now;
                List<WSSearchResult>[] found = Search(searchInfo, Config.SpotsRatio, Config.WeightTolerance, Config.Dim1Tolerance,
                    Config.Dim2Tolerance, Config.DepthTolerance);
                using (SqliteConnection cn = Store.Connect())
                using (SqliteTransaction transaction = cn.BeginTransaction())
                {
                    Store.Insert(cn, "GlobalSearchRequest", values);
                    object requestID;
                    using (SqliteCommand cmd = new SqliteCommand("SELECT last_insert_rowid()", cn))
                        requestID = cmd.ExecuteScalar();
                    for (int score = 100; score >= 0; score--)
                        foreach (WSSearchResult hit in found[score])
                            Store.Insert(cn, "GlobalSearchRequestResult", new Dictionary<string, object> { { "RequestID", requestID },
                                { "StockNumber", hit.stoneNumber }, { "LocationCode", hit.LocationCode }, { "score", score } });
                    transaction.Commit();
                }
                return CodeType.Success;
            });
        }

        public ResultCode LiveSearch(string hash, SearchInfo searchInfo, double spotsRatio, decimal weightTolerance,
            decimal dim1Tolerance, decimal dim2Tolerance, decimal depthTolerance, out List<List<WSSearchResult>> searchResult)
        {
            List<List<WSSearchResult>> result = null;
            ResultCode rc = Answer(() =>
            {
                if (!HashOk(hash, searchInfo.GetCode()))
                    return CodeType.InvalidHash;
                result = new List<List<WSSearchResult>>(Search(searchInfo, spotsRatio, weightTolerance, dim1Tolerance, dim2Tolerance, depthTolerance));
                return CodeType.Success;
            });
            searchResult = result;
            return rc;
        }

        // the hits go into the client's SearchResult table under searchID (the client's database, FendevoServer's setting)
        public ResultCode LiveSearch2(string hash, SearchInfo searchInfo, double spotsRatio, decimal weightTolerance,
            decimal dim1Tolerance, decimal dim2Tolerance, decimal depthTolerance, int searchID)
        {
            return Answer(() =>
            {
                if (!HashOk(hash, searchInfo.GetCode()))
                    return CodeType.InvalidHash;
                List<WSSearchResult>[] found = Search(searchInfo, spotsRatio, weightTolerance, dim1Tolerance, dim2Tolerance, depthTolerance);
                using (SqliteConnection cn = Store.Connect(FendevoServer.ClientConnectionString))
                using (SqliteTransaction transaction = cn.BeginTransaction())
                {
                    for (int score = 100; score >= 0; score--)
                        foreach (WSSearchResult hit in found[score])
                            Store.Insert(cn, "SearchResult", new Dictionary<string, object> { { "SearchID", searchID },
                                { "StoneNumber", hit.stoneNumber }, { "LocationCode", hit.LocationCode }, { "DateCreated", hit.DateCreated },
                                { "ShapeCat", hit.ShapeCat }, { "Weight", hit.Weight }, { "Dim1", hit.Dim1 }, { "Dim2", hit.Dim2 },
                                { "Depth", hit.Depth }, { "LostOrstolen", hit.LostOrStolen }, { "score", score } });
                    transaction.Commit();
                }
                return CodeType.Success;
            });
        }

        public ResultCode ReportLost(string hash, LostInfo lostInfo)
        {
            return Answer(() => HashOk(hash, lostInfo.GetCode())
                ? Found(Store.Execute("UPDATE GlobalFendevo SET IsLostOrStolen = 1 WHERE DiamondCode = @dc", "@dc", lostInfo.DiamondCode))
                : CodeType.InvalidHash);
        }

        public ResultCode GetFendevo_New(string hash, ref FendevoInfo gpInfo, ref FendevoInfo gpInfo2)
        {
            FendevoInfo info = gpInfo, info2 = gpInfo2 ?? new FendevoInfo();
            ResultCode rc = Answer(() =>
            {
                if (!HashOk(hash, info.GetCode()))
                    return CodeType.InvalidHash;
                Dictionary<string, object> stone = Stone(info.DiamondCode);
                if (stone == null)
                    return CodeType.NotFound;
                Store.Fill(stone, info, "");
                if (Store.Get<byte[]>(stone, "GpImage2") != null)
                {
                    Store.Fill(stone, info2, "");
                    Store.Fill(stone, info2, "2");
                }
                return CodeType.Success;
            });
            gpInfo = info;
            gpInfo2 = info2;
            return rc;
        }

        public ResultCode GetRegInfo(string hash, ref RegistrationInfo regInfo)
        {
            RegistrationInfo info = regInfo;
            ResultCode rc = Answer(() =>
            {
                if (!HashOk(hash, info.GetCode_reginfo()))
                    return CodeType.InvalidHash;
                Dictionary<string, object> row = Store.Row("SELECT * FROM GlobalRegistration WHERE DiamondCode = @dc", "@dc", info.DiamondCode);
                if (row == null)
                    return CodeType.NotFound;
                Store.Fill(row, info, "");
                return CodeType.Success;
            });
            regInfo = info;
            return rc;
        }

        // the SQL text the clients write against GlobalFendevo and GlobalRegistration; only a query is run
        public ResultCode GetGlobalInventory(string sqlCommand, out List<GlobalInventorySearchResult> searchResult)
        {
            List<GlobalInventorySearchResult> found = new List<GlobalInventorySearchResult>();
            ResultCode rc = Answer(() =>
            {
                if (sqlCommand == null || !sqlCommand.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase))
                    return CodeType.Error;
                foreach (Dictionary<string, object> row in Store.Rows(TSqlToSqlite.Translate(FullDates(sqlCommand))))
                    found.Add(new GlobalInventorySearchResult
                    {
                        DiamondCode = Store.Get<string>(row, "DiamondCode"),
                        StockNumber = Store.Get<string>(row, "StockNumber"),
                        LocationCode = Store.Get<string>(row, "LocationCode"),
                        Shape = Store.Get<string>(row, "ShapeName"),
                        ShapeCat = Store.Get<string>(row, "ShapeCategoryName"),
                        DateCreated = Store.Get<DateTime>(row, "DateCreated"),
                        Weight = Store.Get<decimal>(row, "Weight"),
                        Dim1 = Store.Get<decimal>(row, "Dimension1"),
                        Dim2 = Store.Get<decimal>(row, "Dimension2"),
                        Depth = Store.Get<decimal>(row, "Depth"),
                        LostOrStolen = Store.Get<bool>(row, "IsLostOrStolen"),
                        Verified = Store.Get<string>(row, "Verified"),
                        Registered = Store.Get<string>(row, "Registered"),
                        FirstName = Store.Get<string>(row, "FirstName"),
                        LastName = Store.Get<string>(row, "LastName")
                    });
                return CodeType.Success;
            });
            searchResult = found;
            return rc;
        }

        public ResultCode UpdateSecPhoto(SecPhotoInfo photoInfo)
        {
            return Answer(() => Found(Store.Execute("UPDATE GlobalFendevo SET SecPhoto = @photo WHERE DiamondCode = @dc",
                "@photo", photoInfo.SecPhoto, "@dc", photoInfo.DiamondCode)));
        }

        public ResultCode GetSecPhoto(ref SecPhotoInfo photoInfo)
        {
            SecPhotoInfo info = photoInfo;
            ResultCode rc = Answer(() =>
            {
                Dictionary<string, object> stone = Stone(info.DiamondCode);
                info.SecPhoto = stone == null ? null : Store.Get<byte[]>(stone, "SecPhoto");
                return info.SecPhoto == null ? CodeType.NotFound : CodeType.Success;
            });
            photoInfo = info;
            return rc;
        }

        public ResultCode SendCalibrationRecord(byte[] image, string locationCode, string scannerSerialNumber)
        {
            return Answer(() =>
            {
                Store.Insert("GlobalCalibration", new Dictionary<string, object> { { "LocationCode", locationCode },
                    { "ScannerSerialNumber", scannerSerialNumber }, { "Image", image }, { "DateAdded", DateTime.Now } });
                return CodeType.Success;
            });
        }

        public ResultCode GetLightPerformance(ref LightPerformanceInfo lpInfo)
        {
            LightPerformanceInfo info = lpInfo;
            ResultCode rc = Answer(() =>
            {
                Dictionary<string, object> row = Store.Row("SELECT * FROM GlobalLightPerformance WHERE DiamondCode = @dc", "@dc", info.DiamondCode);
                if (row == null)
                    return CodeType.NotFound;
                Store.Fill(row, info, "");
                return CodeType.Success;
            });
            lpInfo = info;
            return rc;
        }

        public ResultCode UpdatePolishedDate(string diamondCode, string polishedDate)
        {
            return Answer(() => Found(Store.Execute("UPDATE GlobalFendevo SET PolishedDate = @date WHERE DiamondCode = @dc",
                "@date", polishedDate, "@dc", diamondCode)));
        }

        public ResultCode GetPolishedDate(string diamondCode, out string polishedDate)
        {
            string date = null;
            ResultCode rc = Answer(() =>
            {
                Dictionary<string, object> stone = Stone(diamondCode);
                if (stone == null)
                    return CodeType.NotFound;
                date = Store.Get<string>(stone, "PolishedDate") ?? "";
                return CodeType.Success;
            });
            polishedDate = date;
            return rc;
        }

        public ResultCode CheckLabGrownFlag(string diamondCode, out bool isLabGrown)
        {
            bool labGrown = false;
            ResultCode rc = Answer(() =>
            {
                Dictionary<string, object> stone = Stone(diamondCode);
                if (stone == null)
                    return CodeType.NotFound;
                labGrown = Store.Get<bool>(stone, "IsLabGrown");
                return CodeType.Success;
            });
            isLabGrown = labGrown;
            return rc;
        }

        public ResultCode GetGlobalLocationCodes(out List<string> locationCodes)
        {
            List<string> list = null;
            ResultCode rc = Answer(() => { list = Distinct("LocationCode", ""); return CodeType.Success; });
            locationCodes = list;
            return rc;
        }

        public ResultCode GetGlobalLostStonesDiamondCodes(out List<string> diamondCodes)
        {
            List<string> list = null;
            ResultCode rc = Answer(() => { list = Distinct("DiamondCode", " AND IsLostOrStolen = 1"); return CodeType.Success; });
            diamondCodes = list;
            return rc;
        }

        public ResultCode GetGlobalShape(out List<string> shapes)
        {
            List<string> list = null;
            ResultCode rc = Answer(() => { list = Distinct("ShapeName", ""); return CodeType.Success; });
            shapes = list;
            return rc;
        }

        public ResultCode GetGlobalShapeCatergory(out List<string> shapeCategories)
        {
            List<string> list = null;
            ResultCode rc = Answer(() => { list = Distinct("ShapeCategoryName", ""); return CodeType.Success; });
            shapeCategories = list;
            return rc;
        }

        // answers how many stones the server holds
        public ResultCode Hello(string machineName, out int answer)
        {
            int stones = 0;
            ResultCode rc = Answer(() =>
            {
                stones = Store.Get<int>(Store.Row("SELECT count(*) AS n FROM GlobalFendevo"), "n");
                return CodeType.Success;
            });
            answer = stones;
            return rc;
        }

        public ResultCode GetGPUpdateInfo(string diamondCode, out List<GPUpdateInfo> updates)
        {
            List<GPUpdateInfo> list = new List<GPUpdateInfo>();
            ResultCode rc = Answer(() =>
            {
                foreach (Dictionary<string, object> row in Store.Rows("SELECT * FROM GlobalFendevoUpdate WHERE DiamondCode = @dc ORDER BY UpdateID", "@dc", diamondCode))
                {
                    GPUpdateInfo update = new GPUpdateInfo();
                    Store.Fill(row, update, "");
                    list.Add(update);
                }
                return CodeType.Success;
            });
            updates = list;
            return rc;
        }

        public ResultCode GetVerification(ref VerificationInfo verifyInfo)
        {
            VerificationInfo info = verifyInfo;
            ResultCode rc = Answer(() =>
            {
                Dictionary<string, object> row = Store.Row("SELECT * FROM GlobalVerification WHERE DiamondCode = @dc AND IsCalibration = 0 "
                    + "ORDER BY VerifiedOn DESC, VerificationID DESC LIMIT 1", "@dc", info.DiamondCode);
                if (row == null)
                    return CodeType.NotFound;
                Store.Fill(row, info, "");
                return CodeType.Success;
            });
            verifyInfo = info;
            return rc;
        }

        #endregion
    }
}
