/*
 * Chooses the database provider by edition: when the configured edition is exactly "Standard" the
 * three factories build SQL Server Compact objects against a local file, otherwise SQL Server
 * objects using the ConnectionString app setting. Callers get provider-neutral interfaces, and all
 * three factories read the same edition value, so their objects always match.
 */
using System.Data.SqlClient;
using ALRELIA.GP.Common;

using System.Data;

using System.Data.SqlServerCe;

namespace ALRELIA.GP.Logic.Managers
{
    class MyDB
    {
        /// <summary>
        /// Read once when the class is first used, so a later change to the edition in the same
        /// process is not seen.
        /// </summary>
        static string _edition = Config.Edition;

        private static string _connectionString = System.Configuration.ConfigurationManager.AppSettings["ConnectionString"];

        internal static IDbConnection GetSqlConnection()
        {
            if (_edition == "Standard")
            {
                return new SqlCeConnection(@"Data Source = Fendevo.sdf; Password = '<SDF_PASSWORD>'");
            }
            else
            {
                return new SqlConnection(_connectionString);
            }
        }

        internal static IDbCommand GetSqlCommand()
        {
            if (_edition == "Standard")
            {
                return new SqlCeCommand();
            }
            else
            {
                return new SqlCommand();
            }
        }

        internal static IDbDataParameter GetSqlParameter(string name, object value)
        {
            if (_edition == "Standard")
            {
                return new SqlCeParameter(name, value);
            }
            else
            {
                return new SqlParameter(name, value);
            }
        }
    }
}
