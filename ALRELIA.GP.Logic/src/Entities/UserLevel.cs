/*
 * Pairs a level name with a flag saying whether that level may capture.
 */
namespace ALRELIA.GP.Logic.Entities
{
    public class UserLevel
    {
        public string levelName;
        public bool CanCapture;
    }
}
