/*
 * Holds process-wide static state: a search time span, the current user and an integer counter.
 */
using System;
using ALRELIA.GP.gpConfig;
using ALRELIA.GP.Logic.Entities;

namespace ALRELIA.GP.Logic.Managers
{
    public class ContextManager
    {
        public static TimeSpan SearchTime;
        public static User CurrentUser;
        
        public static int tmpCounter = 50105101;

    }
}
