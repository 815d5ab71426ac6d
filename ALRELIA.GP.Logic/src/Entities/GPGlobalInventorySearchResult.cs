/*
 * One inventory row held in plain public fields. Verified and Registered are strings rather than
 * flags, while LostOrStolen is a bool. DiamondCode and StockNumber are separate identifiers.
 */
using System;

namespace ALRELIA.GP.Logic.Entities
{
    /// <summary>
    /// One row of the global server's inventory.
    /// </summary>
    public class GPGlobalInventorySearchResult
    {
        public string DiamondCode;
        public string StockNumber;
        public string LocationCode;
        public string Shape;
        public string ShapeCat;
        public DateTime DateCreated;
        public decimal Weight;
        public decimal Dim1;
        public decimal Dim2;
        public decimal Depth;
        public bool LostOrStolen;
        public string Verified;
        public string Registered;
        public string FirstName;
        public string LastName;
    }
}
