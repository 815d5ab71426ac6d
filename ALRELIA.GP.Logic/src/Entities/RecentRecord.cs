using System;

namespace ALRELIA.GP.Logic.Entities
{
    public class RecentRecord
    {
        public String StoneNumber;
        /// <summary>
        /// Datum posledni zmeny objektu, ktery byl naposledy zobrazen v listu.
        /// </summary>
        public DateTime DateModified;
        public String ShapeCatName;
        /// <summary>
        /// Decimal keeps the weight exact, without binary floating-point rounding.
        /// </summary>
        public decimal Weight;
        public String ShapeName;
    }
}
