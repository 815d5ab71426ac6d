#region

using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ALRELIA.GP.Common;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Logic.Entities;

#endregion

namespace ALRELIA.GP.Logic.Managers
{
	/// <summary>
	/// Data Managerment:
	/// After Capturing Fingerprint, Enrolling, Matching, Searching, See if we need to do More intelligence, then save the values to the DB, Update the DB Records, Delete Database Records, do lookups against database.
	/// </summary>
	public partial class DataManager
	{
		/// <summary>
		/// Returns the GP info for a particular stone number
		/// </summary>
		/// <param name="stoneNumber"></param>
		/// <returns></returns>
		public static GPRecord GetGPRecord(string stoneNumber)
		{
			GPRecord result = null;
			IDataReader results = null;
			try
			{
				IDbConnection cnn = MyDB.GetSqlConnection();
				IDbCommand cmd = MyDB.GetSqlCommand();
				cmd.Connection = cnn;
				cmd.CommandType = CommandType.Text;
				if (Config.LocationCode == "AGA3")
				{
					cmd.CommandText = @"
                SELECT top 1
					    v.[VerifyResult]
                        ,v.[VerifiedOn], S.ShapeMapping 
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
                    ,g.LotNumber
                    ,g.[DateCreated]
                    ,g.PolishedDate
                 FROM [Fendevos] g
                left join [Verifications] v on v.[StoneNumber] = g.[StoneNumber]
                left join Shapes as S on S.ShapeName = G.ShapeName
                where (g.[StoneNumber] = @StoneNumber or g.[Comments] = @StoneNumber)  order by VerificationID desc ";
				}
				else
				{

					cmd.CommandText = @"SELECT top 1 v.[VerifyResult] ,v.[VerifiedOn] , S.ShapeMapping ,g.[DiamondCode] ,g.[LocationCode] ,g.[ShapeName] 
                    ,g.[ShapeCategoryName] ,g.[Weight] ,g.[Dimension1] ,g.[Dimension2] ,g.[Depth] ,g.[Image] ,isnull(g.[RegisteredOn],g.[DateCreated]) as DateRegistered
                    ,isnull(g.[DateModified],g.[DateCreated]) as DateModified ,g.[Comments]  ,g.[LostOrStolen] ,g.[TotalPix] ,g.[NbNeurons] 
                    ,g.[NbDistinct] ,g.[DistinctRays] ,g.[DistinctShadows] ,g.[NbBlocks8] ,g.[DistinctAngles] ,g.[Image2] ,g.[TotalPix2]
                    ,g.[NbNeurons2] ,g.[NbDistinct2] ,g.[DistinctRays2] ,g.[DistinctShadows2] ,g.[NbBlocks82] ,g.[DistinctAngles2]
                    ,g.[LaserLevel] , isnull(g.ReportNumber,'') as [CertNumber]    , isnull(g.ReportLab,'') as [ReportLab] ,g.[RoughId]
                    ,g.[RoughWeight] ,g.LotNumber ,g.[DateCreated], g.PolishedDate
                    FROM [Fendevos] g
                    left join [Verifications] v on v.[StoneNumber] = g.[StoneNumber]
                    left join Shapes as S on S.ShapeName = G.ShapeName
                    where g.[StoneNumber] = @StoneNumber order by VerificationID desc";
				}

				cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));

				cnn.Open();
				results = cmd.ExecuteReader(CommandBehavior.CloseConnection);

				if (results.Read())
				{
					//create a new GPRecord object to hold the result
					result = new GPRecord();
					result.powerlevel = results["LaserLevel"].Equals(DBNull.Value) ? 0 : (int)results["LaserLevel"];
					//bind to the GPRecord object
					result.StoneNumber = stoneNumber;
					result.DiamondCode = (string)results["DiamondCode"];
					result.ReportLab = string.IsNullOrEmpty(results["ReportLab"].ToString()) ? "" : results["ReportLab"].ToString();
					result.CertNo = string.IsNullOrEmpty(results["CertNumber"].ToString()) ? "" : results["CertNumber"].ToString();
					if (result.CertNo == "0") result.CertNo = "";
					result.LotNumber = results["LotNumber"].Equals(DBNull.Value) ? null : (string)results["LotNumber"];
					result.RoughID = results["RoughID"].Equals(DBNull.Value) ? null : (string)results["RoughID"];
					result.RoughWeight = results["RoughWeight"].Equals(DBNull.Value) ? (decimal)0.0 : (decimal)results["RoughWeight"];
					result.LocationCode = (string)results["LocationCode"];
					result.ShapeName = (string)results["ShapeName"];
					result.ShapeCatName = (string)results["ShapeCategoryName"];
					result.ShapeMapping = results["ShapeMapping"] == DBNull.Value ? "" : results["ShapeMapping"].ToString();
					result.Weight = (decimal)results["Weight"];
					result.Dimension1 = (decimal)results["Dimension1"];
					result.Dimension2 = (decimal)results["Dimension2"];
					result.Depth = (decimal)results["Depth"];
					result.DateRegistered = (DateTime)results["DateRegistered"];
					result.DateModified = (DateTime)results["DateModified"];
					result.Comments = results["Comments"].Equals(DBNull.Value) ? "" : (string)results["Comments"];
					result.LostStolen = (bool)results["LostOrStolen"];
					result.DateCreated = DateTime.Parse(results["DateCreated"].ToString());
					if (results["Image"] != null && results["Image"].ToString() != "")
					{
						try
						{
							byte[] imageBytes = (byte[])results["Image"];
							result.GpImage = BitmapHelper.convertToBitmap(imageBytes);
						}
						catch (Exception ex)
						{
							result.GpImage = null;
						}
					}

					result.DistinctRays = results["DistinctRays"].Equals(DBNull.Value) ? null : (byte[])results["DistinctRays"];
					result.DistinctShadows = results["DistinctShadows"].Equals(DBNull.Value) ? null : (byte[])results["DistinctShadows"];
					result.NbNeurons = results["NbNeurons"].Equals(DBNull.Value) ? 0 : (int)results["NbNeurons"];
					result.NbBlocks8 = results["NbBlocks8"].Equals(DBNull.Value) ? 0 : (int)results["NbBlocks8"];
					result.NbDistinct = results["NbDistinct"].Equals(DBNull.Value) ? 0 : (int)results["NbDistinct"];
					result.DistinctAngles = results["DistinctAngles"].Equals(DBNull.Value) ? null : (byte[])results["DistinctAngles"];
					result.polishedDate = results["PolishedDate"].Equals(DBNull.Value) ? ("") : DateTime.Parse(results["PolishedDate"].ToString()).ToShortDateString();
					if ((results["Image2"] != null) && (results["Image2"].ToString() != ""))
					{
						byte[] imageBytes = (byte[])results["Image2"];
						result.GpImage2 = BitmapHelper.convertToBitmap(imageBytes);
						result.DistinctRays2 = results["DistinctRays2"].Equals(DBNull.Value) ? null : (byte[])results["DistinctRays2"];
						result.DistinctShadows2 = results["DistinctShadows2"].Equals(DBNull.Value) ? null : (byte[])results["DistinctShadows2"];
						result.NbNeurons2 = results["NbNeurons2"].Equals(DBNull.Value) ? 0 : (int)results["NbNeurons2"];
						result.NbBlocks82 = results["NbBlocks82"].Equals(DBNull.Value) ? 0 : (int)results["NbBlocks82"];
						result.NbDistinct2 = results["NbDistinct2"].Equals(DBNull.Value) ? 0 : (int)results["NbDistinct2"];
						result.DistinctAngles2 = results["DistinctAngles2"].Equals(DBNull.Value) ? null : (byte[])results["DistinctAngles2"];
					}

					result.VerifyResult = (results["VerifyResult"].Equals(DBNull.Value) ? null : (string)results["VerifyResult"]);
					result.VerifiedOn = results["VerifiedOn"].Equals(DBNull.Value) ? null : DateTime.Parse(results["VerifiedOn"].ToString()).ToShortDateString();
					results.Close();
				}
				else if (Config.LocationCode == "NY02")
				{
					results.Close();
					string prev_stone = GetPreviousStoneNumber(stoneNumber);
					if (prev_stone.Length > 0)
					{
						cmd.Parameters.Clear();
						cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", prev_stone));

						cnn.Open();
						results = cmd.ExecuteReader(CommandBehavior.CloseConnection);

						if (results.Read())
						{
							//create a new GPRecord object to hold the result
							result = new GPRecord();
							result.powerlevel = results["LaserLevel"].Equals(DBNull.Value) ? 0 : (int)results["LaserLevel"];
							//bind to the GPRecord object
							result.StoneNumber = prev_stone;
							result.DiamondCode = (string)results["DiamondCode"];
							result.ReportLab = string.IsNullOrEmpty(results["ReportLab"].ToString()) ? "" : results["ReportLab"].ToString();
							result.CertNo = string.IsNullOrEmpty(results["CertNumber"].ToString()) ? "" : results["CertNumber"].ToString();
							if (result.CertNo == "0") result.CertNo = "";
							result.LotNumber = results["LotNumber"].Equals(DBNull.Value) ? null : (string)results["LotNumber"];
							result.RoughID = results["RoughID"].Equals(DBNull.Value) ? null : (string)results["RoughID"];
							result.RoughWeight = results["RoughWeight"].Equals(DBNull.Value) ? (decimal)0.0 : (decimal)results["RoughWeight"];
							result.LocationCode = (string)results["LocationCode"];
							result.ShapeName = (string)results["ShapeName"];
							result.ShapeCatName = (string)results["ShapeCategoryName"];
							result.Weight = (decimal)results["Weight"];
							result.Dimension1 = (decimal)results["Dimension1"];
							result.Dimension2 = (decimal)results["Dimension2"];
							result.Depth = (decimal)results["Depth"];
							result.DateRegistered = (DateTime)results["DateRegistered"];
							result.DateModified = (DateTime)results["DateModified"];
							result.Comments = results["Comments"].Equals(DBNull.Value) ? "" : (string)results["Comments"];
							result.LostStolen = (bool)results["LostOrStolen"];
							result.DateCreated = DateTime.Parse(results["DateCreated"].ToString());
							if (results["Image"] != null && results["Image"].ToString() != "")
							{
								byte[] imageBytes = (byte[])results["Image"];
								result.GpImage = BitmapHelper.convertToBitmap(imageBytes);
							}

							result.DistinctRays = results["DistinctRays"].Equals(DBNull.Value) ? null : (byte[])results["DistinctRays"];
							result.DistinctShadows = results["DistinctShadows"].Equals(DBNull.Value) ? null : (byte[])results["DistinctShadows"];
							result.NbNeurons = results["NbNeurons"].Equals(DBNull.Value) ? 0 : (int)results["NbNeurons"];
							result.NbBlocks8 = results["NbBlocks8"].Equals(DBNull.Value) ? 0 : (int)results["NbBlocks8"];
							result.NbDistinct = results["NbDistinct"].Equals(DBNull.Value) ? 0 : (int)results["NbDistinct"];
							result.DistinctAngles = results["DistinctAngles"].Equals(DBNull.Value) ? null : (byte[])results["DistinctAngles"];
							result.polishedDate = results["PolishedDate"].Equals(DBNull.Value) ? ("") : DateTime.Parse(results["PolishedDate"].ToString()).ToShortDateString();
							if ((results["Image2"] != null) && (results["Image2"].ToString() != ""))
							{
								byte[] imageBytes = (byte[])results["Image2"];
								result.GpImage2 = BitmapHelper.convertToBitmap(imageBytes);
								result.DistinctRays2 = results["DistinctRays2"].Equals(DBNull.Value) ? null : (byte[])results["DistinctRays2"];
								result.DistinctShadows2 = results["DistinctShadows2"].Equals(DBNull.Value) ? null : (byte[])results["DistinctShadows2"];
								result.NbNeurons2 = results["NbNeurons2"].Equals(DBNull.Value) ? 0 : (int)results["NbNeurons2"];
								result.NbBlocks82 = results["NbBlocks82"].Equals(DBNull.Value) ? 0 : (int)results["NbBlocks82"];
								result.NbDistinct2 = results["NbDistinct2"].Equals(DBNull.Value) ? 0 : (int)results["NbDistinct2"];
								result.DistinctAngles2 = results["DistinctAngles2"].Equals(DBNull.Value) ? null : (byte[])results["DistinctAngles2"];
							}

							result.VerifyResult = (results["VerifyResult"].Equals(DBNull.Value) ? null : (string)results["VerifyResult"]);
							result.VerifiedOn = (results["VerifiedOn"].Equals(DBNull.Value) ? "" : DateTime.Parse(results["VerifiedOn"].ToString()).ToShortDateString());
						}
						results.Close();
					}
				}
				else
				{
					results.Close();
				}
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				MessageBox.Show(
					"The record could not be loaded. This may be due to a temporary network issue. Please try again. \n" +
					ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				if (results != null) results.Close();
			}
			return result;
		}

		/// <summary>
		/// Returns the Diamond Id info for a particular stone number
		/// </summary>
		/// <param name="stoneNumber"></param>
		/// <returns></returns>
		public static string GetGPID(string stoneNumber)
		{
			string result = "";
			IDbConnection cnn = MyDB.GetSqlConnection();
			IDbCommand cmd = MyDB.GetSqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = @"
            SELECT top 1
					[DiamondCode]
             FROM [Fendevos] 
            where [StoneNumber] = @StoneNumber 
            ";

			cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));

			cnn.Open();
			try
			{
				IDataReader results = cmd.ExecuteReader(CommandBehavior.CloseConnection);

				if (results.Read())
				{
					result = results["DiamondCode"].ToString();
				}
				results.Close();
			}
			finally
			{
				cnn.Close();
			}
			return result;
		}

		/// <summary>
		/// Returns the GP info for a particular diamond code
		/// </summary>
		/// <param name="DiamondCode"></param>
		/// <returns></returns>
		public static GPRecord GetGPRecord_by_diamondID(string DiamondCode)
		{
			GPRecord result = null;

			IDbConnection cnn = MyDB.GetSqlConnection();
			IDbCommand cmd = MyDB.GetSqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.Text;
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

			cnn.Open();
			try
			{
				IDataReader results = cmd.ExecuteReader(CommandBehavior.CloseConnection);

				//create a new GPRecord object to hold the result
				if (results.Read())
				{
					result = new GPRecord();
					result.powerlevel = results["LaserLevel"].Equals(DBNull.Value) ? 0 : (int)results["LaserLevel"];
					//bind to the GPRecord object
					result.StoneNumber = (string)results["StoneNumber"];
					result.DiamondCode = (string)results["DiamondCode"];
					result.ReportLab = string.IsNullOrEmpty(results["ReportLab"].ToString()) ? "" : results["ReportLab"].ToString();
					result.CertNo = string.IsNullOrEmpty(results["CertNumber"].ToString()) ? "" : results["CertNumber"].ToString();
					if (result.CertNo == "0") result.CertNo = "";
					result.LotNumber = results["LotNumber"].Equals(DBNull.Value) ? null : (string)results["LotNumber"];
					result.RoughID = results["RoughID"].Equals(DBNull.Value) ? null : (string)results["RoughID"];
					result.RoughWeight = results["RoughWeight"].Equals(DBNull.Value) ? (decimal)0.0 : (decimal)results["RoughWeight"];
					result.LocationCode = (string)results["LocationCode"];
					result.ShapeName = (string)results["ShapeName"];
					result.ShapeCatName = (string)results["ShapeCategoryName"];
					result.Weight = (decimal)results["Weight"];
					result.Dimension1 = (decimal)results["Dimension1"];
					result.Dimension2 = (decimal)results["Dimension2"];
					result.Depth = (decimal)results["Depth"];
					result.DateRegistered = (DateTime)results["DateRegistered"];
					result.DateModified = (DateTime)results["DateModified"];
					result.Comments = results["Comments"].Equals(DBNull.Value) ? "" : (string)results["Comments"];
					result.LostStolen = (bool)results["LostOrStolen"];
					result.DateCreated = (DateTime)results["DateCreated"];
					if (results["Image"] != null && results["Image"].ToString() != "")
					{
						byte[] imageBytes = (byte[])results["Image"];
						result.GpImage = BitmapHelper.convertToBitmap(imageBytes);
					}
					result.DistinctRays = results["DistinctRays"].Equals(DBNull.Value) ? null : (byte[])results["DistinctRays"];
					result.DistinctShadows = results["DistinctShadows"].Equals(DBNull.Value) ? null : (byte[])results["DistinctShadows"];
					result.NbNeurons = results["NbNeurons"].Equals(DBNull.Value) ? 0 : (int)results["NbNeurons"];
					result.NbBlocks8 = results["NbBlocks8"].Equals(DBNull.Value) ? 0 : (int)results["NbBlocks8"];
					result.NbDistinct = results["NbDistinct"].Equals(DBNull.Value) ? 0 : (int)results["NbDistinct"];
					result.DistinctAngles = results["DistinctAngles"].Equals(DBNull.Value) ? null : (byte[])results["DistinctAngles"];
					if ((results["Image2"] != null) && (results["Image2"].ToString() != ""))
					{
						byte[] imageBytes = (byte[])results["Image2"];
						result.GpImage2 = BitmapHelper.convertToBitmap(imageBytes);
						result.DistinctRays2 = results["DistinctRays2"].Equals(DBNull.Value) ? null : (byte[])results["DistinctRays2"];
						result.DistinctShadows2 = results["DistinctShadows2"].Equals(DBNull.Value) ? null : (byte[])results["DistinctShadows2"];
						result.NbNeurons2 = results["NbNeurons2"].Equals(DBNull.Value) ? 0 : (int)results["NbNeurons2"];
						result.NbBlocks82 = results["NbBlocks82"].Equals(DBNull.Value) ? 0 : (int)results["NbBlocks82"];
						result.NbDistinct2 = results["NbDistinct2"].Equals(DBNull.Value) ? 0 : (int)results["NbDistinct2"];
						result.DistinctAngles2 = results["DistinctAngles2"].Equals(DBNull.Value) ? null : (byte[])results["DistinctAngles2"];
					}

					result.VerifyResult = (results["VerifyResult"].Equals(DBNull.Value) ? null : (string)results["VerifyResult"]);
				}
				results.Close();
			}
			finally
			{
				cnn.Close();
			}
			return result;
		}


	}
}
