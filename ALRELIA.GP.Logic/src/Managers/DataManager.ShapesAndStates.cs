/*
 * Static data-access helpers that read and write SQL Server tables through ADO.NET commands,
 * mostly built with the MyDB connection and parameter factories or with connection strings from
 * application settings. Shape and state lookups load their tables once into the static
 * _shapeObjects and _stateObjects lists on first use and then search those lists in memory, so
 * later rows are not seen while the lists are non-null. Other methods resolve shapes by stone or
 * jewelry number, count a day's captures and verifications, and store links and image paths.
 * UpdateStoneInfo is the main write path: it extracts match features from one or two captured
 * images, overwrites the Fendevos row matched by DiamondCode, records the capture mode, and then
 * sends the same data through WSManager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Data.OleDb;
using System.Windows.Forms;
using ALRELIA.GP.Common;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.GPMATCH.GPMATCH;

using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Web.FendevoServer;
using ALRELIA.GP.Logic.Managers.WS;
using System.Data.SqlClient;


namespace ALRELIA.GP.Logic.Managers
{

    public partial class DataManager
    {
        /// <summary>
        /// Finds the barcode of the g_diamond row whose LotNumber equals the argument, then writes
        /// a bitmap path built from that barcode into g_diamond and into lv_sta_LabItemState in the
        /// grading database. Returns the barcode, or an empty string when no row matched; in that
        /// case neither update runs.
        /// </summary>
        public static string SinkKSLStoneNumberIntoALRELIA(string KSLStoneNumber)
        {
            // The empty string is both the not-found result handed back to the caller and the
            // guard that decides whether the two updates run.
            string barcode = "";

            SqlConnection connection = new SqlConnection(ConfigurationManager.AppSettings["GCALDBConnectionString"]);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;

            command.CommandText = @"SELECT [barcode]
            FROM [g_diamond]
            where  [LotNumber] = @LotNumber";
            command.Parameters.Add(MyDB.GetSqlParameter("@LotNumber", KSLStoneNumber));

            connection.Open();
            try
            {
                // Only the first row is read, so if several rows share a lot number the one used
                // depends on the order the server returns them in.
                IDataReader reader = command.ExecuteReader();
                if(reader.Read())
                {
                    barcode = reader["barcode"].ToString();
                }
                // The reader must be closed before the same connection runs the update, because a
                // SqlConnection without multiple active result sets cannot execute another command
                // while a reader is open.
                reader.Close();

                if(barcode.Length > 0)
                {
                    command.CommandText = @"UPDATE [g_diamond]
                SET [FendevoImage] = @FendevoImage
                WHERE [barcode] = @barcode";
                    // The path depends only on the barcode: barcode 12345 gives a file named
                    // 12345.bmp in a fixed image folder. The file itself is neither created nor
                    // checked for existence here.
                    String localFilePath = "I:\\DATA_IMAGE\\FendeVo\\" + barcode + ".bmp";
                
                    // Clearing drops @LotNumber so that only the two parameters named in the
                    // update text are bound.
                    command.Parameters.Clear();
                    command.Parameters.Add(MyDB.GetSqlParameter("@barcode", barcode));
                    command.Parameters.Add(MyDB.GetSqlParameter("@FendevoImage", localFilePath));
                    command.ExecuteNonQuery();
                    // The first connection is closed before the grading connection is opened, so
                    // the two databases are never held open at the same time here.
                    connection.Close();
              
                
                    // The grading row is matched by ControlNumber equal to the barcode and
                    // receives the same path. The two updates are not in one transaction, so if
                    // this one throws, the g_diamond change above is already committed.
                    SqlConnection connection_grading = new SqlConnection(ConfigurationManager.AppSettings["ALRELIAGradingConnectionString"]);
                    SqlCommand command_grading = new SqlCommand();
                    command_grading.Connection = connection_grading;
                    command_grading.CommandType = CommandType.Text;
                    command_grading.CommandText = @"UPDATE [lv_sta_LabItemState]
                SET [FendevoFileURL] = @FendevoImage
                WHERE [ControlNumber] = @barcode";
                    connection_grading.Open();
                    try
                    {
                        command_grading.Parameters.Clear();
                        command_grading.Parameters.Add(MyDB.GetSqlParameter("@barcode", barcode));
                        command_grading.Parameters.Add(MyDB.GetSqlParameter("@FendevoImage", localFilePath));
                        command_grading.ExecuteNonQuery();
                    }
                    finally
                    {
                        connection_grading.Close();
                    }
    
                }
                else
                {
                    connection.Close();
                }
            }
            finally
            {
                // This finally block closes the first connection on every path, including when the
                // select or the first update throws.
                connection.Close();
            }
            
            return barcode;
        }

        /// <summary>
        /// Reads the shape table into ShapeObject items, keeping only rows whose IsActive is true,
        /// in ascending ShapeName order. The result fills the _shapeObjects list that
        /// GetShapeObject and GetShapeObjects search.
        /// </summary>
        private static List<ShapeObject> ReadShapeObjects()
        {
            List<ShapeObject> result = new List<ShapeObject>();

            IDbConnection connection = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;

            // DISTINCT applies to all three columns together, so one shape name that has two
            // categories still yields two entries.
            command.CommandText = @"SELECT distinct [ShapeName]
              ,[ShapeCategoryName]
              ,[IsActive]
            FROM [Shapes] 
            order by [ShapeName] asc ";

            connection.Open();
            // CommandBehavior.CloseConnection makes reader.Close also close the connection, so no
            // separate Close call is needed.
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            while(reader.Read())
            {
                // The casts require IsActive to be a bit column and both name columns to be
                // non-null strings; a DBNull value makes the cast throw.
                if ((bool)reader["IsActive"])
                {
                    ShapeObject shapeObject = new ShapeObject((string)reader["ShapeName"], (string)reader["ShapeCategoryName"]);
                    result.Add(shapeObject);
                }
            }
            reader.Close();

            return result;
        }

        /// <summary>
        /// Returns the first cached shape whose name matches regardless of case, or null when no
        /// active shape has that name. The list is loaded on the first call. shapeName must not be
        /// null because ToUpper is called on it.
        /// </summary>
        public static ShapeObject GetShapeObject(string shapeName)
        {
            ShapeObject result = null;

            if(_shapeObjects == null)
                _shapeObjects = ReadShapeObjects();
            
            foreach (ShapeObject so in _shapeObjects)
            {
                // Both sides are upper-cased with the current culture, so "round" and "ROUND"
                // compare equal.
                if (so.ShapeName.ToUpper() == shapeName.ToUpper())
                {
                    result = so;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the shape name and category from a Fendevos row whose StoneNumber contains the
        /// given text. It uses the "ConnectionString" app setting directly rather than MyDB.
        /// Returns null when nothing matches; with several matches only the first returned row is
        /// used.
        /// </summary>
        public static ShapeObject GetShapeObject_by_StoneNo(string stoneNumber)
        {
            ShapeObject result = null;

            IDbConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["ConnectionString"]);
            IDbCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;

            command.CommandText = @"
                SELECT distinct
                       [ShapeName]
                      ,[ShapeCategoryName]
                      FROM Fendevos WHERE StoneNumber Like @StoneNumberStart OR StoneNumber Like @StoneNumberEnd OR  StoneNumber Like @StoneNumberAny";
            // Together the three patterns accept any StoneNumber that contains the text anywhere.
            // For example, "AB1" matches "AB123", "XAB1" and "XAB1Y". Any % or _ in the argument
            // acts as a LIKE wildcard.
            command.Parameters.Add(MyDB.GetSqlParameter("@StoneNumberStart", stoneNumber + "%"));
            command.Parameters.Add(MyDB.GetSqlParameter("@StoneNumberEnd", "%" + stoneNumber));
            command.Parameters.Add(MyDB.GetSqlParameter("@StoneNumberAny", "%" + stoneNumber + "%"));

            connection.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.Read())
            {
                result = new ShapeObject((string)reader["ShapeName"], (string)reader["ShapeCategoryName"]);
            }
            reader.Close();

            return result;
        }

        /// <summary>
        /// Resolves a jewelry item number to a shape in three steps. It first reads the certnumber
        /// of a g_diamond row with that JewelryItem, then the barcode of a row with that
        /// certnumber, and finally calls GetShapeObject_by_StoneNo with that barcode. Returns null
        /// if either lookup finds nothing.
        /// </summary>
        public static ShapeObject GetShapeObject_by_JWNo(string stoneNumber)
        {
            IDbConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["ImportConnectionString"]);
            IDbCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;

            command.CommandText = @"
                SELECT TOP 1 [certnumber]
                      FROM [g_diamond] WHERE [JewelryItem] = @JewelryItem";
            command.Parameters.Add(MyDB.GetSqlParameter("@JewelryItem", stoneNumber));

            connection.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            // -1 marks that no row was found. The cast requires certnumber to be a non-null int
            // column.
            int certnumber = -1;

            if (reader.Read())
            {
                certnumber = (int)reader["certnumber"];
            }
            reader.Close();
            string barcode = "";

            if (certnumber != -1)
            {
                // TOP 1 with the default ascending order on date_modified picks the row with the
                // oldest modification date among those sharing the certnumber. The int value is
                // placed directly into the SQL text.
                command.CommandText = @"
                SELECT TOP 1 [barcode]
                      FROM [g_diamond] WHERE [certnumber] = " + certnumber + " order by [date_modified]";

                // The connection must be reopened because closing the first reader closed it
                // through CloseConnection.
                connection.Open();
                reader = command.ExecuteReader(CommandBehavior.CloseConnection);

                if (reader.Read())
                {
                    barcode = reader["barcode"].ToString();
                }
                reader.Close();


            }

            // The barcode becomes the search text for the stone lookup, so that method's
            // contains-anywhere matching applies to it too.
            return barcode.Length > 0 ? GetShapeObject_by_StoneNo(barcode) : null;
        }

        /// <summary>
        /// Returns the cached list object itself, not a copy, so a caller that changes it also
        /// changes what GetShapeObject searches.
        /// </summary>
        public static List<ShapeObject> GetShapeObjects()
        {
            if(_shapeObjects == null)
                _shapeObjects = ReadShapeObjects();
            return _shapeObjects;
        }

        /// <summary>
        /// Reads every country name in ascending order on each call. Unlike shapes and states, this
        /// list is not cached.
        /// </summary>
        public static List<string> ReadCountries()
        {
            List<string> result = new List<string>();

            IDbConnection connection = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;

            command.CommandText = @"SELECT [CountryName]
            FROM [def_Countries] 
            order by [CountryName] asc ";

            connection.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            while (reader.Read())
            {
                result.Add((string)reader["CountryName"]);
            }
            reader.Close();

            return result;
        }

        /// <summary>
        /// Sets ExtraLink on every ImportedData row with exactly this StoneNumber. A stone number
        /// that matches no row changes nothing and raises no error. The catch rethrows the same
        /// exception unchanged.
        /// </summary>
        public static void GN01SaveSarinLink(string stoneNumber, string Link)
        {
            try
            {
                SqlConnection connection = new SqlConnection(Config.ImportConnectionString);
                SqlCommand command = new SqlCommand();
                command.Connection = connection;
                command.CommandType = CommandType.Text;
                command.CommandText = @"Update [ImportedData] Set [ExtraLink] = @ExtraLink where [StoneNumber] = @StoneNumber";

                command.Parameters.AddWithValue("@StoneNumber", stoneNumber);
                command.Parameters.AddWithValue("@ExtraLink", Link);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads all states ordered by country and then by state name. The _stateObjects list keeps
        /// this order, so it is also the order that the lookups below scan and that GetStates
        /// returns.
        /// </summary>
        public static List<StateObject> ReadStateObjects()
        {
            List<StateObject> result = new List<StateObject>();

            IDbConnection connection = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;

            command.CommandText = @"SELECT [StateName]
              ,[StateAbrv]
              ,[CountryName]
            FROM [def_States] 
            order by [CountryName], [StateName] asc ";

            connection.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            while (reader.Read())
            {
                // Each cast requires a non-null string column; a DBNull in any of the three
                // throws.
                StateObject stateObject = new StateObject((string)reader["StateName"], (string)reader["StateAbrv"], (string)reader["CountryName"]);
                result.Add(stateObject);
            }
            reader.Close();

            return result;
        }

         /// <summary>
         /// Exact, case-sensitive match on the full state name against the cached list; returns the
         /// first hit or null.
         /// </summary>
         public static StateObject Getstate(string stateName)
        {
            StateObject result = null;

            if(_stateObjects == null)
                _stateObjects = ReadStateObjects();
            
            foreach (StateObject st in _stateObjects)
            {
                if (st.StateName == stateName)
                {
                    result = st;
                    break;
                }
            }

            return result;
        }

         /// <summary>
         /// Case-insensitive match on the abbreviation. The scan follows the cached
         /// country-then-name order, so if two countries share an abbreviation, the state of the
         /// country that sorts first is returned.
         /// </summary>
         public static StateObject GetstatebyAbrv(string abrv)
         {
             StateObject result = null;

             if (_stateObjects == null)
                 _stateObjects = ReadStateObjects();

             foreach (StateObject st in _stateObjects)
             {
                 // A log line is written for every state compared before the match is found,
                 // including the matching one. A miss therefore logs one line for each state in
                 // the list.
                 Logging.LogMessage("it is mapping our table \"" + st.StateAbrv.ToUpper() + "\" to the target value \"" + abrv.ToUpper() + "\"");
                 if (st.StateAbrv.ToUpper() == abrv.ToUpper()) 
                 {
                     result = st;
                     break;
                 }
             }

             return result;
         }
        /// <summary>
        /// Returns the cached list object itself, so changes made by callers are seen by every
        /// later lookup.
        /// </summary>
        public static List<StateObject> GetStates()
        {
            if(_stateObjects == null)
                _stateObjects = ReadStateObjects();
            return _stateObjects;
        }
        
        /// <summary>
        /// Builds a new list of the cached states whose country name matches exactly and
        /// case-sensitively, keeping state-name order. An unknown country gives an empty list
        /// rather than null.
        /// </summary>
        public static List<StateObject> GetStates(string CountryName)
        {
            if (_stateObjects == null)
                _stateObjects = ReadStateObjects();

            List<StateObject> result = new List<StateObject>();
            foreach (StateObject st in _stateObjects)
            {
                if (st.Countryname == CountryName)
                {
                    result.Add(st);
                }
            }

            return result;


        }


        /// <summary>
        /// True when at least one Fendevos row has exactly this StoneNumber. This is an equality
        /// test, unlike the pattern match used by GetShapeObject_by_StoneNo.
        /// </summary>
        public static bool RecordExists(string stoneNumber)
        {
            bool exists = false;

            IDbConnection connection = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;

            command.CommandText = @"select [StoneNumber] from [Fendevos] where  
                [StoneNumber] = @stoneNumber ";
            command.Parameters.Add(MyDB.GetSqlParameter("@stoneNumber", stoneNumber));

            connection.Open();
            IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            if (reader.Read())
                exists = true;
            reader.Close();

            return exists;
        }

        /// <summary>
        /// GPIn receives the count of distinct stones created that day in Fendevos whose
        /// DiamondCode contains the configured location code. GPOut receives the count of distinct
        /// stones verified that day in Verifications, with no location filter. Both counts come
        /// from one connection, one after the other.
        /// </summary>
        public static void NumberOfADay(DateTime date, ref int GPIn, ref int GPOut)
        {
            // to calculate if it has any problem with count how many fendevo are in and out in a day
            IDbConnection connection = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;

            command.CommandText = @"select count(distinct [StoneNumber]) as num from [Fendevos] where  
                [DateCreated] >= @from and [DateCreated] < @to and [DiamondCode] like @LocationCode";
            // Turning the date into a short date string and parsing it back drops the time of day.
            // Day D at 14:30 therefore gives a range from D 00:00 up to, but not including, D+1
            // 00:00, which covers exactly one calendar day.
            command.Parameters.Add(MyDB.GetSqlParameter("@from", DateTime.Parse(date.ToShortDateString())));
            command.Parameters.Add(MyDB.GetSqlParameter("@to", DateTime.Parse(date.AddDays(1).ToShortDateString())));
            // Wrapping the code in % matches it anywhere inside DiamondCode, not only as a prefix.
            command.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", "%" + Config.LocationCode + "%"));

            connection.Open();
            // The reader is opened without CloseConnection so that the connection stays open for
            // the second count once this reader is closed.
            IDataReader reader = command.ExecuteReader();
            if (reader.Read())
            {
                GPIn = int.Parse(reader["num"].ToString());
            }
            reader.Close();

            command.CommandText = @"select count(distinct [StoneNumber]) as num from [Verifications] where  
                [VerifiedOn] >= @from and [VerifiedOn] < @to";
            // Clearing is needed because the second query has no @LocationCode; the two date
            // bounds are rebuilt the same way as before.
            command.Parameters.Clear();
            command.Parameters.Add(MyDB.GetSqlParameter("@from", DateTime.Parse(date.ToShortDateString())));
            command.Parameters.Add(MyDB.GetSqlParameter("@to", DateTime.Parse(date.AddDays(1).ToShortDateString())));
            reader = command.ExecuteReader();
            if (reader.Read())
            {
                GPOut = int.Parse(reader["num"].ToString());
            }
            reader.Close();


            connection.Close();
        }

        /// <summary>
        /// Extracts match features from gpImage and, when given, from gpImage180. It then
        /// overwrites the Fendevos row matched by DiamondCode, saves the capture mode by stone
        /// number, and sends one or two FendevoInfo records through WSManager. These steps run in
        /// order without a shared transaction, so if a later step fails, the earlier database
        /// writes stay in place.
        /// </summary>
        public static void UpdateStoneInfo(User owner, string stoneNumber, ShapeObject shapeObject, decimal weight, decimal dim1, decimal dim2, decimal depth, decimal RoughWeight, string RoughID, string LotNumber, string DiamondCode, string comments, Image gpImage, Image gpImage180, Bitmap RawImageCorrected, string ReportNumber, string ReportLab, int CaptureLaserLevel, int CaptureLaserPower,bool GPRecapture)
        {
            #region code
            // At location "BBY1" the caller's report number is replaced by the stone number before
            // anything is stored or sent.
            if (Config.LocationCode == "BBY1")
                ReportNumber = stoneNumber;

            // At location "NY02", the first line of a fixed login file, when the file exists and
            // has at least one line, replaces owner.LoginName. This changes the caller's User
            // object itself, not only the value stored.
            if (Config.LocationCode == "NY02")
            {
                if (File.Exists(@"C:\Temp\LVLogIn.txt"))
                {
                    string[] lines = File.ReadAllLines(@"C:\temp\LVLogIn.txt");
                    if (lines.Length > 0)
                        owner.LoginName = lines[0].Trim();
                }
            }

            string shapeName = "";
            string shapeCategoryName = "";

            // A null shape stores empty strings for both the name and the category.
            if (shapeObject != null)
            {
                shapeName = shapeObject.ShapeName;
                shapeCategoryName = shapeObject.ShapeCatName;
            }

            #region gem

            // Feature values are held as object so they can go straight to the parameter factory
            // and be cast back later. The 180 set stays null when no rotated image is given.
            object TotalPix = null,
            NbNeurons = null,
            NbDistinct = null,
            NbBlocks8 = null,
            DistinctRays = null,
            DistinctShadows = null;
            byte[] DistinctAngles = null;

            #endregion
            #region gem180

            object TotalPix180 = null,
            NbNeurons180 = null,
            NbDistinct180 = null,
            NbBlocks180 = null,
            DistinctRays180 = null,
            DistinctShadows180 = null;
            byte[] DistinctAngles180 = null;

            #endregion

            // The image is cast to Bitmap, so any other Image subtype throws here before any
            // database work. LGpointsCount is read before CalculateRects and CreateAllShadows(0)
            // are called.
            ALRELIA.GP.GPMATCH.GPMATCH.SourceItem fp = new ALRELIA.GP.GPMATCH.GPMATCH.SourceItem((Bitmap)gpImage);
            int lgPointsCount = fp.LGpointsCount;
            fp.CalculateRects();
            fp.CreateAllShadows(0);

            #region gem
            TotalPix = lgPointsCount;
            NbNeurons = fp.blobMap.blobs.Length;
            NbDistinct = fp.shadowsList.Count;
            NbBlocks8 = fp.AvgNbBlocks8;
            DistinctRays = fp.raysList.ToArray();
            DistinctShadows = Helper.GetBytes(fp.shadowsList.ToArray());


            // Each angle double is written as its 8 BitConverter bytes, in list order and in this
            // machine's byte order. For example, three angles give a 24-byte array with the second
            // angle starting at offset 8.
            DistinctAngles = new byte[fp.anglesList.Count * 8];
            int k = 0;
            foreach (double angle in fp.anglesList)
            {
                Byte[] a = BitConverter.GetBytes(angle);
                a.CopyTo(DistinctAngles, k);
                k += 8;
            }
            #endregion

            // Recalculate the image with 180 degree rotation
            if (gpImage180 != null)
            {
                // The same extraction is repeated on the rotated image. Its results go to the
                // 2-suffixed columns and to the second service record.
                ALRELIA.GP.GPMATCH.GPMATCH.SourceItem fp180 = new ALRELIA.GP.GPMATCH.GPMATCH.SourceItem((Bitmap)gpImage180);
                int lgPointsCount180 = fp180.LGpointsCount;
                fp180.CalculateRects();
                fp180.CreateAllShadows(0);

                #region gem180
                TotalPix180 = lgPointsCount180;
                NbNeurons180 = fp180.blobMap.blobs.Length;
                NbDistinct180 = fp180.shadowsList.Count;
                NbBlocks180 = fp180.AvgNbBlocks8;
                DistinctRays180 = fp180.raysList.ToArray();
                DistinctShadows180 = Helper.GetBytes(fp180.shadowsList.ToArray());


                DistinctAngles180 = new byte[fp180.anglesList.Count * 8];
                k = 0;
                foreach (double angle in fp180.anglesList)
                {
                    Byte[] a = BitConverter.GetBytes(angle);
                    a.CopyTo(DistinctAngles180, k);
                    k += 8;
                }
                #endregion

            }




            IDbConnection connection = MyDB.GetSqlConnection();
            IDbCommand command = MyDB.GetSqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;


            // The two statements differ only in the 2-suffixed columns. Without a rotated image
            // those columns keep whatever they already held rather than being cleared.
            if (gpImage180 != null)
            {
                command.CommandText = @"update [Fendevos] set
                            [StoneNumber] = @StoneNumber
                            ,[ShapeName]              = @ShapeName
                            ,[ShapeCategoryName]      = @ShapeCategoryName
                            ,[Weight]                 = @Weight
                            ,[Dimension1]             = @Dimension1
                            ,[Dimension2]             = @Dimension2
                            ,[Depth]                  = @Depth
                            ,[DateModified]           = @ModifiedOn
                            ,[ModifiedBy]             = @ModifiedBy
                            ,[Comments]               = @Comments
			          ,[Image]                  = @Image
                      ,[TotalPix]               = @TotalPix
                      ,[NbNeurons]              = @NbNeurons
                      ,[NbDistinct]             = @NbDistinct
                      ,[DistinctRays]           = @DistinctRays
                      ,[DistinctShadows]        = @DistinctShadows
                      ,[NbBlocks8]              = @NbBlocks8  
                      ,[DistinctAngles]         = @DistinctAngles
                      ,[ReportNumber]         = @ReportNumber
                      ,[ReportLab]          = @ReportLab
                      ,[RoughId]            = @RoughId
                      ,[LotNumber]         = @LotNumber
                      ,[RoughWeight]        = @RoughWeight
                       ,[LaserLevel]  =@CaptureLaserLevel
                      ,[LaserPower] = @CaptureLaserPower
                      ,[Image2]                  = @Image2
                      ,[TotalPix2]               = @TotalPix2
                      ,[NbNeurons2]              = @NbNeurons2
                      ,[NbDistinct2]             = @NbDistinct2
                      ,[DistinctRays2]           = @DistinctRays2
                      ,[DistinctShadows2]        = @DistinctShadows2
                      ,[NbBlocks82]              = @NbBlocks82  
                      ,[DistinctAngles2]         = @DistinctAngles2     

                        where DiamondCode = @DiamondCode
                ";
            }
            else
            {
                command.CommandText = @"update [Fendevos] set
                            [StoneNumber] = @StoneNumber
                            ,[ShapeName]              = @ShapeName
                            ,[ShapeCategoryName]      = @ShapeCategoryName
                            ,[Weight]                 = @Weight
                            ,[Dimension1]             = @Dimension1
                            ,[Dimension2]             = @Dimension2
                            ,[Depth]                  = @Depth
                            ,[DateModified]           = @ModifiedOn
                            ,[ModifiedBy]             = @ModifiedBy
                            ,[Comments]               = @Comments
			          ,[Image]                  = @Image
                      ,[TotalPix]               = @TotalPix
                      ,[NbNeurons]              = @NbNeurons
                      ,[NbDistinct]             = @NbDistinct
                      ,[DistinctRays]           = @DistinctRays
                      ,[DistinctShadows]        = @DistinctShadows
                      ,[NbBlocks8]              = @NbBlocks8  
                      ,[DistinctAngles]         = @DistinctAngles
                      ,[ReportNumber]         = @ReportNumber
                      ,[ReportLab]          = @ReportLab
                      ,[RoughId]            = @RoughId
                      ,[LotNumber]         = @LotNumber
                      ,[RoughWeight]        = @RoughWeight
                       ,[LaserLevel]  =@CaptureLaserLevel
                      ,[LaserPower] = @CaptureLaserPower
    
                        where DiamondCode = @DiamondCode
                ";
            }

            // Every parameter name must match the chosen SQL text. The 2-suffixed parameters are
            // added further down only when the rotated image exists, which matches the statement
            // chosen above.
            command.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));
            command.Parameters.Add(MyDB.GetSqlParameter("@ShapeName", shapeName));
            command.Parameters.Add(MyDB.GetSqlParameter("@ShapeCategoryName", shapeCategoryName));
            command.Parameters.Add(MyDB.GetSqlParameter("@Weight", weight));
            command.Parameters.Add(MyDB.GetSqlParameter("@Dimension1", dim1));
            command.Parameters.Add(MyDB.GetSqlParameter("@Dimension2", dim2));
            command.Parameters.Add(MyDB.GetSqlParameter("@Depth", depth));
            command.Parameters.Add(MyDB.GetSqlParameter("@RoughId", RoughID));
            command.Parameters.Add(MyDB.GetSqlParameter("@LotNumber", LotNumber));
            command.Parameters.Add(MyDB.GetSqlParameter("@RoughWeight", RoughWeight));
            command.Parameters.Add(MyDB.GetSqlParameter("@ModifiedBy", owner.LoginName));
            command.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
            command.Parameters.Add(MyDB.GetSqlParameter("@Comments", comments));
            // The database timestamp is taken from this machine's local clock. The service records
            // below take their own, slightly later, DateTime.Now readings.
            command.Parameters.Add(MyDB.GetSqlParameter("@ModifiedOn", DateTime.Now));

            // The stored image is ConfigManager.BitmapExtraBytes followed by the BMP encoding of
            // gpImage. With a 4-byte prefix and a 1000-byte BMP, the array is 1004 bytes and the
            // BMP starts at offset 4. The same array is sent to the service later.
            MemoryStream stream = new MemoryStream();
            gpImage.Save(stream, ImageFormat.Bmp);
            byte[] data = new byte[ConfigManager.BitmapExtraBytes.Length + stream.Length];
            ConfigManager.BitmapExtraBytes.CopyTo(data, 0);
            stream.ToArray().CopyTo(data, ConfigManager.BitmapExtraBytes.Length);

            byte[] data180 = null;
            if (gpImage180 != null)
            {
                MemoryStream stream180 = new MemoryStream();
                gpImage180.Save(stream180, ImageFormat.Bmp);
                data180 = new byte[ConfigManager.BitmapExtraBytes.Length + stream180.Length];
                ConfigManager.BitmapExtraBytes.CopyTo(data180, 0);
                stream180.ToArray().CopyTo(data180, ConfigManager.BitmapExtraBytes.Length);
            }


            command.Parameters.Add(MyDB.GetSqlParameter("@Image", data));
            command.Parameters.Add(MyDB.GetSqlParameter("@TotalPix", TotalPix));
            command.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons", NbNeurons));
            command.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct", NbDistinct));
            command.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks8", NbBlocks8));
            command.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays", DistinctRays));
            command.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows", DistinctShadows));
            command.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles", DistinctAngles));
            command.Parameters.Add(MyDB.GetSqlParameter("@ReportNumber", ReportNumber));
            command.Parameters.Add(MyDB.GetSqlParameter("@ReportLab", ReportLab));
            command.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserLevel", CaptureLaserLevel));
            command.Parameters.Add(MyDB.GetSqlParameter("@CaptureLaserPower", CaptureLaserPower));
            if (gpImage180 != null)
            {
                command.Parameters.Add(MyDB.GetSqlParameter("@Image2", data180));
                command.Parameters.Add(MyDB.GetSqlParameter("@TotalPix2", TotalPix180));
                command.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons2", NbNeurons180));
                command.Parameters.Add(MyDB.GetSqlParameter("@NbDistinct2", NbDistinct180));
                command.Parameters.Add(MyDB.GetSqlParameter("@NbBlocks82", NbBlocks180));
                command.Parameters.Add(MyDB.GetSqlParameter("@DistinctRays2", DistinctRays180));
                command.Parameters.Add(MyDB.GetSqlParameter("@DistinctShadows2", DistinctShadows180));
                command.Parameters.Add(MyDB.GetSqlParameter("@DistinctAngles2", DistinctAngles180));
            }

            // The update matches on DiamondCode alone. No row is changed, and no error is raised,
            // when the code is absent; every row with that code is overwritten.
            connection.Open();
            command.ExecuteNonQuery();
            connection.Close();


            // On recapture a second statement sets DateModified again, so the row ends with the
            // time of this statement rather than the time of the main update.
            if (GPRecapture)
            {
                command.CommandText = @"update [Fendevos] set
                                   [DateModified] = @ModifiedOn
                        where DiamondCode = @DiamondCode
                ";
                // Clearing is needed because the command still holds every parameter of the main
                // update.
                command.Parameters.Clear();
                command.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
                command.Parameters.Add(MyDB.GetSqlParameter("@ModifiedOn", DateTime.Now));

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }

            // Maps the original auto-align setting to a stored label. Any mode other than the
            // three named ones is stored as "Offset".
            string OriginalAutoMode = "";

            if (Settings.Original_auto_mode == AutoAlignMode.SmartWithManualBackup)
            {
                OriginalAutoMode = "Auto";
            }
            else if (Settings.Original_auto_mode == AutoAlignMode.StrictManual)
            {
                OriginalAutoMode = "Manual";
            }
            else if (Settings.Original_auto_mode == AutoAlignMode.Strict)
            {
                OriginalAutoMode = "Center";
            }
            else
            {
                OriginalAutoMode = "Offset";
            }

            // The capture mode is keyed by stone number, whereas the row update above is keyed by
            // DiamondCode.
            SaveCaptureMode(stoneNumber, OriginalAutoMode);

            FendevoInfo gemInfo = new FendevoInfo();
            gemInfo.DiamondCode = DiamondCode;
            gemInfo.StoneNumber = stoneNumber;
            gemInfo.ShapeName = shapeName;
            gemInfo.ShapeCategoryName = shapeCategoryName;
            gemInfo.Weight = weight;
            gemInfo.ReportNumber = ReportNumber;
            gemInfo.ReportLab = ReportLab;
            gemInfo.Dimension1 = dim1;
            gemInfo.Dimension2 = dim2;
            gemInfo.Depth = depth;
            gemInfo.DateModified = DateTime.Now;
            gemInfo.ModifiedBy = owner.LoginName;
            // Only the first record gets the laser level appended to its comments. For example,
            // "ok" with level 3 becomes "ok[PowerLevel]-3", while the rotated record keeps the
            // comments unchanged.
            gemInfo.Comments = comments + "[PowerLevel]-" + CaptureLaserLevel.ToString();
            gemInfo.GpImage = data;
            gemInfo.LotNumber = LotNumber;
            gemInfo.RoughId = RoughID;
            gemInfo.RoughWeight = RoughWeight;
            // Each cast requires the boxed value to be exactly an int or a byte[]; unboxing a
            // different numeric type throws InvalidCastException at this point, after the database
            // update has already run.
            gemInfo.TotalPix = (int)TotalPix;
            gemInfo.NbNeurons = (int)NbNeurons;
            gemInfo.NbDistinct = (int)NbDistinct;
            gemInfo.DistinctRays = (byte[])DistinctRays;
            gemInfo.DistinctShadows = (byte[])DistinctShadows;
            gemInfo.NbBlocks8 = (int)NbBlocks8;

            gemInfo.LocationCode = Config.LocationCode;
            gemInfo.ScannerSerialNumber = ALRELIA.GP.gpConfig.Settings.ScannerSerialNumber;
            gemInfo.DistinctAngles = DistinctAngles;
            // When RawImageCorrected is null the stream stays empty, so a zero-length array is
            // sent rather than null.
            MemoryStream stream1 = new MemoryStream();
            if (RawImageCorrected != null)
                RawImageCorrected.Save(stream1, ImageFormat.Bmp);

            gemInfo.RawImageCorrected = (stream1).ToArray();

            // Without a rotated image the single record is saved and then, except at location
            // "FBI1", also updated through the service. With a rotated image, both records go
            // through the paired _New calls under the same location rule.
            if (gpImage180 == null)
            {
                WSManager.SaveFendevo(gemInfo);
                if (Config.LocationCode != "FBI1")
                    WSManager.UpdateFendevo(gemInfo);
            }
            else
            {

                // The rotated record repeats the stone data but carries the rotated image bytes,
                // the rotated features and the same raw corrected image.
                FendevoInfo gemInfo180 = new FendevoInfo();
                gemInfo180.DiamondCode = DiamondCode;
                gemInfo180.StoneNumber = stoneNumber;
                gemInfo180.ShapeName = shapeName;
                gemInfo180.ShapeCategoryName = shapeCategoryName;
                gemInfo180.Weight = weight;
                gemInfo180.ReportNumber = ReportNumber;
                gemInfo180.ReportLab = ReportLab;
                gemInfo180.Dimension1 = dim1;
                gemInfo180.Dimension2 = dim2;
                gemInfo180.Depth = depth;
                gemInfo180.DateModified = DateTime.Now;
                gemInfo180.ModifiedBy = owner.LoginName;
                gemInfo180.Comments = comments;
                gemInfo180.GpImage = data180;
                gemInfo180.LotNumber = LotNumber;
                gemInfo180.RoughId = RoughID;
                gemInfo180.RoughWeight = RoughWeight;
                gemInfo180.TotalPix = (int)TotalPix180;
                gemInfo180.NbNeurons = (int)NbNeurons180;
                gemInfo180.NbDistinct = (int)NbDistinct180;
                gemInfo180.DistinctRays = (byte[])DistinctRays180;
                gemInfo180.DistinctShadows = (byte[])DistinctShadows180;
                gemInfo180.NbBlocks8 = (int)NbBlocks180;

                gemInfo180.LocationCode = Config.LocationCode;
                gemInfo180.ScannerSerialNumber = ALRELIA.GP.gpConfig.Settings.ScannerSerialNumber;
                gemInfo180.DistinctAngles = DistinctAngles180;
                // The raw image is encoded again into a separate stream, so each record holds its
                // own byte array.
                MemoryStream stream2 = new MemoryStream();
                if (RawImageCorrected != null)
                    RawImageCorrected.Save(stream2, ImageFormat.Bmp);

                gemInfo180.RawImageCorrected = (stream2).ToArray();

                WSManager.SaveFendevo_New(gemInfo, gemInfo180);
                if (Config.LocationCode != "FBI1")
                    WSManager.UpdateFendevo_New(gemInfo, gemInfo180);

            }

            #endregion
        }


        /// <summary>
        /// Extracts NbBlocks8, ray and shadow features from the image the same way UpdateStoneInfo
        /// does. It sends them with the diamond code, location code and scanner serial to
        /// WSManager.ComparOneToOne and returns that int result unchanged. The serial comes from
        /// the device manager rather than from settings, and nothing is written to the database.
        /// </summary>
        public static int WSComparOneToOne(string diamondCode, Image gpImage)
        {
                CompareInfo gemInfo = new CompareInfo();
                gemInfo.DiamondCode = diamondCode;

                ALRELIA.GP.GPMATCH.GPMATCH.SourceItem fp = new ALRELIA.GP.GPMATCH.GPMATCH.SourceItem((Bitmap)gpImage);
            fp.CalculateRects();
            fp.CreateAllShadows(0);
            
            gemInfo.NbBlocks8 = fp.AvgNbBlocks8;
            gemInfo.DistinctRays = fp.raysList.ToArray();
            gemInfo.DistinctShadows = Helper.GetBytes(fp.shadowsList.ToArray());

            gemInfo.LocationCode = Config.LocationCode;
            gemInfo.ScannerSerialNumber = ALRELIA.GP.gpIsiDevice.IsiDeviceManager.GetScannerSerialNumber();
            return WSManager.ComparOneToOne(gemInfo);
        }
    }
}
