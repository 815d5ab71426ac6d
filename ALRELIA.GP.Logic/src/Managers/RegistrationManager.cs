/*
 * Reads and updates Fendevos registration rows for one location and records transfer packages.
 * Counting and reading select only rows that are registered, not yet transferred and not deleted;
 * InsertPackage creates a Packages row and then flags the listed diamond codes as transferred, so
 * those rows drop out of later counts and reads. Each method opens its own connection from MyDB,
 * runs parameterized commands and closes it before returning. ReadGpItems turns each selected row
 * into a gpFile Item that carries exactly one Component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using ALRELIA.GP.gpFile;
using System.Data;

namespace ALRELIA.GP.Logic.Managers
{
    public class RegistrationManager
    {
        public static int GetRegistrationCount(string locationCode)
        {
            // COUNT(*) yields one row even when nothing matches, so -1 remains only if the reader
            // returns no row.
            int count = -1;

            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand cm = MyDB.GetSqlCommand();
            cm.Connection = cn;
            cm.CommandType = CommandType.Text;
            cm.CommandText = "SELECT COUNT(*) AS RegCount FROM [Fendevos] WHERE LocationCode = @LocationCode AND (Registered = 1) AND (Transferred = 0) AND (DELETED=0)";
            cm.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", locationCode));

            cn.Open();
            // CloseConnection makes closing the reader also close cn.
            IDataReader rd = cm.ExecuteReader(CommandBehavior.CloseConnection);
            if (rd.Read())
                count = (int)rd["RegCount"];
            rd.Close();
            cn.Close();

            return count;
        }

        public static DateTime GetLastTransferDate(string locationCode)
        {
            // Stays DateTime.MinValue when the location has no transferred row with a
            // TransferredOn value.
            DateTime date = DateTime.MinValue;

            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand cm = MyDB.GetSqlCommand();
            cm.Connection = cn;
            cm.CommandType = CommandType.Text;
            cm.CommandText = @"select top 1 [TransferredOn] FROM [Fendevos] WHERE LocationCode = @LocationCode 
                AND Transferred = 1 AND [TransferredOn] is not NULL order by [TransferredOn] desc";   
            cm.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", locationCode));

            cn.Open();
            IDataReader rd = cm.ExecuteReader(CommandBehavior.CloseConnection);
            if (rd.Read())
                date = (DateTime)rd["TransferredOn"];
            rd.Close();
            cn.Close();

            return date;
        }

        /// <summary>
        /// Returns the database server's clock from getdate(), keeping the local DateTime.Now only
        /// if no row is read.
        /// </summary>
        public static DateTime GetCurrentDate()
        {
            DateTime date = DateTime.Now;
            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand cm = MyDB.GetSqlCommand();
            cm.Connection = cn;
            cm.CommandType = CommandType.Text;
            cm.CommandText = "select getdate() as CurrentDate";

            cn.Open();
            IDataReader rd = cm.ExecuteReader(CommandBehavior.CloseConnection);
            if (rd.Read())
                date = (DateTime)rd["CurrentDate"];
            rd.Close();
            cn.Close();

            return date;
        }

        /// <summary>
        /// Inserts a package with Status 0 and the raw code list as Notes, returns its new id, and
        /// marks every listed diamond code as transferred with the server time.
        /// </summary>
        public static int InsertPackage(string locationCode, int numberOfRecords, string userName, string diamondCodes)
        {

            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand cm = MyDB.GetSqlCommand();
            cm.Connection = cn;
            cm.CommandType = CommandType.Text;
            cm.CommandText = @"insert into [Packages] ([LocationCode], [NumberOfRecords], [Status], [CreatedBy], [Notes])
                values (@LocationCode,@NumberOfRecords, 0, @CreatedBy, @Notes )";
            cm.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", locationCode));
            cm.Parameters.Add(MyDB.GetSqlParameter("@NumberOfRecords", numberOfRecords));
            cm.Parameters.Add(MyDB.GetSqlParameter("@CreatedBy", userName));
            cm.Parameters.Add(MyDB.GetSqlParameter("@Notes", diamondCodes));

            // One open connection serves all three commands, which the @@identity query below
            // relies on to see the insert from the same session.
            cn.Open();
            cm.ExecuteNonQuery();
            cm.Parameters.Clear();

            cm.CommandType = CommandType.Text;
            cm.CommandText = "select cast (@@identity as int)";
            // @@identity gives the last identity value produced on this connection, here the new
            // Packages row.
            int packageId  = (int)cm.ExecuteScalar();

            cm.Parameters.Clear();
            cm.CommandType = CommandType.Text;
            // A null list becomes empty. Example: "'A1', 'B2',," yields @DiamondCode0 = A1 and
            // @DiamondCode1 = B2; blank entries are skipped, and names keep the entry's index, so
            // they can have gaps.
            string[] codes = (diamondCodes ?? string.Empty).Split(',');
            List<string> codeParameters = new List<string>();
            for (int i = 0; i < codes.Length; i++)
            {
                string code = codes[i].Trim().Trim('\'');
                if (code.Length == 0)
                    continue;
                string parameterName = "@DiamondCode" + i;
                codeParameters.Add(parameterName);
                cm.Parameters.Add(MyDB.GetSqlParameter(parameterName, code));
            }
            cm.CommandText = @"update [Fendevos] set
                  [Transferred] = 1
                  ,[TransferredOn] = getdate()                     
                where [DiamondCode] in (" + string.Join(",", codeParameters) + ")";
            // With no usable codes the IN list would be empty and not valid SQL, so the update is
            // skipped and only the package row exists.
            if (codeParameters.Count > 0)
                cm.ExecuteNonQuery();

            cn.Close();
            return packageId;
        }

        /// <summary>
        /// Builds one Item per pending registered row, ordered by location and diamond code, with
        /// the stone details placed in a single Component.
        /// </summary>
        public static List<gpFile.Item> ReadGpItems(string locationCode)
        {
            List<Item> items = new List<gpFile.Item>();

            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand cm = MyDB.GetSqlCommand();
            cm.Connection = cn;
            cm.CommandType = CommandType.Text;
            
            cm.CommandText = @"
            SELECT [StoneID]
                  ,[LocationCode]
                  ,[DiamondCode]
                  ,[StoneNumber]
                  ,'0' as [RoughId]
                  ,'0' as [OrderNumber]
                  ,[GemType]
                  ,[ShapeName]
                  ,[Weight]
                  ,[Dimension1]
                  ,[Dimension2]
                  ,[Depth]
	              ,[Color]
	              ,[Clarity]
                  ,[DateCreated]
                  ,[CreatedBy]
                  ,[MachineName]
                  ,[ScannerSerialNumber]
                  ,[RegisteredOn]
                  ,[Transferred]
                  ,[TransferredOn]
                  ,[CertPrintedOn]
                  ,[Image]
                  ,[FrimwareVersion]
            FROM [Fendevos]
            where [IsActive] = 1 and [LocationCode] = @LocationCode and 
            (Registered = 1) AND (Transferred = 0) AND (DELETED=0)
            ORDER BY LocationCode, DiamondCode
            ";
            cm.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", locationCode));            

            cn.Open();
            IDataReader rd = cm.ExecuteReader(CommandBehavior.CloseConnection);
            while (rd.Read())
            {
                gpFile.Item item = new gpFile.Item();
                item.ItemId = (int)rd["StoneID"];          
                item.StockNumber = (string)rd["StoneNumber"];   
                // Decimal columns must be unboxed as decimal before converting to double; a direct
                // cast from object to double would throw.
                item.Weight = (double)(decimal)rd["Weight"];
                item.MetalContent = (string)rd["RoughId"];
                // Depth is also stored as text with trailing zeros trimmed: 2.500 becomes "2.5"
                // and 3.000 becomes "3.".
                item.MetalPurity = ((decimal)rd["Depth"]).ToString().TrimEnd("0".ToCharArray());
                item.SerialNum1 = (string)rd["OrderNumber"];
                // Dates are written as eight-digit yyyyMMdd strings.
                item.SerialNum2 = string.Format("{0:yyyyMMdd}", (DateTime)rd["RegisteredOn"]);

                Component component = new Component();
                // The component reuses the item's StoneID as its id, and the DiamondCode becomes
                // its RegistrationId.
                component.ComponentId = item.ItemId;
                component.Cut = (string)rd["ShapeName"];
                component.Color = (string)rd["Color"];
                component.Clarity = (string)rd["Clarity"];
                component.Dimension1 = (double)(decimal)rd["Dimension1"];
                component.Dimension2 = (double)(decimal)rd["Dimension2"];
                component.Height = (double)(decimal)rd["Depth"];
                component.GemType = (string)rd["GemType"];
                component.Weight = (double)(decimal)rd["Weight"];
                component.SalesPersonName = (string)rd["CreatedBy"];
                component.FendevoedOn = string.Format("{0:yyyyMMdd}", (DateTime)rd["DateCreated"]);
                component.RegisteredOn = string.Format("{0:yyyyMMdd}", (DateTime)rd["RegisteredOn"]);
                component.RegistrationId = (string)rd["DiamondCode"];
                // The stored image bytes are turned into a bitmap through
                // BitmapHelper.convertToBitmap.
                byte[] imageData = (byte[])rd["Image"];
                component.FendevoImage = BitmapHelper.convertToBitmap(imageData);
                item.Components.Add(component);

                items.Add(item);

            }

            rd.Close();
            cn.Close();

            return items;
        }

    }
}
