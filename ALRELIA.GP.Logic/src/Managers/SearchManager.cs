/*
 * Finds stored stones that resemble a captured image. The image becomes a signature, an SQL filter
 * is built from spot count, shape category, locations and measurement tolerances, and each
 * matching row is queued to the thread pool for comparison. Workers score each row as a distance
 * from 0 to 100 and file it into that score's bucket in a shared array of 101 lists, guarded by
 * one lock. A static cancel flag, set when the callback returns false, stops the reading loop and
 * makes workers that have not yet started return at once; the caller then gets null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Drawing;
using System.Threading;
using ALRELIA.GP.GPMATCH.GPMATCH;
using System.Data;
using System.Data.SqlClient;
using ALRELIA.GP.Logic.Helpers;
using ALRELIA.GP.Common;
using ALRELIA.GP.Logic.Entities;

namespace ALRELIA.GP.Logic.Managers
{
    public class SearchManager
    {
        /// <summary>
        /// Progress callback: Search first passes the row total as a negative number, with the
        /// return value ignored, then each 1-based row number; returning false cancels the search.
        /// </summary>
        public delegate bool SearchCallbackType(int a);

        /// <summary>
        /// Guards every bucket list in the results array, which thread pool workers create and fill
        /// concurrently.
        /// </summary>
        private static Object lockObj = new Object();

        /// <summary>
        /// Builds an SQL clause keeping rows whose column is zero or within the configured
        /// tolerance of val; a val of 0 adds no filter. Example: val 1.50 and WeightTolerance 0.05
        /// give " AND (Weight=0 or (Weight &gt;= 1.45 and Weight &lt;= 1.55)) ". A field name
        /// outside the four cases leaves the tolerance 0, so only an exact match or zero passes.
        /// </summary>
        static string getRange(decimal val, string field)
        {
            if (val == 0) return "";

            decimal Tolerance = 0;

            switch (field)
            {
                case "Weight":
                    Tolerance = Config.WeightTolerance;
                    break;
                case "Dimension1":
                    Tolerance = Config.Dim1Tolerance;
                    break;
                case "Dimension2":
                    Tolerance = Config.Dim2Tolerance;
                    break;
                case "Depth":
                    Tolerance = Config.DepthTolerance;
                    break;
            }

            // Invariant culture keeps the decimal separator a dot, so the SQL stays valid under
            // cultures that write a comma; field is pasted into the text, so it must be one of the
            // fixed column names above.
            string range = " AND ("+field+"=0 or ("+field+" >= " + (val - Tolerance).ToString(CultureInfo.InvariantCulture) + " and " + field + " <= " + (val + Tolerance).ToString(CultureInfo.InvariantCulture) + ")) ";

            return range;
        }

        /// <summary>
        /// Static, so one flag serves the whole process; Search resets it before reading rows and
        /// every worker checks it first.
        /// </summary>
        static bool SearchCancelled = false;

        /// <summary>
        /// Returns an array indexed by distance 0 to 100 in which each slot is null or a list of at
        /// most Config.TopResults hits, or null if the callback cancelled the search.
        /// </summary>
        public static List<Result>[] Search(Bitmap gpImage, string shapeCat, decimal weight
            ,decimal dim1, decimal dim2, decimal depth, List<string> locationCodes, SearchCallbackType callback)
        {
            // The signature is built in order: rects, then shadows using the shape category's
            // tolerance; the counts and arrays below are read only after both steps.
            SourceItem gpItem = new SourceItem(gpImage);
            gpItem.CalculateRects();
            gpItem.CreateAllShadows(Config.getTolerance(shapeCat));

            // NbNeurons_Src sets the spot-count filter; the remaining source values travel with
            // every work item for comparison.
            int NbNeurons_Src = gpItem.blobMap.blobs.Length;
            int NbDistinct_Src = gpItem.shadowsList.Count;

            int NbBlocks8_Src = gpItem.AvgNbBlocks8;

            byte[] DistinctRays_Src = gpItem.raysList.ToArray();

            byte[] DistinctShadows_Src
                = Helper.GetBytes(gpItem.shadowsList.ToArray());

            DateTime startTime;

            // One slot per rounded percentage distance 0..100; slots stay null until a worker
            // files a result there.
            List<Result>[] _resultsList = new List<Result>[101];

            // Example: 200 spots and SpotsRatio 20 give MinSpots (int)(200 - 40) = 160 and
            // MaxSpots (int)(200 / 0.8) = 250; both bounds are exclusive in the query below.
            int MinSpots = (int)
            (NbNeurons_Src - Config.SpotsRatio * NbNeurons_Src / 100.0);

            int MaxSpots = (int)
                (NbNeurons_Src / (1 - Config.SpotsRatio / 100.0));


            // Deleted rows and rows without a spot count are excluded before any other filter.
            string selectString = " where Deleted=0 "
                + " AND [NbNeurons] is not null and [NbNeurons] > " + MinSpots + " and [NbNeurons] < " + MaxSpots;

            List<IDbDataParameter> sqlParams = new List<IDbDataParameter>();

            // A shape category of N/A skips the shape filter; otherwise rows in that category or
            // stored as N/A both qualify.
            if (shapeCat != "N/A")
            {
                selectString += " AND ([ShapeCategoryName] = @ShapeCat or [ShapeCategoryName] = 'N/A') ";
                sqlParams.Add(MyDB.GetSqlParameter("@ShapeCat", shapeCat ?? ""));
            }

            // Each location becomes its own parameter @Loc0, @Loc1, ..., so the values never enter
            // the SQL text; lost-or-stolen rows pass whatever their location. Two codes give " AND
            // ( [LocationCode] in (@Loc0, @Loc1 ) OR [LostOrStolen] = 1) ".
            if (locationCodes != null && locationCodes.Count > 0)
            {
                selectString += " AND ( [LocationCode] in (@Loc0";
                sqlParams.Add(MyDB.GetSqlParameter("@Loc0", locationCodes[0] ?? ""));
                for (int i = 1; i < locationCodes.Count; i++)
                {
                    selectString += ", @Loc" + i + " ";
                    sqlParams.Add(MyDB.GetSqlParameter("@Loc" + i, locationCodes[i] ?? ""));
                }
                selectString += ") OR [LostOrStolen] = 1) ";
            } 
            
            selectString += getRange(weight, "Weight");

            selectString += getRange(dim1, "Dimension1");

            selectString += getRange(dim2, "Dimension2");
            selectString += getRange(depth, "Depth");

            IDbConnection conn = MyDB.GetSqlConnection();

            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;

            // One parameter set serves both the count and the row query because both use the same
            // where clause.
            foreach (IDbDataParameter sqlParam in sqlParams)
                cmd.Parameters.Add(sqlParam);

            // Timing starts before the connection opens, so SearchTime covers connecting, both
            // queries and the comparisons.
            startTime = DateTime.Now;
            conn.Open();
            IDataReader reader = null;
            try
            {

                cmd.CommandText = @"SELECT count(*) FROM FendevosView " + selectString;

                int total = (int)cmd.ExecuteScalar();
                if (callback != null) callback(-total);

                cmd.CommandText = @"
                SELECT [StoneNumber]
                    ,[ShapeCategoryName]
                    ,[LocationCode]
                    ,[Weight]
                    ,[Dimension1]
                    ,[Dimension2]
                    ,[Depth]
                    ,[NbNeurons]
                    ,[LostOrStolen]
                    ,[NbDistinct]
                    ,[DistinctRays]
                    ,[DistinctShadows]
                    ,[NbBlocks8]
                    ,[DateCreated]
                FROM FendevosView " + selectString + " Order by LostOrStolen desc";

                // CloseConnection makes closing the reader also close the connection;
                // lost-or-stolen rows are read and queued first.
                reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            
                ThreadPoolWait tpw = new ThreadPoolWait();
            
                // Reset before reading so a cancellation from an earlier search does not silence
                // this search's workers.
                SearchCancelled = false;
                int rowNumber = 1;
                while (reader.Read())
                {

                    // The callback is asked before each row is queued; false marks the search
                    // cancelled and stops reading at once.
                    if (callback !=null && !callback(rowNumber++))
                    {
                        SearchCancelled = true;
                        break;
                    }


                    // A DBNull in any of these columns makes its cast throw; the query itself
                    // rules out only a null NbNeurons.
                    int NbNeurons = (int)reader["NbNeurons"];
                    int NbBlocks8 = (int)reader["NbBlocks8"];
                    int NbDistinct = (int)reader["NbDistinct"];

                    byte[] DistinctRays = (byte[])reader["DistinctRays"];

                    byte[] DistinctShadows = (byte[])reader["DistinctShadows"];

                    string StoneNumber = (string)reader["StoneNumber"];
                    bool LostOrStolen = (bool)reader["LostOrStolen"];

                    DateTime DateCreated = (DateTime)reader["DateCreated"];
                
                    // Each work item gets its own ThreadParams carrying the row's values together
                    // with the source signature and the shared results array.
                    ThreadParams tp = new ThreadParams(_resultsList
                                       , NbNeurons, NbBlocks8, NbDistinct, DistinctRays, DistinctShadows
                                       , StoneNumber, LostOrStolen, DateCreated
                                       , NbNeurons_Src, NbDistinct_Src, NbBlocks8_Src
                                        , DistinctRays_Src, DistinctShadows_Src
                                           ,(string)reader["ShapeCategoryName"]
                                            ,(string)reader["LocationCode"]
                                            ,(decimal)reader["Weight"]
                                            ,(decimal)reader["Dimension1"]
                                            ,(decimal)reader["Dimension2"]
                                            ,(decimal)reader["Depth"]
                                       );

                    tpw.QueueUserWorkItem(new WaitCallback(SearchItemMethod), tp);
                }
                reader.Close();
                tpw.WaitOne();
            }
            finally
            {
                // Runs even when a query throws, so the reader, command and connection are
                // released on both paths.
                if (reader != null) reader.Close();
                cmd.Dispose();
                conn.Close();
            }

            ContextManager.SearchTime = DateTime.Now - startTime;

            // On cancellation the partly filled buckets are discarded and null is returned.
            return SearchCancelled ? null : _resultsList;
        }

        /// <summary>
        /// Thread pool worker for one row: compares the source and row signatures, turns the raw
        /// distance into a percentage of the smaller block count, and files the row into that
        /// bucket while it holds fewer than Config.TopResults entries.
        /// </summary>
        public static void SearchItemMethod(object tparams)
        {
            // Rows queued before a cancellation return here without comparing.
            if (SearchCancelled) return;

            ThreadParams tp = tparams as ThreadParams;

            int p = 0;
            int q = 0;

            int dist = Compare.Local_compareOneToOne(
                      tp.DistinctRays_Src, tp.DistinctRays, tp.DistinctShadows_Src, tp.DistinctShadows, ref p, ref q);

            // Dividing by the smaller block count and adding 0.5 rounds to the nearest percent;
            // raw distance 7 with block counts 40 and 60 gives (int)(700 / 40.0 + 0.5) = (int)18.0
            // = 18.
            dist = (tp.NbBlocks8_Src < tp.NbBlocks8)
                ? (int)(100 * dist / (double)tp.NbBlocks8_Src + 0.5)
                : (int)(100 * dist / (double)tp.NbBlocks8 + 0.5);
            
            // Clamping keeps the index within the 101 slots.
            if (dist > 100) dist = 100;

                // Creating and filling a bucket happen under the lock because several workers may
                // hit the same slot at once.
                lock (lockObj)
                {
                    if (tp._resultsList[dist] == null)
                    {
                        tp._resultsList[dist] = new List<Result>();
                    }
                    // Once a bucket is full, later rows with that score are dropped, so which rows
                    // are kept depends on the order in which workers finish.
                    if (tp._resultsList[dist].Count < Config.TopResults)
                    {
                        Result res = new Result
                        {
                            stoneNumber = tp.StoneNumber,
                            DateCreated = tp.DateCreated,
                            ShapeCat = tp._shapeCat,
                            LocationCode = tp._locationCode,
                            Weight = tp._weight,
                            Dim1 = tp._dim1,
                            Dim2 = tp._dim2,
                            Depth = tp._depth,
                            LostOrStolen = tp.LostOrStolen
                        };

                        tp._resultsList[dist].Add(res);
                    }
                }

        }
    }

    /// <summary>
    /// Carries one row's signature and display values, the source signature and the shared results
    /// array into a thread pool work item; the _Src fields are the same for every row of one
    /// search.
    /// </summary>
    public class ThreadParams
    {
        public List<Result>[] _resultsList;
        public int NbNeurons;
        public int NbBlocks8;
        public int NbDistinct;
        public byte[] DistinctRays;
        public byte[] DistinctShadows;
        public string StoneNumber;
        public bool LostOrStolen;
        public DateTime DateCreated;
        public int NbNeurons_Src;
        public int NbDistinct_Src;
        public int NbBlocks8_Src;
        public byte[] DistinctRays_Src;
        public byte[] DistinctShadows_Src;

        public string _shapeCat;
        public string _locationCode;
        public decimal _weight;
        public decimal _dim1;
        public decimal _dim2;
        public decimal _depth;


        /// <summary>
        /// Copies each argument into its field; arrays are stored as references, so every work item
        /// of a search shares the same source arrays and results array.
        /// </summary>
        public ThreadParams(List<Result>[] resultsList
                                   , int nbNeurons, int nbBlocks8, int nbDistinct
                , byte[] distinctRays, byte[] distinctShadows
                                   , string stoneNumber, bool LostOrStolen
            , DateTime dateCreated
            , int nbNeurons_Src, int nbDistinct_Src, int nbBlocks8_Src
            , byte[] distinctRays_Src, byte[] distinctShadows_Src

            ,string shapeCat
            ,string locationCode
            ,decimal weight
            ,decimal dim1
            ,decimal dim2
            ,decimal depth 
            )
        {
            this._resultsList = resultsList;
            
            this.NbNeurons = nbNeurons;
            this.NbBlocks8 = nbBlocks8;
            this.NbDistinct = nbDistinct;
            this.DistinctRays = distinctRays;
            this.DistinctShadows = distinctShadows;

            this.StoneNumber = stoneNumber;
            this.LostOrStolen = LostOrStolen;
            this.DateCreated = dateCreated;

            this.NbNeurons_Src = nbNeurons_Src;
            this.NbDistinct_Src = nbDistinct_Src;
            this.NbBlocks8_Src = nbBlocks8_Src;

            this.DistinctRays_Src = distinctRays_Src;
            this.DistinctShadows_Src = distinctShadows_Src;


            this._shapeCat = shapeCat;
            this._locationCode = locationCode;

            this._weight = weight;
            this._dim1 = dim1;
            this._dim2 = dim2;
            this._depth = depth;
        }
    }
}
