/*
 * Copies every row of the Fendevos table from a SQL Server database into the Fendevos table of a
 * SQL Server Compact file, streaming rows through a reader and inserting them one at a time across
 * the same 37 columns. The source connection string comes from the LabFendevoConnectionString app
 * setting; the target is a fixed file path. The source opens first and stays open while the reader
 * runs; the target opens inside the try block, so a failure there still lets the finally block
 * close both.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace ALRELIA.GP.Logic.Managers
{
    /// <summary>
    /// Holds a single private copy routine and no fields.
    /// </summary>
    class temp_SQLToSDF
    {
        /// <summary>
        /// Reads all source rows ordered by stone number and inserts each into the target; it does
        /// not check for rows already in the target and uses no transaction, so rows inserted
        /// before a failure stay there.
        /// </summary>
        private void CopyFendevosToSdf()
        {

            // The target path is fixed in code rather than read from configuration.
            SqlCeConnection sdfConnection = new SqlCeConnection(@"Data Source = C:\My Work 2008\Test\Fendevo.sdf; Password = '<SDF_PASSWORD>'");

            // A missing app setting key yields null here.
            String connstr = System.Configuration.ConfigurationManager.AppSettings["LabFendevoConnectionString"];
            SqlConnection sqlConnection = new SqlConnection(connstr);

            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = sqlConnection;
            sqlCommand.CommandType = CommandType.Text;

            // Column order here matches the insert column list and the parameter list below;
            // adding a column means changing all three.
            sqlCommand.CommandText = @"SELECT 
              [LocationCode]
              ,[DiamondCode]
              ,[StoneNumber]
              ,[ShapeName]
              ,[ShapeCategoryName]
              ,[Weight]
              ,[Dimension1]
              ,[Dimension2]
              ,[Depth]
              ,[Clarity]
              ,[Color]
              ,[DateCreated]
              ,[CreatedBy]
              ,[MachineName]
              ,[ScannerSerialNumber]
              ,[DateModified]
              ,[ModifiedBy]
              ,[Registered]
              ,[RegisteredOn]
              ,[Transferred]
              ,[TransferredOn]
              ,[CertPrintedOn]
              ,[Comments]
              ,[Image]
              ,[FrimwareVersion]
              ,[Deleted]
              ,[DeletedOn]
              ,[DeletedBy]
              ,[DeletionSent]
              ,[DeletionSentOn]
              ,[TotalPix]
              ,[NbNeurons]
              ,[NbDistinct]
              ,[DistinctRays]
              ,[DistinctShadows]
              ,[NbBlocks8]
              ,[DistinctAngles]
            FROM [dbo].[Fendevos] order by StoneNumber asc
        ";

            // Opened before the target; with CloseConnection, closing the reader in the finally
            // block also closes this connection.
            sqlConnection.Open();

            SqlDataReader reader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);

            // One command object serves every row; only its parameters change between inserts.
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.Connection = sdfConnection;


            // Each parameter is named after its column, and its value comes straight from the
            // reader, DBNull included, so nulls are copied as nulls.
            cmd.CommandText = @"insert into [Fendevos] (
              [LocationCode]
              ,[DiamondCode]
              ,[StoneNumber]
              ,[ShapeName]
              ,[ShapeCategoryName]
              ,[Weight]
              ,[Dimension1]
              ,[Dimension2]
              ,[Depth]
              ,[Clarity]
              ,[Color]
              ,[DateCreated]
              ,[CreatedBy]
              ,[MachineName]
              ,[ScannerSerialNumber]
              ,[DateModified]
              ,[ModifiedBy]
              ,[Registered]
              ,[RegisteredOn]
              ,[Transferred]
              ,[TransferredOn]
              ,[CertPrintedOn]
              ,[Comments]
              ,[Image]
              ,[FrimwareVersion]
              ,[Deleted]
              ,[DeletedOn]
              ,[DeletedBy]
              ,[DeletionSent]
              ,[DeletionSentOn]
              ,[TotalPix]
              ,[NbNeurons]
              ,[NbDistinct]
              ,[DistinctRays]
              ,[DistinctShadows]
              ,[NbBlocks8]
              ,[DistinctAngles]            
            ) values (
              @LocationCode
              ,@DiamondCode
              ,@StoneNumber
              ,@ShapeName
              ,@ShapeCategoryName
              ,@Weight
              ,@Dimension1
              ,@Dimension2
              ,@Depth
              ,@Clarity
              ,@Color
              ,@DateCreated
              ,@CreatedBy
              ,@MachineName
              ,@ScannerSerialNumber
              ,@DateModified
              ,@ModifiedBy
              ,@Registered
              ,@RegisteredOn
              ,@Transferred
              ,@TransferredOn
              ,@CertPrintedOn
              ,@Comments
              ,@Image
              ,@FrimwareVersion
              ,@Deleted
              ,@DeletedOn
              ,@DeletedBy
              ,@DeletionSent
              ,@DeletionSentOn
              ,@TotalPix
              ,@NbNeurons
              ,@NbDistinct
              ,@DistinctRays
              ,@DistinctShadows
              ,@NbBlocks8
              ,@DistinctAngles               
            
            )
            ";
            try
            {
                // Opening the target inside the try block means the source reader is still closed
                // if the file cannot be opened.
                sdfConnection.Open();

                while (reader.Read())
                {
                    // Cleared for each row because AddWithValue appends; without it the collection
                    // would grow by 37 entries per row.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@LocationCode", reader["LocationCode"]);
                    cmd.Parameters.AddWithValue("@DiamondCode", reader["DiamondCode"]);
                    cmd.Parameters.AddWithValue("@StoneNumber", reader["StoneNumber"]);
                    cmd.Parameters.AddWithValue("@ShapeName", reader["ShapeName"]);
                    cmd.Parameters.AddWithValue("@ShapeCategoryName", reader["ShapeCategoryName"]);
                    cmd.Parameters.AddWithValue("@Weight", reader["Weight"]);
                    cmd.Parameters.AddWithValue("@Dimension1", reader["Dimension1"]);
                    cmd.Parameters.AddWithValue("@Dimension2", reader["Dimension2"]);
                    cmd.Parameters.AddWithValue("@Depth", reader["Depth"]);
                    cmd.Parameters.AddWithValue("@Clarity", reader["Clarity"]);
                    cmd.Parameters.AddWithValue("@Color", reader["Color"]);
                    cmd.Parameters.AddWithValue("@DateCreated", reader["DateCreated"]);
                    cmd.Parameters.AddWithValue("@CreatedBy", reader["CreatedBy"]);
                    cmd.Parameters.AddWithValue("@MachineName", reader["MachineName"]);
                    cmd.Parameters.AddWithValue("@ScannerSerialNumber", reader["ScannerSerialNumber"]);
                    cmd.Parameters.AddWithValue("@DateModified", reader["DateModified"]);
                    cmd.Parameters.AddWithValue("@ModifiedBy", reader["ModifiedBy"]);
                    cmd.Parameters.AddWithValue("@Registered", reader["Registered"]);
                    cmd.Parameters.AddWithValue("@RegisteredOn", reader["RegisteredOn"]);
                    cmd.Parameters.AddWithValue("@Transferred", reader["Transferred"]);
                    cmd.Parameters.AddWithValue("@TransferredOn", reader["TransferredOn"]);
                    cmd.Parameters.AddWithValue("@CertPrintedOn", reader["CertPrintedOn"]);
                    cmd.Parameters.AddWithValue("@Comments", reader["Comments"]);
                    cmd.Parameters.AddWithValue("@Image", reader["Image"]);
                    cmd.Parameters.AddWithValue("@FrimwareVersion", reader["FrimwareVersion"]);
                    cmd.Parameters.AddWithValue("@Deleted", reader["Deleted"]);
                    cmd.Parameters.AddWithValue("@DeletedOn", reader["DeletedOn"]);
                    cmd.Parameters.AddWithValue("@DeletedBy", reader["DeletedBy"]);
                    cmd.Parameters.AddWithValue("@DeletionSent", reader["DeletionSent"]);
                    cmd.Parameters.AddWithValue("@DeletionSentOn", reader["DeletionSentOn"]);
                    cmd.Parameters.AddWithValue("@TotalPix", reader["TotalPix"]);
                    cmd.Parameters.AddWithValue("@NbNeurons", reader["NbNeurons"]);
                    cmd.Parameters.AddWithValue("@NbDistinct", reader["NbDistinct"]);
                    cmd.Parameters.AddWithValue("@DistinctRays", reader["DistinctRays"]);
                    cmd.Parameters.AddWithValue("@DistinctShadows", reader["DistinctShadows"]);
                    cmd.Parameters.AddWithValue("@NbBlocks8", reader["NbBlocks8"]);
                    cmd.Parameters.AddWithValue("@DistinctAngles", reader["DistinctAngles"]);

                    // One insert per source row; there is no batching.
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                // Closing the reader also closes the source connection because of CloseConnection.
                reader.Close();
                sdfConnection.Close();
            }
        }
    }
}
