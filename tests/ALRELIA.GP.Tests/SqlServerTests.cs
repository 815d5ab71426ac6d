using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SqlServerStub;
using Xunit;

namespace ALRELIA.GP.Tests
{
    /// <summary>Mono's SqlClient against the SQL Server stand-in, which each test starts on a free port.</summary>
    // the stand-in's listener is process-wide: with the SQL Server edition's jobs (SqlServerJobsTests), which set Edition
    [Collection("Config file")]
    public class SqlServerTests : IDisposable
    {
        readonly string _data = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N"));
        readonly string _connection;

        public SqlServerTests()
        {
            string stubs = Path.Combine(RepoRoot(), "stubs", "SqlServer");
            SqlServer.AddLogin(_data, "gp", "gp");
            SqlServer.CreateDatabase(_data, "GlobalFendevo", Path.Combine(stubs, "GlobalFendevo.sql"));
            SqlServer.CreateDatabase(_data, "ALRELIAGrading", Path.Combine(stubs, "Procedures.sql"), Path.Combine(stubs, "ALRELIAGrading.sql"));
            _connection = Start(_data);
        }

        /// <summary>Starts the stand-in on a free port; returns the connection string of login gp, its database left to add.</summary>
        internal static string Start(string data)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            SqlServer.Start(port, data);
            return "Data Source=127.0.0.1," + port + ";User ID=gp;Password=gp;Initial Catalog=";
        }

        public void Dispose()
        {
            SqlServer.Stop();
            SqlConnection.ClearAllPools();
            Directory.Delete(_data, true);
        }

        internal static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ALRELIA.GP.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        [Fact]
        public void ParametrisedRowsAndProceduresRoundTripWithTheirTypes()
        {
            DateTime created = new DateTime(2024, 5, 6, 7, 8, 9, 500);
            using (SqlConnection cn = new SqlConnection(_connection + "GlobalFendevo"))
            {
                cn.Open();
                SqlCommand insert = new SqlCommand(@"INSERT INTO [dbo].[GlobalLightPerformance] ([DiamondCode], [DateCreated], [ImgCENTER], [ImgTR], [TotalNumberSpot], [SymScore])
                    VALUES (@DiamondCode, @DateCreated, @Img, @ImgTR, @Spots, @SymScore)", cn);
                insert.Parameters.AddWithValue("@DiamondCode", "TST1-1001");
                insert.Parameters.AddWithValue("@DateCreated", created);
                insert.Parameters.AddWithValue("@Img", new byte[20000]);
                insert.Parameters.AddWithValue("@ImgTR", DBNull.Value);
                insert.Parameters.AddWithValue("@Spots", 412);
                insert.Parameters.AddWithValue("@SymScore", 0.8125m);
                Assert.Equal(1, insert.ExecuteNonQuery());
                new SqlCommand("CREATE TABLE Sample (Id bigint, Flag bit, Ratio float, Code varchar(20))", cn).ExecuteNonQuery();
                SqlCommand sample = new SqlCommand("INSERT INTO Sample VALUES (@Id, @Flag, @Ratio, @Code)", cn);
                sample.Parameters.AddWithValue("@Id", 5000000000L);
                sample.Parameters.AddWithValue("@Flag", true);
                sample.Parameters.AddWithValue("@Ratio", 2.25);
                sample.Parameters.Add("@Code", SqlDbType.VarChar, 20).Value = "A-1";
                Assert.Equal(1, sample.ExecuteNonQuery());

                SqlCommand select = new SqlCommand("SELECT * FROM [GlobalLightPerformance] WHERE [DiamondCode] = @DiamondCode; SELECT * FROM Sample", cn);
                select.Parameters.AddWithValue("@DiamondCode", "TST1-1001");
                using (SqlDataReader reader = select.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(created, (DateTime)reader["DateCreated"]);
                    Assert.Equal(20000, ((byte[])reader["ImgCENTER"]).Length);
                    Assert.Equal(DBNull.Value, reader["ImgTR"]);
                    Assert.Equal(412, (int)reader["TotalNumberSpot"]);
                    Assert.Equal("0.8125", ((decimal)reader["SymScore"]).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Assert.True(reader.NextResult() && reader.Read());
                    Assert.Equal(5000000000L, (long)reader["Id"]);
                    Assert.True((bool)reader["Flag"]);
                    Assert.Equal(2.25, (double)reader["Ratio"]);
                    Assert.Equal("A-1", (string)reader["Code"]);
                }
            }
            using (SqlConnection cn = new SqlConnection(_connection + "ALRELIAGrading"))
            {
                cn.Open();
                SqlCommand proc = new SqlCommand("g8_lv_om_AddItemComments", cn);
                proc.CommandType = CommandType.StoredProcedure;
                proc.Parameters.AddWithValue("@LabUserId", 7);
                proc.Parameters.AddWithValue("@ControlNumber", "12345678");
                proc.Parameters.AddWithValue("@Comment", "Fendevo captured");
                proc.ExecuteNonQuery();
                Assert.Equal("Fendevo captured", new SqlCommand("SELECT Comment FROM lv_om_ItemComments WHERE LabUserId = 7", cn).ExecuteScalar());
            }
        }

        [Fact]
        public void RolledBackInsertIsGone()
        {
            using (SqlConnection cn = new SqlConnection(_connection + "GlobalFendevo"))
            {
                cn.Open();
                SqlTransaction tran = cn.BeginTransaction(IsolationLevel.RepeatableRead);
                SqlCommand insert = new SqlCommand("INSERT INTO GlobalLightPerformance (DiamondCode, DateCreated) VALUES (@d, @t)", cn, tran);
                insert.Parameters.AddWithValue("@d", "TST1-1002");
                insert.Parameters.AddWithValue("@t", DateTime.Now);
                insert.ExecuteNonQuery();
                Assert.Equal(1, new SqlCommand("SELECT COUNT(*) FROM GlobalLightPerformance", cn, tran).ExecuteScalar());
                tran.Rollback();
                Assert.Equal(0, new SqlCommand("SELECT COUNT(*) FROM GlobalLightPerformance", cn).ExecuteScalar());
            }
        }

        [Fact]
        public void FailuresComeBackAsSqlExceptions()
        {
            Assert.Throws<SqlException>(() => new SqlConnection(_connection.Replace("Password=gp", "Password=xx") + "GlobalFendevo").Open());
            // SqlClient retries a login to a missing database (error 4060) after ConnectRetryInterval unless told not to
            Assert.Throws<SqlException>(() => new SqlConnection("ConnectRetryCount=0;" + _connection + "NoSuchDatabase").Open());
            using (SqlConnection cn = new SqlConnection(_connection + "GlobalFendevo"))
            {
                cn.Open();
                Assert.Throws<SqlException>(() => new SqlCommand("SELECT * FROM NoSuchTable", cn).ExecuteReader());
                SqlCommand proc = new SqlCommand("NoSuchProcedure", cn);
                proc.CommandType = CommandType.StoredProcedure;
                Assert.Throws<SqlException>(() => proc.ExecuteNonQuery());
                Assert.Equal(0, new SqlCommand("SELECT COUNT(*) FROM GlobalLightPerformance", cn).ExecuteScalar());
            }
        }
    }
}
