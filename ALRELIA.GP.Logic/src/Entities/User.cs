/*
 * Holds one user's login name, display name, password, Windows-login flag, active flag and access
 * level as plain public fields.
 */
namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// User information
    /// </summary>
    public class User
    {
        public string LoginName;
        public string FullName;
        public string Password;
        public bool IsWindows;
        public bool IsActive;
        public UserLevel UserLevel;
    }
}
