using System.Collections.Generic;

namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// The state and the cities of a zip code (table ZipcodeData).
    /// </summary>
    public class State_Cities_Zip
    {
        public string State;
        /// <summary>
        /// Cities is not created here and stays null until it is assigned.
        /// </summary>
        public List<string> Cities;
    }
}
