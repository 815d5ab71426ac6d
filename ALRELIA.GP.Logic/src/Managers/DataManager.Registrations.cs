/*
 * Reads and writes stone records, customer registrations, simulant scores, admin flags and match
 * thresholds in the main database, and updates an external stock table in a separate import
 * database. Most methods follow one pattern: take a connection and command from MyDB, bind named
 * parameters to one text SQL statement, open, execute, and close, either directly or by closing a
 * reader opened with CloseConnection. The methods share no state between calls. Values such as
 * Config.LocationCode, Settings.PowerLevel and ScannerManager.ScannerSerialNumber are read at the
 * moment of each call. SaveRegistration adds a new registration row, while UpdateRegistration and
 * GetRegistrationRecord both act on the newest row for a diamond code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Configuration;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Security.Cryptography;
                     
using ALRELIA.GP.Logic;
using ALRELIA.GP.GPMATCH;                                   
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.gpFile;
using ALRELIA.GP.Common;
using ALRELIA.GP.Logic.Entities;
using System.Drawing;

namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        /// <summary>
        /// Returns null when no Fendevos row has the given DiamondCode; otherwise builds a GPRecord
        /// from one row. Because the join is a left join, a stone with no Verifications row is
        /// still returned, and its verification columns come back as DBNull.
        /// </summary>
        public static GPRecord GetGlobalGPRecord_by_diamondID(string DiamondCode)
        {
            GPRecord gpr = null;
            System.Data.IDbConnection c = MyDB.GetSqlConnection();
            System.Data.IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = c;
            cmd.CommandType = System.Data.CommandType.Text;
            // The isnull fallbacks make both dates non-null whenever DateCreated is set. For
            // example, a stone never passed to RegisterGP has a NULL RegisteredOn, so
            // DateRegistered equals DateCreated.
            cmd.CommandText = @"
            SELECT top 1
					v.[VerifyResult]
                    ,v.[VerifiedOn]
                  ,g.[StoneNumber]
                  ,g.[DiamondCode]
                  ,g.[LocationCode]
                  ,g.[ShapeName]
                  ,g.[ShapeCategoryName]
                  ,g.[Weight]
                  ,g.[Dimension1]
                  ,g.[Dimension2]
                  ,g.[Depth]
                  ,g.[Image]
                  ,isnull(g.[RegisteredOn],g.[DateCreated]) as DateRegistered
                  ,isnull(g.[DateModified],g.[DateCreated]) as DateModified
                  ,g.[Comments] 
                  ,g.[LostOrStolen]
                  ,g.[TotalPix]
                  ,g.[NbNeurons]
                  ,g.[NbDistinct]
                  ,g.[DistinctRays]
                  ,g.[DistinctShadows]
                  ,g.[NbBlocks8]                
                  ,g.[DistinctAngles]
                  ,g.[Image2]
                  ,g.[TotalPix2]
                  ,g.[NbNeurons2]
                  ,g.[NbDistinct2]
                  ,g.[DistinctRays2]
                  ,g.[DistinctShadows2]
                  ,g.[NbBlocks82]                
                  ,g.[DistinctAngles2]
                  ,g.[LaserLevel]
                , isnull(g.ReportNumber,'') as [CertNumber]   
                , isnull(g.ReportLab,'') as [ReportLab]
                 ,g.[RoughId]
                ,g.[RoughWeight]
                ,g.LotNumber, g.DateCreated
             FROM [Fendevos] g
            left join [Verifications] v on v.[StoneNumber] = g.[StoneNumber]
            where g.[DiamondCode] = @DiamondCode 
            ";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));
            c.Open();
            // CloseConnection ties the connection's lifetime to the reader, so the dr.Close() at
            // the end of the method also closes c.
            IDataReader dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                gpr = new GPRecord();
                // A NULL laser level becomes 0 instead of failing the int cast.
                gpr.powerlevel = dr["LaserLevel"].Equals(DBNull.Value) ? 0 : (int)dr["LaserLevel"];
                gpr.StoneNumber = (string)dr["StoneNumber"];
                gpr.DiamondCode = (string)dr["DiamondCode"];
                // ReportLab and CertNumber are already mapped to '' by isnull in the SQL, so both
                // branches yield the column text or "".
                gpr.ReportLab = String.IsNullOrEmpty( dr["ReportLab"].ToString()) ? "" : dr["ReportLab"].ToString();
                gpr.CertNo = String.IsNullOrEmpty(dr["CertNumber"].ToString()) ? "" : dr["CertNumber"].ToString();
                // A stored report number of "0" is treated the same as having no certificate
                // number.
                if (gpr.CertNo == "0") gpr.CertNo = "";
                gpr.LotNumber = dr["LotNumber"].Equals(DBNull.Value) ? null : (string)dr["LotNumber"];
                gpr.RoughID = dr["RoughID"].Equals(DBNull.Value) ? null : (string)dr["RoughID"];
                // A NULL rough weight becomes 0m, while NULL LotNumber and RoughID stay null.
                gpr.RoughWeight = dr["RoughWeight"].Equals(DBNull.Value) ? (decimal)0.0 : (decimal)dr["RoughWeight"];
                // These columns are cast directly, so a DBNull in any of them throws
                // InvalidCastException and the method exits before the reader is closed.
                gpr.LocationCode = (string)dr["LocationCode"];
                gpr.ShapeName = (string)dr["ShapeName"];
                gpr.ShapeCatName = (string)dr["ShapeCategoryName"];
                gpr.Weight = (decimal)dr["Weight"];
                gpr.Dimension1 = (decimal)dr["Dimension1"];
                gpr.Dimension2 = (decimal)dr["Dimension2"];
                gpr.Depth = (decimal)dr["Depth"];

                gpr.DateRegistered = (DateTime)dr["DateRegistered"];
                gpr.DateModified = (DateTime)dr["DateModified"];
                // Comments is the only text field here that falls back to "" instead of null.
                gpr.Comments = dr["Comments"].Equals(DBNull.Value) ? "" : (string)dr["Comments"];
                gpr.LostStolen = (bool)dr["LostOrStolen"];
          
                gpr.DateCreated = (DateTime)dr["DateCreated"];

                // A NULL image arrives as DBNull, whose ToString() is "", so the block is skipped
                // and GpImage keeps its default. A real byte array's ToString() is never empty, so
                // non-null images always pass.
                if (dr["Image"] != null && dr["Image"].ToString() != "")
                {
                    byte[] imageBytes = (byte[])dr["Image"];
                    gpr.GpImage = BitmapHelper.convertToBitmap(imageBytes);
                }

                // The first-image feature fields are read whether or not Image was present; NULL
                // arrays become null and NULL counts become 0.
                gpr.DistinctRays = dr["DistinctRays"].Equals(DBNull.Value) ? null : (byte[])dr["DistinctRays"];
                gpr.DistinctShadows = dr["DistinctShadows"].Equals(DBNull.Value) ? null : (byte[])dr["DistinctShadows"];
                gpr.NbNeurons = dr["NbNeurons"].Equals(DBNull.Value) ? 0 : (int)dr["NbNeurons"];
                gpr.NbBlocks8 = dr["NbBlocks8"].Equals(DBNull.Value) ? 0 : (int)dr["NbBlocks8"];
                gpr.NbDistinct = dr["NbDistinct"].Equals(DBNull.Value) ? 0 : (int)dr["NbDistinct"];
                gpr.DistinctAngles = dr["DistinctAngles"].Equals(DBNull.Value) ? null : (byte[])dr["DistinctAngles"];

                // The second-image feature fields are only read when Image2 exists. Otherwise they
                // keep whatever defaults GPRecord gives them.
                if (dr["Image2"] != null && dr["Image2"].ToString() != "")
                {
                    byte[] imageBytes = (byte[])dr["Image2"];
                    gpr.GpImage2 = BitmapHelper.convertToBitmap(imageBytes);

                    gpr.DistinctRays2 = dr["DistinctRays2"].Equals(DBNull.Value) ? null : (byte[])dr["DistinctRays2"];
                    gpr.DistinctShadows2 = dr["DistinctShadows2"].Equals(DBNull.Value) ? null : (byte[])dr["DistinctShadows2"];
                    gpr.NbNeurons2 = dr["NbNeurons2"].Equals(DBNull.Value) ? 0 : (int)dr["NbNeurons2"];
                    gpr.NbBlocks82 = dr["NbBlocks82"].Equals(DBNull.Value) ? 0 : (int)dr["NbBlocks82"];
                    gpr.NbDistinct2 = dr["NbDistinct2"].Equals(DBNull.Value) ? 0 : (int)dr["NbDistinct2"];
                    gpr.DistinctAngles2 = dr["DistinctAngles2"].Equals(DBNull.Value) ? null : (byte[])dr["DistinctAngles2"];
                    
                }

                // VerifyResult is null when the left join found no verification row for this
                // stone.
                gpr.VerifyResult = dr["VerifyResult"].Equals(DBNull.Value) ? null : (string)dr["VerifyResult"];
            }
            dr.Close();
            return gpr;
        }

        /// <summary>
        /// Despite the parameter name, regID is matched against DiamondCode. Ordering by DateAdded
        /// desc with TOP 1 returns the newest registration for that diamond, or null when none
        /// exists.
        /// </summary>
        public static GPRegisterInfo GetRegistrationRecord(string regID)
        {
            GPRegisterInfo registration = null;
            System.Data.IDbConnection c = MyDB.GetSqlConnection();
            System.Data.IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = c;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"
            SELECT TOP 1 [regID]
                    ,[LocationCode]
                    ,[RegisteredBy]
                    ,[DiamondCode]
                    ,[Shape]
                    ,[Weight]
                    ,[Dim1]
                    ,[Dim2]
                    ,[Depth]
                    ,[CertNumber]
                    ,[RefNumber]
                    ,[FirstName]
                    ,[LastName]
                    ,[Address1]
                    ,[Address2]
                    ,[City]
                    ,[State]
                    ,[ZIPcode]
                    ,[Country]
                    ,[Phone]
                    ,[Email]
                    ,[Store]
                    ,[InsuranceCo]
                    ,[InsuredValue]
                    ,[DateAdded]
                    ,[Workstation]
                    ,[PDFFileContent]
                    ,isnull([PDFFileName],'') as PDFFileName
            FROM [registrations]
            WHERE DiamondCode = @regID
            order by DateAdded desc
            ";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@regID", regID));
            c.Open();
            // The connection closes when dr.Close() runs at the end of the method.
            IDataReader dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                registration = new GPRegisterInfo();
                // Every text and numeric column up to Workstation is cast directly, so a DBNull in
                // any of them throws InvalidCastException. Rows written by SaveRegistration with
                // null arguments would hit this.
                registration.LocationCode = (string)dr["LocationCode"];
                registration.RegisteredBy = (string)dr["RegisteredBy"];
                registration.DiamondCode = (string)dr["DiamondCode"];
                registration.ShapeName = (string)dr["Shape"];
                registration.Weight = (decimal)dr["Weight"];
                registration.Dimension1 = (decimal)dr["Dim1"];
                registration.Dimension2 = (decimal)dr["Dim2"];
                registration.Depth = (decimal)dr["Depth"];
                registration.CertNumber = (string)dr["CertNumber"];
                registration.RefNumber = (string)dr["RefNumber"];
                registration.FirstName = (string)dr["FirstName"];
                registration.LastName = (string)dr["LastName"];
                registration.Address1 = (string)dr["Address1"];
                registration.Address2 = (string)dr["Address2"];
                registration.City = (string)dr["City"];
                registration.State = (string)dr["State"];
                registration.ZIPcode = (string)dr["ZIPcode"];
                registration.Country = (string)dr["Country"];
                registration.Phone = (string)dr["Phone"];
                registration.Email = (string)dr["Email"];
                registration.Store = (string)dr["Store"];
                registration.InsuranceCo = (string)dr["InsuranceCo"];
                registration.InsuredValue = (string)dr["InsuredValue"];
                registration.DateAdded = (DateTime)dr["DateAdded"];
                registration.Workstation = (string)dr["Workstation"];
                // A missing PDF is represented as a null byte array instead of an empty one.
                if (dr["PDFFileContent"] == DBNull.Value)
                {
                    registration.PDFFileContent = null;
                }
                else
                {
                    registration.PDFFileContent = (byte[])dr["PDFFileContent"];
                }
                // PDFFileName is coalesced to '' in the SQL, so this cast never sees DBNull.
                registration.PDFFileName = (string)dr["PDFFileName"];
            }
            dr.Close();
            return registration;
        }

        /// <summary>
        /// Sets Registered to 1 and stamps RegisteredOn with local time on every Fendevos row with
        /// this DiamondCode. An unknown code updates nothing and raises no error.
        /// GetGlobalGPRecord_by_diamondID later reports this RegisteredOn as DateRegistered.
        /// </summary>
        public static void RegisterGP(string diamondCode)
        {
            System.Data.IDbConnection c = MyDB.GetSqlConnection();
            System.Data.IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = c;
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.CommandText = @"update [Fendevos] set
			          [Registered]            = 1
                        ,[RegisteredOn] = @ModifiedOn
                        
                where [DiamondCode] = @DiamondCode  ";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", diamondCode));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@ModifiedOn", DateTime.Now));
            c.Open();
            cmd.ExecuteNonQuery();
            c.Close();
        }

        /// <summary>
        /// Logs one simulant score for a stone, together with the current laser power, scanner
        /// serial number and this machine's name, all read at call time.
        /// </summary>
        public static void SaveSimulantRecord(string StoneNumber, double SimScore)
        {
            System.Data.IDbConnection c = MyDB.GetSqlConnection();
            System.Data.IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = c;
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.CommandText = @"INSERT INTO [SimulantInfo]
               ([StoneNumber]
               ,[SimScore]
               ,[LaserPower]
               ,[GPSerialNumber]
               ,[Workstation])
         VALUES
               (@StoneNumber
               ,@SimScore
               ,@LaserPower
               ,@GPSerialNumber
               ,@Workstation)";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", StoneNumber));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@SimScore", SimScore));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@LaserPower", Settings.PowerLevel));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@GPSerialNumber", ScannerManager.ScannerSerialNumber));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Workstation", System.Environment.MachineName));
            c.Open();
            // A NaN score is never inserted. The connection is still opened and closed, so the
            // call is a silent no-op for NaN input.
            if (!Double.IsNaN(SimScore))
                cmd.ExecuteNonQuery();
            c.Close();
        }

        /// <summary>
        /// Always inserts a new row and never updates one, so repeated calls for one diamond build
        /// a history. GetRegistrationRecord returns only the newest row. LocationCode comes from
        /// Config instead of gpr, and RefNumber stores gpr.StoneNumber.
        /// </summary>
        public static void SaveRegistration(GPRecord gpr, string RegisteredBy,
            string FirstName, string LastName,
            string Address1, string Address2,
            string City, string State,        
            string Zip, string Country, string Phone,
            string Email, string store, string InsCo, string InsValue, string WS, string PDFFileName, byte[] PDFFileContent)
        {
            System.Data.IDbConnection c = MyDB.GetSqlConnection();
            System.Data.IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = c;
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.CommandText = @"INSERT INTO [registrations]
                       ([LocationCode]
                       ,[RegisteredBy]
                       ,[DiamondCode]
                       ,[Shape]
                       ,[Weight]
                       ,[Dim1]
                       ,[Dim2]
                       ,[Depth]
                       ,[CertNumber]
                       ,[RefNumber]
                       ,[FirstName]
                       ,[LastName]
                       ,[Address1]
                       ,[Address2]
                       ,[City]
                       ,[State]
                       ,[ZIPcode]
                       ,[Country]
                       ,[Phone]
                       ,[Email]
                       ,[Store]
                       ,[InsuranceCo]
                       ,[InsuredValue]
                       ,[DateAdded]
                       ,[Workstation]
                       ,[PDFFileContent]
                       ,[PDFFileName])
                 VALUES
                       (@LocationCode
                       ,@RegisteredBy
                       ,@DiamondCode
                       ,@Shape 
                       ,@Weight 
                       ,@Dim1 
                       ,@Dim2 
                       ,@Depth
                       ,@CertNumber 
                       ,@RefNumber 
                       ,@FirstName 
                       ,@LastName 
                       ,@Address1 
                       ,@Address2
                       ,@City 
                       ,@State
                       ,@ZIPcode 
                       ,@Country
                       ,@Phone 
                       ,@Email 
                       ,@Store
                       ,@InsuranceCo 
                       ,@InsuredValue
                       ,@CreatedOn
                       ,@Workstation
                       ,@PDFFileContent
                       ,@PDFFileName)";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", Config.LocationCode));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@RegisteredBy", RegisteredBy));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", gpr.DiamondCode));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Shape ", gpr.ShapeName));
            // Sizes are sent as text rounded to two decimals using the current culture's format.
            // For example, a Weight of 1.234 is sent as "1.23", and the server converts the text
            // to the column type.
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Weight ", gpr.Weight.ToString("0.00")));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Dim1 ", gpr.Dimension1.ToString("0.00")));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Dim2 ", gpr.Dimension2.ToString("0.00")));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Depth", gpr.Depth.ToString("0.00")));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@CertNumber ",gpr.CertNo));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@RefNumber ", gpr.StoneNumber));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@FirstName ", FirstName));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@LastName ", LastName));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Address1 ", Address1));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Address2", Address2));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@City ", City));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@State", State));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@ZIPcode ", Zip));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Country", Country));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Phone ", Phone));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Email ", Email));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Store", store));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@InsuranceCo ", InsCo));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@InsuredValue", InsValue));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Workstation", WS));
            // PDFFileContent may be null when no PDF is attached; what reaches the database then
            // depends on MyDB.GetSqlParameter.
            cmd.Parameters.Add(MyDB.GetSqlParameter("@PDFFileContent", PDFFileContent));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@PDFFileName", PDFFileName));
            // This local timestamp fills DateAdded, which is the value both GetRegistrationRecord
            // and UpdateRegistration use to find the newest row.
            cmd.Parameters.Add(MyDB.GetSqlParameter("@CreatedOn", DateTime.Now));
            
            c.Open();
            cmd.ExecuteNonQuery();
            c.Close();
        }

        /// <summary>
        /// Overwrites only the newest registration row for gpr.DiamondCode; older rows are left
        /// untouched, and DiamondCode itself is never changed. If the diamond has no registration,
        /// nothing is updated and no error is raised.
        /// </summary>
        public static void UpdateRegistration(GPRecord gpr, string RegisteredBy,
            string FirstName, string LastName,
            string Address1, string Address2,
            string City, string State,
            string Zip, string Country, string Phone,
            string Email, string store, string InsCo, string InsValue, DateTime DateAdd, string WS, string PDFFileName, byte[] PDFFileContent)
        {
            System.Data.IDbConnection c = MyDB.GetSqlConnection();
            System.Data.IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = c;
            cmd.CommandType = System.Data.CommandType.Text;
            // The subquery picks the latest DateAdded for the diamond, and the outer WHERE matches
            // rows on that value. If two rows share the same newest DateAdded, both are rewritten.
            cmd.CommandText = @"UPDATE [registrations]
                                SET [LocationCode] = @LocationCode
                                   ,[RegisteredBy] = @RegisteredBy
                                   ,[Shape] = @Shape
                                   ,[Weight] = @Weight
                                   ,[Dim1] = @Dim1
                                   ,[Dim2] = @Dim2
                                   ,[Depth] = @Depth
                                   ,[CertNumber] = @CertNumber
                                   ,[RefNumber] = @RefNumber
                                   ,[FirstName] = @FirstName
                                   ,[LastName] = @LastName
                                   ,[Address1] = @Address1
                                   ,[Address2] = @Address2
                                   ,[City] = @City
                                   ,[State] = @State
                                   ,[ZIPcode] = @ZIPcode
                                   ,[Country] = @Country
                                   ,[Phone] = @Phone
                                   ,[Email] = @Email
                                   ,[Store] = @Store
                                   ,[InsuranceCo] = @InsuranceCo
                                   ,[InsuredValue] = @InsuredValue
                                   ,[DateAdded] = @DateAdded
                                   ,[Workstation] = @Workstation
                                   ,[PDFFileContent] = @PDFFileContent
                                   ,[PDFFileName] = @PDFFileName
                                 WHERE [DiamondCode] = @DiamondCode AND [DateAdded] = (SELECT TOP 1 [DateAdded] FROM [registrations] WHERE [DiamondCode] = @DiamondCode ORDER BY [DateAdded] desc) ";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", Config.LocationCode));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@RegisteredBy", RegisteredBy));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", gpr.DiamondCode));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Shape ", gpr.ShapeName));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Weight ", gpr.Weight.ToString("0.00")));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Dim1 ", gpr.Dimension1.ToString("0.00")));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Dim2 ", gpr.Dimension2.ToString("0.00")));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Depth", gpr.Depth.ToString("0.00")));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@CertNumber ", gpr.CertNo));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@RefNumber ", gpr.StoneNumber));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@FirstName ", FirstName));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@LastName ", LastName));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Address1 ", Address1));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Address2", Address2));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@City ", City));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@State", State));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@ZIPcode ", Zip));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Country", Country));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Phone ", Phone));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Email ", Email));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Store", store));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@InsuranceCo ", InsCo));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@InsuredValue", InsValue));
            // DateAdded is rewritten from the caller's value. Passing the row's existing DateAdded
            // keeps its place as newest; an older value can make a different row the newest one
            // for later reads and updates.
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DateAdded", DateAdd));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Workstation", WS));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@PDFFileContent", PDFFileContent));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@PDFFileName", PDFFileName));           
            c.Open();
            cmd.ExecuteNonQuery();
            c.Close();
        }

        /// <summary>
        /// Reads the 'ListAllMatch' admin flag through a SqlConnection built from the
        /// ConnectionString app setting, not through MyDB. The result is false when the key is
        /// missing, its value does not parse, or the query throws (the exception is logged).
        /// bool.TryParse accepts "True" or "false" in any case, but "1" yields false.
        /// </summary>
        public static bool ListAllMatches()
        {
            bool bret = false;

            SqlConnection conGPR = new SqlConnection(ConfigurationManager.AppSettings["ConnectionString"]);
            conGPR.Open();
            try
            {
                System.Data.SqlClient.SqlCommand comGPR = new System.Data.SqlClient.SqlCommand();
                comGPR.Connection = conGPR;
                comGPR.CommandType = System.Data.CommandType.Text;
                comGPR.CommandText = @"SELECT * FROM [AdminSettings] WHERE [Key] = 'ListAllMatch'";
                SqlDataReader reader = comGPR.ExecuteReader();
                // Only the first matching row is read; any further rows with the same key are
                // ignored.
                if (reader.Read())
                    bool.TryParse(reader["Value"].ToString(), out bret);
                reader.Close();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }
            finally
            {
                conGPR.Close();
            }

            return bret;
        }

        /// <summary>
        /// Same lookup as ListAllMatches, but for the 'ListAllMatchOnVerifyDetails' key, with the
        /// same false defaults for a missing key, an unparseable value or a logged error.
        /// </summary>
        public static bool ListAllMatchOnVerifyDetails()
        {
            bool bret = false;

            SqlConnection conGPR = new SqlConnection(ConfigurationManager.AppSettings["ConnectionString"]);
            conGPR.Open();
            try
            {
                System.Data.SqlClient.SqlCommand comGPR = new System.Data.SqlClient.SqlCommand();
                comGPR.Connection = conGPR;
                comGPR.CommandType = System.Data.CommandType.Text;
                comGPR.CommandText = @"SELECT * FROM [AdminSettings] WHERE [Key] = 'ListAllMatchOnVerifyDetails'";
                SqlDataReader reader = comGPR.ExecuteReader();
                if (reader.Read())
                    bool.TryParse(reader["Value"].ToString(), out bret);
                reader.Close();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }
            finally
            {
                conGPR.Close();
            }

            return bret;
        }
        /// <summary>
        /// Returns the threshold for one matching type. It looks up the shape category row first,
        /// falls back to the 'Other' row, and returns 1000 if neither row exists.
        /// </summary>
        public static int get_Thresholds(string shapecategory, MatchingType matchtype, bool IsEmerald, bool isKSL81)
        {
            int res = 1000;
            System.Data.IDbConnection c = MyDB.GetSqlConnection();
            System.Data.IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = c;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = @"SELECT [ShapeCategoryName]
                                ,[MatchThresholdOne2One]
                                ,[MatchThresholdOne2Many]
                                ,[InconclusiveThresholdOne2One]
                                ,[InconclusiveThresholdOne2Many]
                                FROM [Thresholds]
                                WHERE ShapeCategoryName = @shapecategory
                                ";
            // The category is trimmed before lookup, so "Round " matches a "Round" row. A null
            // shapecategory throws NullReferenceException here.
            cmd.Parameters.Add(MyDB.GetSqlParameter("@shapecategory", shapecategory.Trim()));
            c.Open();
            IDataReader dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                // At most one of these four tests matches. A MatchingType value not listed leaves
                // res at 1000 even when a row was found.
                if (matchtype == MatchingType.One2One)
                    res = (int)dr["MatchThresholdOne2One"];
                if (matchtype == MatchingType.One2ALL)
                    res = (int)dr["MatchThresholdOne2Many"];
                if (matchtype == MatchingType.IncOne2One)
                    res = (int)dr["InconclusiveThresholdOne2One"];
                if (matchtype == MatchingType.IncOne2ALL)
                    res = (int)dr["InconclusiveThresholdOne2Many"];
            } else
            {
                // Closing this reader also closed the connection because of CloseConnection, which
                // is why c is reopened before the same command runs again. The @shapecategory
                // parameter stays attached but is not referenced by the new text.
                dr.Close();
                cmd.CommandText = @"SELECT [ShapeCategoryName] ,[MatchThresholdOne2One] ,[MatchThresholdOne2Many] ,[InconclusiveThresholdOne2One] ,[InconclusiveThresholdOne2Many]
                                FROM [Thresholds] WHERE ShapeCategoryName = 'Other'";
                c.Open();
                dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

                // If the 'Other' row is also missing, res keeps its 1000 default.
                if (dr.Read())
                {
                    if (matchtype == MatchingType.One2One)
                        res = (int)dr["MatchThresholdOne2One"];
                    if (matchtype == MatchingType.One2ALL)
                        res = (int)dr["MatchThresholdOne2Many"];
                    if (matchtype == MatchingType.IncOne2One)
                        res = (int)dr["InconclusiveThresholdOne2One"];
                    if (matchtype == MatchingType.IncOne2ALL)
                        res = (int)dr["InconclusiveThresholdOne2Many"];
                }
            }                                                              
            // Closes whichever reader is current, either the first-lookup reader or the 'Other'
            // reader, and with it the connection.
            dr.Close();
            return res;
        }

        /// <summary>
        /// Updates tblStockMst in the database reached by Config.ImportConnectionString. A
        /// non-empty VerifyDate records it as LastVerifiedDate; an empty one sets
        /// IsRegisteredInDevice to 1. Every exception is caught and discarded, so the caller gets
        /// no signal that a call failed.
        /// </summary>
        public static void UpdateEXDInventryDB(string StoneNumber, bool FendevoIn, string VerifyDate)
        {

            try
            {
                System.Data.SqlClient.SqlConnection conGPR = new System.Data.SqlClient.SqlConnection(ALRELIA.GP.Common.Config.ImportConnectionString);
                System.Data.SqlClient.SqlCommand comGPR = new System.Data.SqlClient.SqlCommand();
                comGPR.Connection = conGPR;
                comGPR.CommandType = System.Data.CommandType.Text;
                // A null VerifyDate throws NullReferenceException here, which the outer catch
                // absorbs, so no update runs.
                if (VerifyDate.Length > 0)
                {
                    comGPR.CommandText = @"UPDATE [tblStockMst]
                                   SET [LastVerifiedDate] = @LastVerifiedDate
                                 WHERE ItemCD = @ItemCD";
                    comGPR.Parameters.AddWithValue("@ItemCD", StoneNumber);
                    // DateTime.Parse uses the current culture, so a text date must match this
                    // machine's date format. Otherwise FormatException is thrown and swallowed,
                    // and no update runs.
                    comGPR.Parameters.AddWithValue("@LastVerifiedDate", DateTime.Parse(VerifyDate));
                }
                else
                {
                    // The empty-date branch only sets the registered flag and leaves
                    // LastVerifiedDate unchanged.
                    comGPR.CommandText = @"UPDATE [tblStockMst]
                                   SET [IsRegisteredInDevice] = 1
                                 WHERE ItemCD = @ItemCD";
                    comGPR.Parameters.AddWithValue("@ItemCD", StoneNumber);                    
                }
                // The inner finally closes the connection even when ExecuteNonQuery throws; the
                // exception then reaches the empty outer catch.
                conGPR.Open();
                try
                {
                    comGPR.ExecuteNonQuery();
                }
                finally
                {
                    conGPR.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
