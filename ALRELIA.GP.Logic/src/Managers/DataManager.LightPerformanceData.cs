using System;
using System.Data;
using ALRELIA.GP.gpIsiDevice;
using ALRELIA.GP.gpConfig;
using System.Drawing;
using System.IO;

namespace ALRELIA.GP.Logic.Managers
{
    public partial class DataManager
    {
        public static void update_Thresholds(string shapecategory, int matchOnetoOne, int matchOnetoMany, int inclusiveOnetoOne, int inclusiveOnetoMany)
        {
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "update [Thresholds] set"
                            + " [MatchThresholdOne2One] = @matchOnetoOne"
                            + " ,[MatchThresholdOne2Many] = @matchOnetoMany"
                            + " ,[InconclusiveThresholdOne2One] = @inclusiveOnetoOne"
                            + " ,[InconclusiveThresholdOne2Many] = @inclusiveOnetoMany"
                            + " where ShapeCategoryName = @shapecategory"
                ;
            cmd.Parameters.Add(MyDB.GetSqlParameter("@matchOnetoOne", matchOnetoOne));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@matchOnetoMany", matchOnetoMany));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@inclusiveOnetoOne", inclusiveOnetoOne));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@inclusiveOnetoMany", inclusiveOnetoMany));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@shapecategory", shapecategory));
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }
        public static string get_BarcodeGroupCode(string barcodeNum)
        {
            string groupCode = "";
            try
            {
                IDbConnection conn = MyDB.GetSqlConnection();
                IDbCommand cmd = MyDB.GetSqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"SELECT [GroupCode]
                                FROM [def_BarcodeLookup]
                                WHERE BarcodeNum = @barcodeNum
                                ";


                cmd.Parameters.Add(MyDB.GetSqlParameter("@barcodeNum", barcodeNum.Trim()));
                conn.Open();
                IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                while (dr.Read())
                {
                    groupCode = (string)dr["GroupCode"];
                }
                dr.Close();
                return groupCode;

            }
            catch
            {
                return groupCode;
            }

        }
        public static LPData getLPData(string DiamondCode)
        {
            LPData lpdata = null;

            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT top 1 "
                            + "[image]"
                            + ", [StoneNumber]"
                            + ", [ReportLab]"
                            + ", [ReportNumber]"
                            + ", [ShapeName]"
                            + ", [ShapeCategoryName]"
                            + ", [Weight]"
                            + ", [Dimension1]"
                            + ", [Dimension2]"
                            + ", [Depth] "
                + " FROM [Fendevos]"
                + " WHERE [DiamondCode] = @DiamondCode ORDER BY [DateCreated] desc";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? ""));

            conn.Open();
            IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            
            if (dr.Read())
            {
                lpdata = new LPData();
                if (dr["image"] != null && dr["image"].ToString() != "")
                {
                    byte[] imgByte = (byte[])dr["Image"];
                    lpdata.setGPImage(BitmapHelper.convertToBitmap(imgByte));
                }

                string stoneNumber = (string)dr["StoneNumber"];
                string shapeName = (string)dr["ShapeName"];
                string shapecategory = (string)dr["ShapeCategoryName"];

                string reportlab = string.IsNullOrEmpty(dr["ReportLab"].ToString()) ? "" : dr["ReportLab"].ToString();
                string reportnum = string.IsNullOrEmpty(dr["ReportNumber"].ToString()) ? "" : dr["ReportNumber"].ToString();
                string weight = string.IsNullOrEmpty(dr["Weight"].ToString()) ? "" : dr["Weight"].ToString();

                string dimension1 = string.IsNullOrEmpty(dr["Dimension1"].ToString()) ? "" : dr["Dimension1"].ToString();
                string dimension2 = string.IsNullOrEmpty(dr["Dimension2"].ToString()) ? "" : dr["Dimension2"].ToString();
                string depth = string.IsNullOrEmpty(dr["Depth"].ToString()) ? "" : dr["Depth"].ToString();

                lpdata.setStoneInfo(stoneNumber, DiamondCode, shapeName, shapecategory, reportnum, reportlab, weight, dimension1, dimension2, depth);

            }
            dr.Close();

            cmd.CommandText = "SELECT top 1 * FROM [LightPerformance] WHERE [DiamondCode] = @DiamondCode ORDER BY [DateCreated] desc";

            conn.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            if (dr.Read())
            {
                int recordId = (int)dr["RecordID"];
                int newTotalNumSpots = (int)dr["TotalNumSpots"];
                int newTotalBrightness = (int)dr["TotalBrightness"];
                decimal newRotationalSymScore = (decimal)dr["RotationalSymScore"];
                bool mounted = dr["Mounted"] != System.DBNull.Value && bool.Parse(dr["Mounted"].ToString());                                
                if (lpdata == null) lpdata = new LPData();

                lpdata.setRecordId(recordId);
                lpdata.setTotalNumSpots(newTotalNumSpots);
                lpdata.setTotalBrightness(newTotalBrightness);
                lpdata.setRotationalSymScore((double)newRotationalSymScore);
                lpdata.setMounted(mounted);       

                byte[] imgByte = (byte[])dr["ImgCENTER"];
                MemoryStream stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                Bitmap img = new Bitmap(stream);
                lpdata.setRawImage(img,0);

                imgByte = (byte[])dr["ImgTR"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 1);

                imgByte = (byte[])dr["ImgMR"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 2);

                imgByte = (byte[])dr["ImgBR"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 3);

                imgByte = (byte[])dr["ImgBC"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 4);

                imgByte = (byte[])dr["ImgBL"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 5);

                imgByte = (byte[])dr["ImgML"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 6);

                imgByte = (byte[])dr["ImgTL"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 7);

                imgByte = (byte[])dr["ImgTC"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 8);

                try
                {
                    lpdata.UpdateScales();
                }
                catch(Exception ex)
                {
                    Logging.LogException(ex);
                }
            }
            else
            {
                lpdata = null;
            }

            dr.Close();

            return lpdata;
        }

        public static LPData getLPDataParita1(string DiamondCode)
        {
            LPData lpdata = null;
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT top 1 "
                            + "[image]"
                            + ", [StoneNumber]"
                            + ", [ReportLab]"
                            + ", [ReportNumber]"
                            + ", [ShapeName]"
                            + ", [ShapeCategoryName]"
                            + ", [Weight]"
                            + ", [Dimension1]"
                            + ", [Dimension2]"
                            + ", [Depth] "
                + " FROM [Fendevos]"
                + " WHERE [DiamondCode] = @DiamondCode ORDER BY [DateCreated] desc";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? ""));

            conn.Open();
            IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                lpdata = new LPData();
                if (dr["image"] != null && dr["image"].ToString() != "")
                {
                    byte[] imgByte = (byte[])dr["Image"];
                    lpdata.setGPImage(BitmapHelper.convertToBitmap(imgByte));
                }

                string stoneNumber = (string)dr["StoneNumber"];
                string shapeName = (string)dr["ShapeName"];
                string shapecategory = (string)dr["ShapeCategoryName"];

                string reportlab = string.IsNullOrEmpty(dr["ReportLab"].ToString()) ? "" : dr["ReportLab"].ToString();
                string reportnum = string.IsNullOrEmpty(dr["ReportNumber"].ToString()) ? "" : dr["ReportNumber"].ToString();
                string weight = string.IsNullOrEmpty(dr["Weight"].ToString()) ? "" : dr["Weight"].ToString();

                string dimension1 = string.IsNullOrEmpty(dr["Dimension1"].ToString()) ? "" : dr["Dimension1"].ToString();
                string dimension2 = string.IsNullOrEmpty(dr["Dimension2"].ToString()) ? "" : dr["Dimension2"].ToString();
                string depth = string.IsNullOrEmpty(dr["Depth"].ToString()) ? "" : dr["Depth"].ToString();

                lpdata.setStoneInfo(stoneNumber, DiamondCode, shapeName, shapecategory, reportnum, reportlab, weight, dimension1, dimension2, depth);

            }
            dr.Close();

            cmd.CommandText = "SELECT top 1 * FROM [LightPerformance] WHERE [DiamondCode] = @DiamondCode";

            conn.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            if (dr.Read())
            {
                int recordId = (int)dr["RecordID"];
                int newTotalNumSpots = (int)dr["TotalNumSpots"];
                int newTotalBrightness = (int)dr["TotalBrightness"];
                decimal newRotationalSymScore = (decimal)dr["RotationalSymScore"];
                bool mounted = dr["Mounted"] != System.DBNull.Value && bool.Parse(dr["Mounted"].ToString());
                if (lpdata == null) lpdata = new LPData();

                lpdata.setRecordId(recordId);
                lpdata.setTotalNumSpots(newTotalNumSpots);
                lpdata.setTotalBrightness(newTotalBrightness);
                lpdata.setRotationalSymScore((double)newRotationalSymScore);
                lpdata.setMounted(mounted);

                byte[] imgByte = (byte[])dr["ImgCENTER"];
                MemoryStream stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                Bitmap img = new Bitmap(stream);
                lpdata.setRawImage(img, 0);

                imgByte = (byte[])dr["ImgTR"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 1);

                imgByte = (byte[])dr["ImgMR"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 2);

                imgByte = (byte[])dr["ImgBR"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 3);

                imgByte = (byte[])dr["ImgBC"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 4);

                imgByte = (byte[])dr["ImgBL"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 5);

                imgByte = (byte[])dr["ImgML"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 6);

                imgByte = (byte[])dr["ImgTL"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 7);

                imgByte = (byte[])dr["ImgTC"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 8);

                try
                {
                    lpdata.UpdateScales();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex);
                }
            }
            else
            {
                lpdata = null;
            }

            dr.Close();

            return lpdata;
        }

        public static LPData getLPDataParita(string DiamondCode)
        {
            LPData lpdata = null;

            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT top 1 "
                            + "[image]"
                            + ", [StoneNumber]"
                            + ", [ReportLab]"
                            + ", [ReportNumber]"
                            + ", [ShapeName]"
                            + ", [ShapeCategoryName]"
                            + ", [Weight]"
                            + ", [Dimension1]"
                            + ", [Dimension2]"
                            + ", [Depth] "
                + " FROM [Fendevos]"
                + " WHERE [DiamondCode] = @DiamondCode ORDER BY [DateCreated] desc";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? ""));

            conn.Open();
            IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            if (dr.Read())
            {
                lpdata = new LPData();
                if (dr["image"] != null && dr["image"].ToString() != "")
                {
                    byte[] imgByte = (byte[])dr["Image"];
                    lpdata.setGPImage(BitmapHelper.convertToBitmap(imgByte));
                }

                string stoneNumber = (string)dr["StoneNumber"];
                string shapeName = (string)dr["ShapeName"];
                string shapecategory = (string)dr["ShapeCategoryName"];

                string reportlab = string.IsNullOrEmpty(dr["ReportLab"].ToString()) ? "" : dr["ReportLab"].ToString();
                string reportnum = string.IsNullOrEmpty(dr["ReportNumber"].ToString()) ? "" : dr["ReportNumber"].ToString();
                string weight = string.IsNullOrEmpty(dr["Weight"].ToString()) ? "" : dr["Weight"].ToString();

                string dimension1 = string.IsNullOrEmpty(dr["Dimension1"].ToString()) ? "" : dr["Dimension1"].ToString();
                string dimension2 = string.IsNullOrEmpty(dr["Dimension2"].ToString()) ? "" : dr["Dimension2"].ToString();
                string depth = string.IsNullOrEmpty(dr["Depth"].ToString()) ? "" : dr["Depth"].ToString();

                lpdata.setStoneInfo(stoneNumber, DiamondCode, shapeName, shapecategory, reportnum, reportlab, weight, dimension1, dimension2, depth);

            }
            dr.Close();

            cmd.CommandText = "SELECT top 1 * FROM [LightPerformance] WHERE [DiamondCode] = @DiamondCode ORDER BY [RecordID]";

            conn.Open();
            dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            if (dr.Read())
            {
                int recordId = (int)dr["RecordID"];
                int newTotalNumSpots = (int)dr["TotalNumSpots"];
                int newTotalBrightness = (int)dr["TotalBrightness"];
                decimal newRotationalSymScore = (decimal)dr["RotationalSymScore"];
                bool mounted = dr["Mounted"] != System.DBNull.Value && bool.Parse(dr["Mounted"].ToString());
                if (lpdata == null) lpdata = new LPData();

                lpdata.setRecordId(recordId);
                lpdata.setMounted(mounted);

                byte[] imgByte = (byte[])dr["ImgCENTER"];
                MemoryStream stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                Bitmap img = new Bitmap(stream);
                lpdata.setRawImage(img, 0);

                imgByte = (byte[])dr["ImgTR"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 1);

                imgByte = (byte[])dr["ImgMR"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 2);

                imgByte = (byte[])dr["ImgBR"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 3);

                imgByte = (byte[])dr["ImgBC"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 4);

                imgByte = (byte[])dr["ImgBL"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 5);

                imgByte = (byte[])dr["ImgML"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 6);

                imgByte = (byte[])dr["ImgTL"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 7);

                imgByte = (byte[])dr["ImgTC"];
                stream = new MemoryStream(imgByte, 54, imgByte.Length - 54);
                img = new Bitmap(stream);
                lpdata.setRawImage(img, 8);
                
            }
            else
            {
                lpdata = null;
            }

            dr.Close();

            return lpdata;
        }

        public static string UpdateScalesParita(int TotalNumSpots, int TotalBrightness, double RotationalSymScore, string ShapeCatName, double Weight)
        {
            bool mounted = false;

            string newRotationalSymScoreScale = "";
            string newnewTotalNumSpotsScale = "";
            string newnewTotalBrightnessScale = "";

            double newRotationalSymScoreEX = 0.0;
            double newRotationalSymScoreVG = 0.0;
            double newRotationalSymScoreG = 0.0;

            double newTotalNumSpotsEX = 0.0;
            double newTotalNumSpotsVG = 0.0;
            double newTotalNumSpotsG = 0.0;

            double newTotalBrightnessEX = 0.0;
            double newTotalBrightnessVG = 0.0;
            double newTotalBrightnessG = 0.0;


            if (ShapeCatName.ToUpper() == "ROUND")
            {
                newRotationalSymScoreEX = Settings.LP_Optical_Symmetry_Round_EX;
                newRotationalSymScoreVG = Settings.LP_Optical_Symmetry_Round_VG;
                newRotationalSymScoreG = Settings.LP_Optical_Symmetry_Round_G;

                newTotalNumSpotsEX = Settings.LP_Light_Return_Round_EX;
                newTotalNumSpotsVG = Settings.LP_Light_Return_Round_VG;
                newTotalNumSpotsG = Settings.LP_Light_Return_Round_G;

                newTotalBrightnessEX = Settings.LP_Scintillation_Round_EX;
                newTotalBrightnessVG = Settings.LP_Scintillation_Round_VG;
                newTotalBrightnessG = Settings.LP_Scintillation_Round_G;
            }
            else if (ShapeCatName.ToUpper() == "PRINCESS")
            {
                newRotationalSymScoreEX = Settings.LP_Optical_Symmetry_Fancy_EX;
                newRotationalSymScoreVG = Settings.LP_Optical_Symmetry_Fancy_VG;
                newRotationalSymScoreG = Settings.LP_Optical_Symmetry_Fancy_G;

                newTotalNumSpotsEX = Settings.LP_Light_Return_Fancy_EX;
                newTotalNumSpotsVG = Settings.LP_Light_Return_Fancy_VG;
                newTotalNumSpotsG = Settings.LP_Light_Return_Fancy_G;

                newTotalBrightnessEX = Settings.LP_Scintillation_Fancy_EX;
                newTotalBrightnessVG = Settings.LP_Scintillation_Fancy_VG;
                newTotalBrightnessG = Settings.LP_Scintillation_Fancy_G;
            } 
            else if (ShapeCatName.ToUpper() == "CUSHION")
            {
                newRotationalSymScoreEX = Settings.LP_Optical_Symmetry_Fancy2_EX;
                newRotationalSymScoreVG = Settings.LP_Optical_Symmetry_Fancy2_VG;
                newRotationalSymScoreG = Settings.LP_Optical_Symmetry_Fancy2_G;

                newTotalNumSpotsEX = Settings.LP_Light_Return_Fancy2_EX;
                newTotalNumSpotsVG = Settings.LP_Light_Return_Fancy2_VG;
                newTotalNumSpotsG = Settings.LP_Light_Return_Fancy2_G;

                newTotalBrightnessEX = Settings.LP_Scintillation_Fancy2_EX;
                newTotalBrightnessVG = Settings.LP_Scintillation_Fancy2_VG;
                newTotalBrightnessG = Settings.LP_Scintillation_Fancy2_G;
            } 
            else
            {
                newRotationalSymScoreEX = Settings.LP_Optical_Symmetry_Fancy3_EX;
                newRotationalSymScoreVG = Settings.LP_Optical_Symmetry_Fancy3_VG;
                newRotationalSymScoreG = Settings.LP_Optical_Symmetry_Fancy3_G;

                newTotalNumSpotsEX = Settings.LP_Light_Return_Fancy3_EX;
                newTotalNumSpotsVG = Settings.LP_Light_Return_Fancy3_VG;
                newTotalNumSpotsG = Settings.LP_Light_Return_Fancy3_G;

                newTotalBrightnessEX = Settings.LP_Scintillation_Fancy3_EX;
                newTotalBrightnessVG = Settings.LP_Scintillation_Fancy3_VG;
                newTotalBrightnessG = Settings.LP_Scintillation_Fancy3_G;
            }

            

            if (mounted ||(Weight >= 2.00 && Weight < 4))
            {
                newRotationalSymScoreEX *= Settings.MountedAdjustmentFactor;
                newRotationalSymScoreVG *= Settings.MountedAdjustmentFactor;
                newRotationalSymScoreG *= Settings.MountedAdjustmentFactor;
                
                newTotalNumSpotsEX *= Settings.MountedAdjustmentFactor;
                newTotalNumSpotsVG *= Settings.MountedAdjustmentFactor;
                newTotalNumSpotsG *= Settings.MountedAdjustmentFactor;

                newTotalBrightnessEX *= Settings.MountedAdjustmentFactor;
                newTotalBrightnessVG *= Settings.MountedAdjustmentFactor;
                newTotalBrightnessG *= Settings.MountedAdjustmentFactor;
            }
            else if (Weight >= 4 && Weight < 6)
            {
                newRotationalSymScoreEX *= 0.82;
                newRotationalSymScoreVG *= 0.82;
                newRotationalSymScoreG *= 0.82;

                newTotalNumSpotsEX *= 0.82;
                newTotalNumSpotsVG *= 0.82;
                newTotalNumSpotsG *= 0.82;

                newTotalBrightnessEX *= 0.82;
                newTotalBrightnessVG *= 0.82;
                newTotalBrightnessG *= 0.82;
            }
            else if (Weight >= 6 && Weight < 8)
            {
                newRotationalSymScoreEX *= 0.74;
                newRotationalSymScoreVG *= 0.74;
                newRotationalSymScoreG *= 0.74;

                newTotalNumSpotsEX *= 0.74;
                newTotalNumSpotsVG *= 0.74;
                newTotalNumSpotsG *= 0.74;

                newTotalBrightnessEX *= 0.74;
                newTotalBrightnessVG *= 0.74;
                newTotalBrightnessG *= 0.74;
            }
            else if (Weight >= 8 && Weight < 10)
            {
                newRotationalSymScoreEX *= 0.66;
                newRotationalSymScoreVG *= 0.66;
                newRotationalSymScoreG *= 0.66;

                newTotalNumSpotsEX *= 0.66;
                newTotalNumSpotsVG *= 0.66;
                newTotalNumSpotsG *= 0.66;

                newTotalBrightnessEX *= 0.66;
                newTotalBrightnessVG *= 0.66;
                newTotalBrightnessG *= 0.66;
            }
            else if (Weight >= 10 && Weight < 15)
            {
                newRotationalSymScoreEX *= 0.58;
                newRotationalSymScoreVG *= 0.58;
                newRotationalSymScoreG *= 0.58;

                newTotalNumSpotsEX *= 0.58;
                newTotalNumSpotsVG *= 0.58;
                newTotalNumSpotsG *= 0.58;

                newTotalBrightnessEX *= 0.58;
                newTotalBrightnessVG *= 0.58;
                newTotalBrightnessG *= 0.58;
            }
            else if (Weight >= 15)
            {
                newRotationalSymScoreEX *= 0.50;
                newRotationalSymScoreVG *= 0.50;
                newRotationalSymScoreG *= 0.50;

                newTotalNumSpotsEX *= 0.50;
                newTotalNumSpotsVG *= 0.50;
                newTotalNumSpotsG *= 0.50;

                newTotalBrightnessEX *= 0.50;
                newTotalBrightnessVG *= 0.50;
                newTotalBrightnessG *= 0.50;
            }

            if (RotationalSymScore >= newRotationalSymScoreEX)newRotationalSymScoreScale = "EXCELLENT"; else if (RotationalSymScore >= newRotationalSymScoreVG)  newRotationalSymScoreScale = "VERY GOOD"; else if (RotationalSymScore >= newRotationalSymScoreG) newRotationalSymScoreScale = "GOOD"; else newRotationalSymScoreScale = "FAIR";
            if (TotalNumSpots >= newTotalNumSpotsEX) newnewTotalNumSpotsScale = "EXCELLENT"; else if (TotalNumSpots >= newTotalNumSpotsVG) newnewTotalNumSpotsScale = "VERY GOOD"; else if (TotalNumSpots >= newTotalNumSpotsG) newnewTotalNumSpotsScale = "GOOD"; else newnewTotalNumSpotsScale = "FAIR";
            if (TotalBrightness >= newTotalBrightnessEX) newnewTotalBrightnessScale = "EXCELLENT"; else if (TotalBrightness >= newTotalBrightnessVG) newnewTotalBrightnessScale = "VERY GOOD"; else if (TotalBrightness >= newTotalBrightnessG) newnewTotalBrightnessScale = "GOOD"; else newnewTotalBrightnessScale = "FAIR" ;

            return newRotationalSymScoreScale + "^" + newnewTotalNumSpotsScale + "^" + newnewTotalBrightnessScale;
        }

        public static string get_Color_Clarity(string DiamondCode)
        {
            string Color_Clarity = "";
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            try
            {
                cmd = MyDB.GetSqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"SELECT [Color]
                                          ,[Clarity]
                                    FROM [Fendevos]           
                                    WHERE [DiamondCode] = @DiamondCode";
                cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode ?? ""));


                conn.Open();
                IDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                if (dr.Read())
                {
                    string color = dr["Color"] == System.DBNull.Value ? "" : dr["Color"].ToString().Trim();
                    string clarity = dr["Clarity"] == System.DBNull.Value ?  "":dr["Clarity"].ToString().Trim();
                    Color_Clarity=color+";"+clarity;
                    
                }
                dr.Close();
            }
            catch(Exception)
            {
                Color_Clarity = ";";
            }
            return Color_Clarity;
        }
    }

}
