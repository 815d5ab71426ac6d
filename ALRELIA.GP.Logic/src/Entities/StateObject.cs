namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// A state of a country (table def_States).
    /// </summary>
    public class StateObject
    {
        public string StateName;
        public string StateAbrv;
        public string Countryname;

        /// <summary>
        /// Stores the three values as given; no null or format checks are made.
        /// </summary>
        public StateObject(string stateName, string stateAbrv, string countryName)
        {
            this.StateName = stateName;
            this.StateAbrv = stateAbrv;
            this.Countryname = countryName;
        }
    }
}
