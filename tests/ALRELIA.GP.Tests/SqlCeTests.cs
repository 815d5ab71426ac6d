using System;
using System.Data;
using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    // The Standard edition's local database (Fendevo.sdf, made from Database/Fendevo.sql by the SQL CE stand-in),
    // reached through MyDB with the T-SQL text of the managers.
    [Collection("Config file")]
    public class SqlCeTests
    {
        static object Scalar(string sql, string name, object value)
        {
            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = cn;
            cmd.CommandText = sql;
            cmd.Parameters.Add(MyDB.GetSqlParameter(name, value));
            cn.Open();
            try
            {
                return cmd.ExecuteScalar();
            }
            finally
            {
                cn.Close();
            }
        }

        static string NewLocation()
        {
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 7).ToUpper();
        }

        // DataManager.SaveRecord's numbering: 1000 for a location's first stone, then the highest + 1
        [Fact]
        public void StoneIdsOfALocationStartAt1000ThenFollowTheHighest()
        {
            const string nextId = "if exists (Select StoneID from Fendevos where locationcode =@LocationCode)\r\n\t                    Select  max(StoneID)+1 from Fendevos where locationcode =@LocationCode\r\n                    else\r\n\t                    Select 1000";
            string location = NewLocation();

            Assert.Equal(1000, (int)Scalar(nextId, "@locationCode", location));
            Scalar("insert into [Fendevos]([StoneID], [LocationCode], [DiamondCode]) values (1041, @LocationCode, 'X')", "@LocationCode", location);
            Assert.Equal(1042, (int)Scalar(nextId, "@locationCode", location));
        }

        // a stone saved with getdate() reads back as GetGPRecord reads it: TOP 1, ISNULL, and SQL Server's types
        [Fact]
        public void SavedStoneReadsBackWithSqlServerTypes()
        {
            string location = NewLocation();
            IDbConnection cn = MyDB.GetSqlConnection();
            IDbCommand cmd = MyDB.GetSqlCommand();
            cmd.Connection = cn;
            cmd.CommandText = @"insert into [Fendevos]([StoneID], [LocationCode], [DiamondCode], [StoneNumber], [ShapeName], [Weight], [NbNeurons], [Image], [Registered], [RegisteredOn])
                values (1000, @LocationCode, @DiamondCode, @StoneNumber, 'Round Brilliant', @Weight, @NbNeurons, @Image, @Registered, getdate())";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", location));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@DiamondCode", location + "-1000"));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@StoneNumber", location + "S"));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Weight", 1.25m));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@NbNeurons", 321));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Image", new byte[] { 1, 2, 3 }));
            cmd.Parameters.Add(MyDB.GetSqlParameter("@Registered", 1));
            cn.Open();
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();

            cmd.CommandText = @"SELECT top 1 g.[Weight], g.[Image], g.[NbNeurons], g.[LostOrStolen]
                ,isnull(g.[RegisteredOn],g.[DateCreated]) as DateRegistered
                FROM [Fendevos] g left join [Verifications] v on v.[StoneNumber] = g.[StoneNumber]
                where [DiamondCode] like '%' + @LocationCode + '%' order by VerificationID desc";
            cmd.Parameters.Add(MyDB.GetSqlParameter("@LocationCode", location));
            IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            Assert.True(reader.Read());
            Assert.Equal(1.25m, (decimal)reader["Weight"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])reader["Image"]);
            Assert.Equal(321, (int)reader["NbNeurons"]);
            Assert.False((bool)reader["LostOrStolen"]);
            Assert.InRange((DateTime)reader["DateRegistered"], DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
            Assert.False(reader.Read());
            reader.Close();
            Assert.Equal(ConnectionState.Closed, cn.State);
        }

        // the lookups of a new site's database, matched without regard to case as SQL Server does
        [Fact]
        public void LookupsOfTheSchemaAnswer()
        {
            Assert.Equal("Round", Scalar("SELECT [ShapeCategoryName] FROM [Shapes] WHERE [ShapeMapping] = @ShapeMapping", "@ShapeMapping", "rb"));
            Assert.Equal(51, (int)Scalar("SELECT count(*) FROM [def_States] WHERE [CountryName] = @c", "@c", "United States"));
            Assert.Equal(60, (int)Scalar("SELECT [MatchThresholdOne2One] FROM [Thresholds] WHERE ShapeCategoryName = @shapecategory", "@shapecategory", "Other"));
            Assert.Equal("False", Scalar("SELECT [Value] FROM [AdminSettings] WHERE [Key] = @k", "@k", "ListAllMatch"));
        }
    }
}
