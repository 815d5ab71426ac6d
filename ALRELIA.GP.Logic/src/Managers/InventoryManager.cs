/*
 * Builds inventory lists for display from stone records, either by querying the local database
 * through MyDB or by sending SQL text to a web service through WSManager. The local paths assemble
 * a WHERE clause from optional filters, read rows with a data reader, and enrich each row with
 * lookups from VerifyManager, DataManager and the registration web service before wrapping it in
 * an InventoryDisplayItem. The global paths get typed result rows back from the service and map
 * them directly. Every method numbers its items from 1 in result order, and the global paths
 * return an empty list when the service returns null.
 */
using ALRELIA.GP.Common;
using ALRELIA.GP.Logic.Entities;
using ALRELIA.GP.Logic.Helpers;
using ALRELIA.GP.Logic.Managers.WS;
using ALRELIA.GP.Web.FendevoServer;
using ALRELIA.GP.gpConfig;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.ServiceModel;

namespace ALRELIA.GP.Logic.Managers
{
    public class InventoryManager
    {
        /// <summary>
        /// Filters are optional. A null list or an empty name skips that condition, and a
        /// registration_filter of -1 skips the registration check. VerifyDateFilter switches to a
        /// query driven by the Verifications table. id_filtering must not be null, since its Length
        /// is read directly.
        /// </summary>
        public static SortableBindingList<InventoryDisplayItem> GetInventory(DateTime dateFrom, DateTime dateTo,
            float weight_from, float weight_to,
            List<string> locationCodes, List<string> shapeCodes, List<string> shapeCatergories , 
             string id_filter, string id_filtering  , int registration_filter, string firstname, string lastname,
            bool VerifyDateFilter
            )
        { 
         
            // The default date condition is on creation date. Later steps may replace it with
            // registration date or verification date, or drop it, and the last assignment wins.
            string sqlDate = "g.[DateCreated] >= @dateFrom and g.[DateCreated]  <= @dateTo and ";
            string locationCodesPart = "";


            // Each selected location gets its own numbered placeholder, e.g. three codes give "in
            // (@loc0, @loc1 , @loc2 )". The matching values are bound later under the same names;
            // shapes and categories follow the same scheme.
            if (locationCodes != null)
            {
                locationCodesPart += " AND g.[LocationCode] in (@loc0";
                for (int i = 1; i < locationCodes.Count; i++)
                    locationCodesPart += ", @loc" + i + " ";
                locationCodesPart += ") ";
            }

            string shapeCodesPart = "";
            if (shapeCodes != null)
            {
                shapeCodesPart += " AND g.[ShapeName] in (@shape0";
                for (int i = 1; i < shapeCodes.Count; i++)
                    shapeCodesPart += ", @shape" + i + " ";
                shapeCodesPart += ") ";
            }

            string shapeCatergoriesPart = "";
            if (shapeCatergories !=  null)
            {
                shapeCatergoriesPart += " AND g.[ShapeCategoryName] in (@cat0";
                for (int i = 1; i < shapeCatergories.Count; i++)
                    shapeCatergoriesPart += ", @cat" + i + " ";
                shapeCatergoriesPart += ") ";
            }
            string id_filterization = "";
            string idPattern = null;
            // One pattern serves both the stone number and report number columns. They are joined
            // by OR inside parentheses so the OR does not escape the surrounding ANDs. For "Starts
            // with" and "ABC" the pattern is "ABC%".
            if (id_filtering.Length > 0)
            {
                id_filterization += "AND( g.[StoneNumber] like ";
                switch (id_filter)
                {

                    case "Contains": id_filterization += "@idStone "; idPattern = "%" + id_filtering + "%"; break;

                    case "Starts with": id_filterization += "@idStone "; idPattern = id_filtering + "%"; break;

                    case "Ends with": id_filterization += "@idStone "; idPattern = "%" + id_filtering; break;

                }
                id_filterization += "or g.[ReportNumber] like ";

                switch (id_filter)
                {

                    case "Contains":        id_filterization = id_filterization + "@idReport)"; break;

                    case "Starts with":     id_filterization = id_filterization + "@idReport)"; break;

                    case "Ends with": id_filterization = id_filterization + "@idReport)"; break;

                }
            }

            string showRegistered = "";
            // A registration_filter of 0 keeps only registered stones and measures the date range
            // by registration date. Any other value except -1 keeps only unregistered stones.
            if (registration_filter != -1)
            {
                if (registration_filter == 0)
                {
                    showRegistered = "and r.[regID] is not null";
                    sqlDate = "r.[DateAdded] >= @dateFrom and r.[DateAdded]  <= @dateTo and ";
                }
                else
                {
                    showRegistered = "and r.[regID] is null";
                }
            }
            string showFilterdRegName = "";
            // Filtering by a registrant name drops the date range, so a name search covers all
            // dates unless VerifyDateFilter sets it again below.
            if (firstname != "")
            {
                showFilterdRegName += "and r.[FirstName] = @firstname ";
                sqlDate =  "";
            }
            if (lastname != "")
            {
                showFilterdRegName += "and r.[LastName] = @lastname ";
                sqlDate = "";
            }

            // Set last so it overrides the registration and name choices above. The upper bound
            // here is exclusive.
            if (VerifyDateFilter)
            {
                sqlDate = "v.[VerifiedOn] >= @dateFrom and v.[VerifiedOn] < @dateTo and ";
            }

            SortableBindingList<InventoryDisplayItem> items = new SortableBindingList<InventoryDisplayItem>();
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            // The left join keeps stones with no registration; their r columns are then null and
            // Registered reads 'NO'. Lost or stolen stones are listed first, newest first within
            // each group.
            cmd.CommandText = @"SELECT 
	               g.[StoneNumber]	
                  ,g.[LocationCode]
                  ,g.[DiamondCode]
                  ,g.[StoneNumber]
                  ,g.[ShapeName]
                  ,g.[ShapeCategoryName]
                  ,g.[Weight]
                  ,g.[Dimension1]
                  ,g.[Dimension2]
                  ,g.[Depth]
                  ,g.[DateCreated]
                    ,g.[LostOrStolen]
                    ,r.[FirstName]
                    ,r.[LastName]           
                ,case when r.[regID] is null then 'NO' else 'YES' end as [Registered]
              FROM [Fendevos] g   
            left join [registrations] r on g.[DiamondCode] = r.[DiamondCode]         
                where " + sqlDate + "g.[Weight] >= @weightFrom and g.[Weight] <= @weightTo " + locationCodesPart + shapeCodesPart+ shapeCatergoriesPart + id_filterization + showFilterdRegName + showRegistered + " \r\n            order by LostOrStolen desc, g.[DateCreated] desc\r\n            ";


            if (VerifyDateFilter)
            {
                // In verify mode this query starts from Verifications and replaces the text built
                // above. It uses only the date and weight conditions and has no registration
                // columns.
                cmd.CommandText = @"SELECT 
	               g.[StoneNumber]	
                  ,g.[LocationCode]
                  ,g.[DiamondCode]
                  ,g.[StoneNumber]
                  ,g.[ShapeName]
                  ,g.[ShapeCategoryName]
                  ,g.[Weight]
                  ,g.[Dimension1]
                  ,g.[Dimension2]
                  ,g.[Depth]
                  ,g.[DateCreated]
                    ,g.[LostOrStolen]
              FROM [Verifications] as v     
            left join [Fendevos] as g on g.[StoneNumber] = v.[StoneNumber]           
                where " + sqlDate + "g.[Weight] >= @weightFrom and g.[Weight] <= @weightTo  \r\n            order by LostOrStolen desc, v.[VerifiedOn]  desc\r\n            ";
            }

            // Dates are cut to midnight, and one day is added to dateTo so the whole last day
            // falls inside the range. A dateTo in the afternoon of the 5th becomes midnight
            // starting the 6th.
            cmd.Parameters.Add(MyDB.GetSqlParameter("@dateFrom", DateTime.Parse(dateFrom.ToShortDateString())));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@dateTo", DateTime.Parse(dateTo.AddDays(1).ToShortDateString())));

            cmd.Parameters.Add(MyDB.GetSqlParameter("@weightFrom", weight_from));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@weightTo", weight_to));

            // Filter values are bound only outside verify mode, matching the query text that
            // actually contains their placeholders.
            if (!VerifyDateFilter)
            {
                if (locationCodes != null)
                    for (int i = 0; i < locationCodes.Count; i++)
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@loc" + i, locationCodes[i] ?? ""));
                if (shapeCodes != null)
                    for (int i = 0; i < shapeCodes.Count; i++)
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@shape" + i, shapeCodes[i] ?? ""));
                if (shapeCatergories != null)
                    for (int i = 0; i < shapeCatergories.Count; i++)
                        cmd.Parameters.Add(MyDB.GetSqlParameter("@cat" + i, shapeCatergories[i] ?? ""));
                if (idPattern != null)
                {
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@idStone", idPattern));
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@idReport", idPattern));
                }
                if (firstname != "")
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@firstname", firstname ?? ""));
                if (lastname != "")
                    cmd.Parameters.Add(MyDB.GetSqlParameter("@lastname", lastname ?? ""));
            }



            conn.Open();
            // CloseConnection makes closing the reader in the finally block close the connection
            // as well.
            IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            int counter = 1;

            // A diamond code may appear in several rows, for example through several registrations
            // in the join. Only the first row for each code, in query order, is kept.
            Dictionary<string, int> dupKonrol = new Dictionary<string, int>();
            try
            {
                while (reader.Read())
                {

                    string firstname_ = "";
                    string lastname_ = "";


                    string diamondCode = reader["DiamondCode"].ToString();
                    if (dupKonrol.ContainsKey(diamondCode)) 
                        continue;
                    dupKonrol.Add(diamondCode, 1);

                    // The verify-mode query has no FirstName or LastName columns, so the names
                    // stay empty there.
                    if (!VerifyDateFilter)
                    {
                        firstname_ = reader["FirstName"].Equals(System.DBNull.Value) ? "" : (string)reader["FirstName"];
                        lastname_ = reader["LastName"].Equals(System.DBNull.Value) ? "" : (string)reader["LastName"];
                    }

                    string verified = "NO";
                    // The verified, second photo and online report flags each need a separate
                    // lookup per row, made while the reader is still open.
                    if (VerifyManager.RecordExists((string)reader["StoneNumber"], (string)reader["LocationCode"]))
                    {
                        verified = "YES";
                    }
                    string secPhoto = "NO";
                    if (DataManager.GetSecPhoto(reader["DiamondCode"].ToString()) != null)
                    {
                        secPhoto = "YES";
                    }
                    string repOnline = "NO";
                    GPRegisterInfo regInfo = null;
                    // The registration web service is not asked when the configured location code
                    // is "FBI1", which leaves the online flag at "NO".
                    if (Common.Config.LocationCode != "FBI1")
                        regInfo = ALRELIA.GP.Logic.Managers.WS.WSManager.GetRegInfo(reader["DiamondCode"].ToString());
                    if (regInfo != null)
                    {
                        repOnline = "YES";
                    }

                    InventoryDisplayItem item = new InventoryDisplayItem(counter, (string)reader["StoneNumber"],
                        (string)reader["DiamondCode"], (DateTime)reader["DateCreated"], (string)reader["ShapeName"], (string)reader["ShapeCategoryName"], (string)reader["LocationCode"],
                        (decimal)reader["Weight"], (decimal)reader["Dimension1"], (decimal)reader["Dimension2"], (decimal)reader["Depth"], verified, (bool)reader["LostOrStolen"], repOnline, firstname_, lastname_, secPhoto);

                    // The light performance data is expected as comma-separated text with at least
                    // four fields. Field 0 is not used, and fields 1 to 3 fill light return,
                    // optical symmetry and scintillation.
                    string lpData = DataManager.get_LP_dataForReport(reader["DiamondCode"].ToString());
                    string[] tabDataLP = lpData.Split(',');
                    item.SetLightreturn(tabDataLP[1]);
                    item.SetOpticalSymmetry(tabDataLP[2]);
                    item.SetScintillation(tabDataLP[3]);


                    // Color and clarity come back as one string split at ';', with color first, so
                    // at least two parts are needed.
                    string colorClarity = DataManager.get_Color_Clarity(reader["DiamondCode"].ToString());
                    string[] colorClarityParts = colorClarity.Split(';');
                    item.SetColor(colorClarityParts[0]);
                        item.SetClarity(colorClarityParts[1]);

                    // The counter advances only for kept rows, so skipped duplicates leave no gaps
                    // in the numbering.
                    counter++;

                    items.Add(item);
                }
            }
            finally
            {
                reader.Close();
            }
            return items;
        }



        /// <summary>
        /// Runs the same base query with the caller's text appended verbatim after WHERE, so filter
        /// must be a complete condition, optionally with its own ORDER BY. Unlike GetInventory, it
        /// keeps duplicate diamond codes and takes Registered from the query. It also skips the web
        /// service and the color and clarity lookups.
        /// </summary>
        public static SortableBindingList<InventoryDisplayItem> GetInventoryByCmd(string filter)
        {
            SortableBindingList<InventoryDisplayItem> items = new SortableBindingList<InventoryDisplayItem>();
            IDbConnection conn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"SELECT 
	               g.[StoneNumber]	
                  ,g.[LocationCode]
                  ,g.[DiamondCode]
                  ,g.[StoneNumber]
                  ,g.[ShapeName]
                  ,g.[ShapeCategoryName]
                  ,g.[Weight]
                  ,g.[Dimension1]
                  ,g.[Dimension2]
                  ,g.[Depth]
                  ,g.[DateCreated]
                    ,g.[LostOrStolen]
                    ,r.[FirstName]
                    ,r.[LastName]           
                ,case when r.[regID] is null then 'NO' else 'YES' end as [Registered]
              FROM [Fendevos] g   
            left join [registrations] r on g.[DiamondCode] = r.[DiamondCode]         
                where " + filter;
           
            conn.Open();
            IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            int counter = 1;

            try
            {
                while (reader.Read())
                {

                    string firstname_ = "";
                    string lastname_ = "";
                    firstname_ = reader["FirstName"].Equals(System.DBNull.Value) ? "" : (string)reader["FirstName"];
                    lastname_ = reader["LastName"].Equals(System.DBNull.Value) ? "" : (string)reader["LastName"];


                    string verified = "NO";
                    if (VerifyManager.RecordExists((string)reader["StoneNumber"], (string)reader["LocationCode"]))
                    {
                        verified = "YES";
                    }
                    string secPhoto = "NO";
                    if (DataManager.GetSecPhoto(reader["DiamondCode"].ToString()) != null)
                    {
                        secPhoto = "YES";
                    }


                    InventoryDisplayItem item = new InventoryDisplayItem(counter, (string)reader["StoneNumber"],
                        (string)reader["DiamondCode"], (DateTime)reader["DateCreated"], (string)reader["ShapeName"], (string)reader["ShapeCategoryName"], (string)reader["LocationCode"],
                        (decimal)reader["Weight"], (decimal)reader["Dimension1"], (decimal)reader["Dimension2"], (decimal)reader["Depth"], verified, (bool)reader["LostOrStolen"], (string)reader["Registered"], firstname_, lastname_, secPhoto);

                    string lpData = DataManager.get_LP_dataForReport(reader["DiamondCode"].ToString());
                    string[] tabDataLP = lpData.Split(',');
                    item.SetLightreturn(tabDataLP[1]);
                    item.SetOpticalSymmetry(tabDataLP[2]);
                    item.SetScintillation(tabDataLP[3]);

                    counter++;

                    items.Add(item);
                }
            }
            finally
            {
                reader.Close();
            }
            return items;



        }



        /// <summary>
        /// Takes the same filters as GetInventory, but the SQL is built as plain text with values
        /// written inline and sent to the web service, which runs it against the global tables.
        /// Each non-null list must hold at least one code, since element 0 is read directly.
        /// </summary>
        public static SortableBindingList<InventoryDisplayItem> GetGobalInventory(DateTime dateFrom, DateTime dateTo,
    float weight_from, float weight_to,
    List<string> locationCodes, List<string> shapeCodes, List<string> shapeCatergories,
     string id_filter, string id_filtering, int registration_filter, string firstname, string lastname
    )
        {

            // The range runs from the start of dateFrom's day to the start of the day after
            // dateTo, exclusive, written as year-month-day without leading zeros.
            string sqlDate = "g.[DateCreated] >= '" + dateFrom.Year.ToString() + "-" + dateFrom.Month.ToString() + "-" + dateFrom.Day.ToString() + "' and g.[DateCreated]  < '" + dateTo.AddDays(1).ToString("yyyy-M-d", CultureInfo.InvariantCulture) + "' and ";
            string locationCodesPart = "";

            if (locationCodes != null)
            {
                locationCodesPart += " AND g.[LocationCode] in ('" + SqlLiteral(locationCodes[0]) + "'";
                for (int i = 1; i < locationCodes.Count; i++)
                    locationCodesPart += ", '" + SqlLiteral(locationCodes[i]) + "' ";
                locationCodesPart += ") ";
            }

            string shapeCodesPart = "";
            if (shapeCodes != null)
            {
                shapeCodesPart += " AND g.[ShapeName] in ('" + SqlLiteral(shapeCodes[0]) + "'";
                for (int i = 1; i < shapeCodes.Count; i++)
                    shapeCodesPart += ", '" + SqlLiteral(shapeCodes[i]) + "' ";
                shapeCodesPart += ") ";
            }

            string shapeCatergoriesPart = "";
            if (shapeCatergories != null)
            {
                shapeCatergoriesPart += " AND g.[ShapeCategoryName] in ('" + SqlLiteral(shapeCatergories[0]) + "'";
                for (int i = 1; i < shapeCatergories.Count; i++)
                    shapeCatergoriesPart += ", '" + SqlLiteral(shapeCatergories[i]) + "' ";
                shapeCatergoriesPart += ") ";
            }
            string id_filterization = "";
            if (id_filtering.Length > 0)
            {
                // The global table is matched on its single stock number column rather than on
                // stone and report numbers.
                id_filterization += "AND g.[StockNumber] like ";
                switch (id_filter)
                {

                    case "Contains": id_filterization += "'%" + SqlLiteral(id_filtering) + "%'"; break;

                    case "Starts with": id_filterization += "'" + SqlLiteral(id_filtering) + "%'"; break;

                    case "Ends with": id_filterization += "'%" + SqlLiteral(id_filtering) + "'"; break;

                }
            }

            string showRegistered = "";
            if (registration_filter != -1)
            {
                if (registration_filter == 0)
                {
                    // For registered stones the location filter is rebuilt against the
                    // registration's location instead of the stone's.
                    if (locationCodes != null)
                    {
                        locationCodesPart = "";
                        locationCodesPart += " AND r.[LocationCode] in ('" + SqlLiteral(locationCodes[0]) + "'";
                        for (int i = 1; i < locationCodes.Count; i++)
                            locationCodesPart += ", '" + SqlLiteral(locationCodes[i]) + "' ";
                        locationCodesPart += ") ";
                    }
                    showRegistered = "and r.[regID] is not null";
                    sqlDate =  "r.[DateAdded] >= '" + dateFrom.ToString("yyyy-M-d", CultureInfo.InvariantCulture) + "' and r.[DateAdded]  < '" + dateTo.AddDays(1).ToString("yyyy-M-d", CultureInfo.InvariantCulture) + "' and ";
                }
                else
                {
                    showRegistered = "and r.[regID] is null";
                }
            }
            string showFilterdRegName = "";
            if (firstname != "")
            {
                showFilterdRegName += "and r.[FirstName] = '" + SqlLiteral(firstname) + "' ";
                sqlDate = "";
            }
            if (lastname != "")
            {
                showFilterdRegName += "and r.[LastName] = '" + SqlLiteral(lastname) + "' ";
                sqlDate = "";
            }

            
            SortableBindingList<InventoryDisplayItem> items = new SortableBindingList<InventoryDisplayItem>();

            // DISTINCT collapses identical joined rows here in place of the per-code check used
            // locally, and Verified comes from a column of the global table. Weights use the
            // invariant culture, so the decimal separator is always a period.
            string cmd = @"SELECT distinct
	               g.[StockNumber]
                  ,g.[LocationCode]
                  ,g.[DiamondCode]
                  ,g.[ShapeName]
                  ,g.[ShapeCategoryName]
                  ,g.[Weight]
                  ,g.[Dimension1]
                  ,g.[Dimension2]
                  ,g.[Depth]
                  ,g.[DateCreated]
                  ,g.[IsLostOrStolen]
                  ,r.[FirstName]
                  ,r.[LastName]
	              ,case when g.[IsVerifiedWithLost] is null then 'NO' else 'YES' end as [Verified]
                ,case when r.[regID] is null then 'NO' else 'YES' end as [Registered]
              FROM [GlobalFendevo] g
            left join [GlobalRegistration] r on g.[DiamondCode] = r.[DiamondCode]         
                where " + sqlDate + "g.[Weight] >= " + weight_from.ToString(CultureInfo.InvariantCulture) + " and g.[Weight] <= " + weight_to.ToString(CultureInfo.InvariantCulture) + " " + locationCodesPart + shapeCodesPart + shapeCatergoriesPart + id_filterization + showFilterdRegName + showRegistered + " \r\n            order by IsLostOrStolen desc, g.[DateCreated] desc\r\n            ";

            // The full SQL text is logged before it is sent.
            gpConfig.Logging.LogMessage(cmd);
            List<GPGlobalInventorySearchResult> results = ALRELIA.GP.Logic.Managers.WS.WSManager.GetGobalInventory(cmd);
            if (results == null) return items;

            int counter = 1;
            foreach (var row in results)
            {
                   // No second photo lookup is made for global rows, so the flag is always "NO".
                   string secPhoto = "NO";
                
                
                InventoryDisplayItem item = new InventoryDisplayItem(counter, row.StockNumber,
                    row.DiamondCode, row.DateCreated, row.Shape, row.ShapeCat, row.LocationCode,
                    row.Weight, row.Dim1, row.Dim2, row.Depth, row.Verified, row.LostOrStolen,
                    row.Registered, row.FirstName, row.LastName, secPhoto);

                counter++;

                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Runs a fixed query for three listed stock numbers at location "GCS1" through the same
        /// web service. Rows are mapped the same way as in GetGobalInventory.
        /// </summary>
        public static SortableBindingList<InventoryDisplayItem> GetGobalInventoryALRELIAIndia(string INMNumber)
        {

            SortableBindingList<InventoryDisplayItem> items = new SortableBindingList<InventoryDisplayItem>();


            string cmd = @"SELECT distinct
            	               g.[StockNumber]
                              ,g.[LocationCode]
                              ,g.[DiamondCode]
                              ,g.[ShapeName]
                              ,g.[ShapeCategoryName]
                              ,g.[Weight]
                              ,g.[Dimension1]
                              ,g.[Dimension2]
                              ,g.[Depth]
                              ,g.[DateCreated]
                              ,g.[IsLostOrStolen]
                              ,r.[FirstName]
                              ,r.[LastName]
            	              ,case when g.[IsVerifiedWithLost] is null then 'NO' else 'YES' end as [Verified]
                            ,case when r.[regID] is null then 'NO' else 'YES' end as [Registered]
                          FROM [GlobalFendevo] g
                        left join [GlobalRegistration] r on g.[DiamondCode] = r.[DiamondCode]         
                            where " + 
                            " StockNumber in ('INM182554',\r\n'INM182565',\r\n'INM183242')"+ "and g.[LocationCode] = 'GCS1' " +
                         "order by IsLostOrStolen desc, g.[DateCreated] desc ";

            gpConfig.Logging.LogMessage(cmd);
            List<GPGlobalInventorySearchResult> results = ALRELIA.GP.Logic.Managers.WS.WSManager.GetGobalInventory(cmd);
            if (results == null) return items;

            int counter = 1;
            foreach (var row in results)
            {
                string secPhoto = "NO";


                InventoryDisplayItem item = new InventoryDisplayItem(counter, row.StockNumber,
                    row.DiamondCode, row.DateCreated, row.Shape, row.ShapeCat, row.LocationCode,
                    row.Weight, row.Dim1, row.Dim2, row.Depth, row.Verified, row.LostOrStolen,
                    row.Registered, row.FirstName, row.LastName, secPhoto);

                counter++;

                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil. A null stays null, and string concatenation turns that into an empty
        /// literal ''.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
