/*
 * Authenticates users and reads user records. In the Standard edition no database is used: LogIn
 * and SelectLogin both return a built-in active Admin user whatever the input. Otherwise both read
 * the user joined with its level from SQL Server by login name; LogIn then rejects missing or
 * inactive users and, unless both the call and the stored record are marked Windows, compares the
 * stored password with the one given. GetUserList returns every active user with its level.
 */
using System.Collections.Generic;
using System.Data;
using ALRELIA.GP.Logic.Entities;
using System.Data.SqlClient;
using ALRELIA.GP.Common;
using System.Security.Principal;

namespace ALRELIA.GP.Logic.Managers
{
    /// <summary>
    /// For security
    /// </summary>
    public class SecurityManager
    {
        /// <summary>
        /// Read once when the class is first used; GetUser and GetUserList always connect to SQL
        /// Server with it, whatever the edition.
        /// </summary>
        private static string _connectionString = System.Configuration.ConfigurationManager.AppSettings["ConnectionString"];

        /// <summary>
        /// Returns the user or throws UserNotFoundException; the same exception covers an unknown,
        /// inactive or wrong-password user, so a caller cannot tell these apart.
        /// </summary>
        public static User LogIn(string userName, string password, bool isWindows)
        {
            User user = null;

            if (Config.Edition == "Standard")
            {
                user = new User();
                user.FullName = "";
                user.IsActive = true;
                user.LoginName = "Standard";
                user.Password = "";
                user.UserLevel = new UserLevel();
                user.UserLevel.levelName = "Admin";

                return user;
            }
            else
            {

                user = GetUser(userName);
                if (user == null || !user.IsActive)
                    throw new UserNotFoundException();

                // The password check is skipped only when the caller logs in through Windows and
                // the stored user is a Windows user; isWindows true with IsWindows false still
                // requires the password, compared exactly and case-sensitively.
                if (!isWindows || !user.IsWindows)
                {
                    if (user.Password != password)
                        throw new UserNotFoundException();
                }

                return user;
            }
        }

        /// <summary>
        /// Unlike LogIn, returns null for an unknown user outside the Standard edition and checks
        /// neither IsActive nor the password.
        /// </summary>
        public static User SelectLogin(string userName)
        {
            User user = null;

            if (Config.Edition == "Standard")
            {
                user = new User();
                user.FullName = "";
                user.IsActive = true;
                user.LoginName = "Standard";
                user.Password = "";
                user.UserLevel = new UserLevel();
                user.UserLevel.levelName = "Admin";

                return user;
            }
            else
            {
                user = GetUser(userName);

                return user;
            }

        }

        /// <summary>
        /// Returns the first joined row for the login name, passed as a parameter, or null when
        /// none; a user whose level code has no row in UserLevels is not found because of the inner
        /// join.
        /// </summary>
        private static User GetUser(string userName)
        {
            User user = null;

            SqlConnection conn = new SqlConnection(_connectionString);

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;

            cmd.CommandText = @"SELECT a.*, b.* from [dbo].[Users] a, [dbo].[UserLevels] b where [LoginName] = @userName 
                                and a.[UserLevelCode] = b.[UserLevelCode] ";

            cmd.Parameters.AddWithValue("@userName", userName);

            conn.Open();

            SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            // A DBNull in any column read here makes its cast throw.
            if (reader.Read())
            {
                user = new User();
                user.LoginName = (string)reader["LoginName"];
                user.IsWindows = (bool)reader["IsWindows"];
                user.IsActive = (bool)reader["IsActive"];
                user.Password = (string)reader["Password"];
                user.FullName = (string)reader["FullName"];
                user.UserLevel = new UserLevel();
                user.UserLevel.levelName = (string)reader["UserLevelCode"];
                user.UserLevel.CanCapture = (bool)reader["CanCapture"];
            }
            // Closing the reader also closes the connection because of CloseConnection.
            reader.Close();

            return user;
        }
        /// <summary>
        /// Builds a fresh list with one entry per active user that has a matching level row; with
        /// no such users the list is empty, not null.
        /// </summary>
        public static List<User> GetUserList()
        {
            List<User> list = new List<User>();

            SqlConnection conn = new SqlConnection(_connectionString);

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;

            cmd.CommandText = @"SELECT a.*, b.* from [dbo].[Users] a, [dbo].[UserLevels] b where  a.[UserLevelCode] = b.[UserLevelCode] and a.IsActive = 1";

            conn.Open();

            SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);

            while (reader.Read())
            {
                User user = new User();
                user.LoginName = (string)reader["LoginName"];
                user.IsWindows = (bool)reader["IsWindows"];
                user.IsActive = (bool)reader["IsActive"];
                user.Password = (string)reader["Password"];
                user.FullName = (string)reader["FullName"];
                user.UserLevel = new UserLevel();
                user.UserLevel.levelName = (string)reader["UserLevelCode"];
                user.UserLevel.CanCapture = (bool)reader["CanCapture"];

                list.Add(user);
            }
            reader.Close();

            return list;
        }
    }
}
