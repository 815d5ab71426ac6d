/*
 * Loads a stone's record from the Fendevos table and maps the row into a GPRecord, including shape
 * details, report data, the latest joined verification and up to two captured images with their
 * feature arrays. Each lookup follows the same path: it builds a text command from MyDB, binds one
 * parameter, opens the connection and runs a reader with CommandBehavior.CloseConnection, so
 * closing the reader also closes the connection. GetGPRecord picks its query by
 * Config.LocationCode. For NY02, when nothing matches, it retries once with the number from
 * GetPreviousStoneNumber. GetGPRecord reports failures in a message box, while GetGPID and
 * GetGPRecord_by_diamondID let exceptions reach the caller.
 */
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
			// Stays null unless a row is read, so callers get null both when no stone matches and
			// when the query fails before a record is created.
			GPRecord result = null;
			// Declared outside the try so the finally block can close a reader that is still open
			// when mapping throws.
			IDataReader reader = null;
			try
			{
				IDbConnection cnn = MyDB.GetSqlConnection();
				IDbCommand cmd = MyDB.GetSqlCommand();
				cmd.Connection = cnn;
				cmd.CommandType = CommandType.Text;
				// For AGA3 a row also matches when its Comments column equals the given value, so
				// a stone can be found by the value stored in Comments as well as by its
				// StoneNumber.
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

					// Other locations match on StoneNumber only. Both query texts select the same
					// columns in the same order, so the mapping code below serves either branch.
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

				// The stone number is bound as a parameter rather than joined into the SQL text,
				// and the NY02 retry rebinds this same parameter name.
				cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", stoneNumber));

				cnn.Open();
				// CloseConnection ties the connection's life to the reader, which is why the NY02
				// branch must call cnn.Open again before it runs a second reader.
				reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);

				// Only the first row is used. With top 1 and the descending VerificationID order,
				// this is the row joined to the stone's highest-numbered verification. A stone
				// with no verifications yields DBNull for VerifyResult and VerifiedOn.
				if (reader.Read())
				{
					//create a new GPRecord object to hold the result
					result = new GPRecord();
					// A null LaserLevel becomes 0.
					result.powerlevel = reader["LaserLevel"].Equals(DBNull.Value) ? 0 : (int)reader["LaserLevel"];
					//bind to the GPRecord object
					result.StoneNumber = stoneNumber;
					// DiamondCode, LocationCode, the shape names, the measurements and
					// LostOrStolen are cast directly, so a DBNull in any of them throws and
					// control goes to the catch below. By then result already holds a partly
					// filled record, and that record is what the method returns.
					result.DiamondCode = (string)reader["DiamondCode"];
					// The SQL isnull already turns a missing ReportNumber or ReportLab into an
					// empty string, so these values arrive as strings.
					result.ReportLab = string.IsNullOrEmpty(reader["ReportLab"].ToString()) ? "" : reader["ReportLab"].ToString();
					result.CertNo = string.IsNullOrEmpty(reader["CertNumber"].ToString()) ? "" : reader["CertNumber"].ToString();
					// A certificate number stored as "0" is treated as no certificate and becomes
					// an empty string.
					if (result.CertNo == "0") result.CertNo = "";
					result.LotNumber = reader["LotNumber"].Equals(DBNull.Value) ? null : (string)reader["LotNumber"];
					result.RoughID = reader["RoughID"].Equals(DBNull.Value) ? null : (string)reader["RoughID"];
					// A null RoughWeight becomes 0. LotNumber and RoughID stay null when missing.
					result.RoughWeight = reader["RoughWeight"].Equals(DBNull.Value) ? (decimal)0.0 : (decimal)reader["RoughWeight"];
					result.LocationCode = (string)reader["LocationCode"];
					result.ShapeName = (string)reader["ShapeName"];
					result.ShapeCatName = (string)reader["ShapeCategoryName"];
					// ShapeMapping comes from the left join on Shapes, so a ShapeName with no
					// Shapes row gives DBNull, which is mapped to an empty string.
					result.ShapeMapping = reader["ShapeMapping"] == DBNull.Value ? "" : reader["ShapeMapping"].ToString();
					result.Weight = (decimal)reader["Weight"];
					result.Dimension1 = (decimal)reader["Dimension1"];
					result.Dimension2 = (decimal)reader["Dimension2"];
					result.Depth = (decimal)reader["Depth"];
					// In SQL, DateRegistered and DateModified fall back to DateCreated, so these
					// casts succeed whenever DateCreated is set.
					result.DateRegistered = (DateTime)reader["DateRegistered"];
					result.DateModified = (DateTime)reader["DateModified"];
					result.Comments = reader["Comments"].Equals(DBNull.Value) ? "" : (string)reader["Comments"];
					result.LostStolen = (bool)reader["LostOrStolen"];
					// DateCreated is converted to a string and parsed back. Both steps use the
					// current culture.
					result.DateCreated = DateTime.Parse(reader["DateCreated"].ToString());
					// DBNull.ToString() returns an empty string, so this test skips a stone that
					// has no stored image.
					if (reader["Image"] != null && reader["Image"].ToString() != "")
					{
						// A bad image blob only leaves GpImage null and the rest of the record
						// still loads. The NY02 retry and the diamond-code lookup have no such
						// guard, so a decode failure there ends the whole call.
						try
						{
							byte[] imageBytes = (byte[])reader["Image"];
							result.GpImage = BitmapHelper.convertToBitmap(imageBytes);
						}
						catch (Exception ex)
						{
							result.GpImage = null;
						}
					}

					// Missing feature blobs map to null and missing counts map to 0, so consumers
					// must handle both.
					result.DistinctRays = reader["DistinctRays"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctRays"];
					result.DistinctShadows = reader["DistinctShadows"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctShadows"];
					result.NbNeurons = reader["NbNeurons"].Equals(DBNull.Value) ? 0 : (int)reader["NbNeurons"];
					result.NbBlocks8 = reader["NbBlocks8"].Equals(DBNull.Value) ? 0 : (int)reader["NbBlocks8"];
					result.NbDistinct = reader["NbDistinct"].Equals(DBNull.Value) ? 0 : (int)reader["NbDistinct"];
					result.DistinctAngles = reader["DistinctAngles"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctAngles"];
					// PolishedDate is stored as a short date string in the current culture, or as
					// an empty string when it is null.
					result.polishedDate = reader["PolishedDate"].Equals(DBNull.Value) ? ("") : DateTime.Parse(reader["PolishedDate"].ToString()).ToShortDateString();
					// The second-image group is read only when Image2 is present. Otherwise
					// GpImage2 and all the fields ending in 2 keep the values GPRecord starts
					// with.
					if ((reader["Image2"] != null) && (reader["Image2"].ToString() != ""))
					{
						byte[] imageBytes = (byte[])reader["Image2"];
						result.GpImage2 = BitmapHelper.convertToBitmap(imageBytes);
						result.DistinctRays2 = reader["DistinctRays2"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctRays2"];
						result.DistinctShadows2 = reader["DistinctShadows2"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctShadows2"];
						result.NbNeurons2 = reader["NbNeurons2"].Equals(DBNull.Value) ? 0 : (int)reader["NbNeurons2"];
						result.NbBlocks82 = reader["NbBlocks82"].Equals(DBNull.Value) ? 0 : (int)reader["NbBlocks82"];
						result.NbDistinct2 = reader["NbDistinct2"].Equals(DBNull.Value) ? 0 : (int)reader["NbDistinct2"];
						result.DistinctAngles2 = reader["DistinctAngles2"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctAngles2"];
					}

					// Null when the left join found no verification.
					result.VerifyResult = (reader["VerifyResult"].Equals(DBNull.Value) ? null : (string)reader["VerifyResult"]);
					// This branch leaves VerifiedOn null when there is no verification, while the
					// NY02 retry sets it to an empty string.
					result.VerifiedOn = reader["VerifiedOn"].Equals(DBNull.Value) ? null : DateTime.Parse(reader["VerifiedOn"].ToString()).ToShortDateString();
					reader.Close();
				}
				else if (Config.LocationCode == "NY02")
				{
					// For NY02, when the first query finds nothing, the reader is closed first.
					// Because of CloseConnection this also closes cnn before the earlier stone
					// number is looked up.
					reader.Close();
					string prev_stone = GetPreviousStoneNumber(stoneNumber);
					// An empty earlier number ends the lookup, and result stays null.
					if (prev_stone.Length > 0)
					{
						// The old parameter is cleared and the same name is bound again, so the
						// unchanged command text runs against the earlier stone number.
						cmd.Parameters.Clear();
						cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", prev_stone));

						// The connection must be reopened because closing the first reader closed
						// it.
						cnn.Open();
						reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);

						if (reader.Read())
						{
							//create a new GPRecord object to hold the result
							result = new GPRecord();
							result.powerlevel = reader["LaserLevel"].Equals(DBNull.Value) ? 0 : (int)reader["LaserLevel"];
							//bind to the GPRecord object
							result.StoneNumber = prev_stone;
							result.DiamondCode = (string)reader["DiamondCode"];
							result.ReportLab = string.IsNullOrEmpty(reader["ReportLab"].ToString()) ? "" : reader["ReportLab"].ToString();
							result.CertNo = string.IsNullOrEmpty(reader["CertNumber"].ToString()) ? "" : reader["CertNumber"].ToString();
							if (result.CertNo == "0") result.CertNo = "";
							result.LotNumber = reader["LotNumber"].Equals(DBNull.Value) ? null : (string)reader["LotNumber"];
							result.RoughID = reader["RoughID"].Equals(DBNull.Value) ? null : (string)reader["RoughID"];
							result.RoughWeight = reader["RoughWeight"].Equals(DBNull.Value) ? (decimal)0.0 : (decimal)reader["RoughWeight"];
							result.LocationCode = (string)reader["LocationCode"];
							result.ShapeName = (string)reader["ShapeName"];
							result.ShapeCatName = (string)reader["ShapeCategoryName"];
							result.Weight = (decimal)reader["Weight"];
							result.Dimension1 = (decimal)reader["Dimension1"];
							result.Dimension2 = (decimal)reader["Dimension2"];
							result.Depth = (decimal)reader["Depth"];
							result.DateRegistered = (DateTime)reader["DateRegistered"];
							result.DateModified = (DateTime)reader["DateModified"];
							result.Comments = reader["Comments"].Equals(DBNull.Value) ? "" : (string)reader["Comments"];
							result.LostStolen = (bool)reader["LostOrStolen"];
							result.DateCreated = DateTime.Parse(reader["DateCreated"].ToString());
							// There is no inner try here, so an image decode failure goes to the
							// outer catch, and the record built so far is returned.
							if (reader["Image"] != null && reader["Image"].ToString() != "")
							{
								byte[] imageBytes = (byte[])reader["Image"];
								result.GpImage = BitmapHelper.convertToBitmap(imageBytes);
							}

							result.DistinctRays = reader["DistinctRays"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctRays"];
							result.DistinctShadows = reader["DistinctShadows"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctShadows"];
							result.NbNeurons = reader["NbNeurons"].Equals(DBNull.Value) ? 0 : (int)reader["NbNeurons"];
							result.NbBlocks8 = reader["NbBlocks8"].Equals(DBNull.Value) ? 0 : (int)reader["NbBlocks8"];
							result.NbDistinct = reader["NbDistinct"].Equals(DBNull.Value) ? 0 : (int)reader["NbDistinct"];
							result.DistinctAngles = reader["DistinctAngles"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctAngles"];
							result.polishedDate = reader["PolishedDate"].Equals(DBNull.Value) ? ("") : DateTime.Parse(reader["PolishedDate"].ToString()).ToShortDateString();
							if ((reader["Image2"] != null) && (reader["Image2"].ToString() != ""))
							{
								byte[] imageBytes = (byte[])reader["Image2"];
								result.GpImage2 = BitmapHelper.convertToBitmap(imageBytes);
								result.DistinctRays2 = reader["DistinctRays2"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctRays2"];
								result.DistinctShadows2 = reader["DistinctShadows2"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctShadows2"];
								result.NbNeurons2 = reader["NbNeurons2"].Equals(DBNull.Value) ? 0 : (int)reader["NbNeurons2"];
								result.NbBlocks82 = reader["NbBlocks82"].Equals(DBNull.Value) ? 0 : (int)reader["NbBlocks82"];
								result.NbDistinct2 = reader["NbDistinct2"].Equals(DBNull.Value) ? 0 : (int)reader["NbDistinct2"];
								result.DistinctAngles2 = reader["DistinctAngles2"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctAngles2"];
							}

							result.VerifyResult = (reader["VerifyResult"].Equals(DBNull.Value) ? null : (string)reader["VerifyResult"]);
							// An empty string, not null, when there is no verification.
							result.VerifiedOn = (reader["VerifiedOn"].Equals(DBNull.Value) ? "" : DateTime.Parse(reader["VerifiedOn"].ToString()).ToShortDateString());
						}
						reader.Close();
					}
				}
				else
				{
					// Other locations with no matching row just close the reader and return null.
					reader.Close();
				}
			}
			catch (Exception ex)
			{
				// The error is logged and shown to the user with its message and stack trace. It
				// is not rethrown, so the caller only sees the returned value.
				Logging.LogException(ex);
				MessageBox.Show(
					"The record could not be loaded. This may be due to a temporary network issue. Please try again. \n" +
					ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				// Closes a reader left open by an exception during mapping. Through
				// CloseConnection this also closes the connection.
				if (reader != null) reader.Close();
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
			// Returned unchanged when no stone matches.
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

			// The connection is opened before the try, so an Open failure goes straight to the
			// caller without reaching the finally.
			cnn.Open();
			try
			{
				IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);

				if (reader.Read())
				{
					// ToString turns a DBNull DiamondCode into an empty string rather than
					// throwing.
					result = reader["DiamondCode"].ToString();
				}
				reader.Close();
			}
			finally
			{
				// Covers the case where ExecuteReader or Read throws before reader.Close runs. On
				// the normal path, closing the reader has already closed the connection.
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
			// Stays null when no row has the given diamond code.
			GPRecord result = null;

			IDbConnection cnn = MyDB.GetSqlConnection();
			IDbCommand cmd = MyDB.GetSqlCommand();
			cmd.Connection = cnn;
			cmd.CommandType = CommandType.Text;
			// The query matches on DiamondCode and has no ORDER BY, so which joined verification
			// row top 1 returns is left to the database. It also does not join Shapes or select
			// PolishedDate.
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

			// The diamond code is bound as a parameter.
			cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", DiamondCode));

			cnn.Open();
			try
			{
				// Unlike GetGPRecord, this method has no catch, so cast or decode errors during
				// mapping reach the caller.
				IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);

				//create a new GPRecord object to hold the result
				if (reader.Read())
				{
					result = new GPRecord();
					result.powerlevel = reader["LaserLevel"].Equals(DBNull.Value) ? 0 : (int)reader["LaserLevel"];
					//bind to the GPRecord object
					result.StoneNumber = (string)reader["StoneNumber"];
					result.DiamondCode = (string)reader["DiamondCode"];
					result.ReportLab = string.IsNullOrEmpty(reader["ReportLab"].ToString()) ? "" : reader["ReportLab"].ToString();
					result.CertNo = string.IsNullOrEmpty(reader["CertNumber"].ToString()) ? "" : reader["CertNumber"].ToString();
					// A certificate number of "0" is cleared, just as in GetGPRecord.
					if (result.CertNo == "0") result.CertNo = "";
					result.LotNumber = reader["LotNumber"].Equals(DBNull.Value) ? null : (string)reader["LotNumber"];
					result.RoughID = reader["RoughID"].Equals(DBNull.Value) ? null : (string)reader["RoughID"];
					result.RoughWeight = reader["RoughWeight"].Equals(DBNull.Value) ? (decimal)0.0 : (decimal)reader["RoughWeight"];
					result.LocationCode = (string)reader["LocationCode"];
					result.ShapeName = (string)reader["ShapeName"];
					result.ShapeCatName = (string)reader["ShapeCategoryName"];
					result.Weight = (decimal)reader["Weight"];
					result.Dimension1 = (decimal)reader["Dimension1"];
					result.Dimension2 = (decimal)reader["Dimension2"];
					result.Depth = (decimal)reader["Depth"];
					result.DateRegistered = (DateTime)reader["DateRegistered"];
					result.DateModified = (DateTime)reader["DateModified"];
					result.Comments = reader["Comments"].Equals(DBNull.Value) ? "" : (string)reader["Comments"];
					result.LostStolen = (bool)reader["LostOrStolen"];
					// DateCreated is cast directly here rather than parsed from its string form,
					// so a DBNull value throws.
					result.DateCreated = (DateTime)reader["DateCreated"];
					// An empty-string result from ToString means the Image column is DBNull, and
					// decoding is skipped.
					if (reader["Image"] != null && reader["Image"].ToString() != "")
					{
						byte[] imageBytes = (byte[])reader["Image"];
						result.GpImage = BitmapHelper.convertToBitmap(imageBytes);
					}
					result.DistinctRays = reader["DistinctRays"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctRays"];
					result.DistinctShadows = reader["DistinctShadows"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctShadows"];
					result.NbNeurons = reader["NbNeurons"].Equals(DBNull.Value) ? 0 : (int)reader["NbNeurons"];
					result.NbBlocks8 = reader["NbBlocks8"].Equals(DBNull.Value) ? 0 : (int)reader["NbBlocks8"];
					result.NbDistinct = reader["NbDistinct"].Equals(DBNull.Value) ? 0 : (int)reader["NbDistinct"];
					result.DistinctAngles = reader["DistinctAngles"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctAngles"];
					// The second image and its features are read only when Image2 is present.
					if ((reader["Image2"] != null) && (reader["Image2"].ToString() != ""))
					{
						byte[] imageBytes = (byte[])reader["Image2"];
						result.GpImage2 = BitmapHelper.convertToBitmap(imageBytes);
						result.DistinctRays2 = reader["DistinctRays2"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctRays2"];
						result.DistinctShadows2 = reader["DistinctShadows2"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctShadows2"];
						result.NbNeurons2 = reader["NbNeurons2"].Equals(DBNull.Value) ? 0 : (int)reader["NbNeurons2"];
						result.NbBlocks82 = reader["NbBlocks82"].Equals(DBNull.Value) ? 0 : (int)reader["NbBlocks82"];
						result.NbDistinct2 = reader["NbDistinct2"].Equals(DBNull.Value) ? 0 : (int)reader["NbDistinct2"];
						result.DistinctAngles2 = reader["DistinctAngles2"].Equals(DBNull.Value) ? null : (byte[])reader["DistinctAngles2"];
					}

					// Null when the stone has no joined verification.
					result.VerifyResult = (reader["VerifyResult"].Equals(DBNull.Value) ? null : (string)reader["VerifyResult"]);
				}
				// Closing the reader releases the connection through CloseConnection.
				reader.Close();
			}
			finally
			{
				// Runs even when mapping throws, so the connection is released before the
				// exception reaches the caller.
				cnn.Close();
			}
			return result;
		}


	}
}
