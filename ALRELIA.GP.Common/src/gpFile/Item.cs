using System.Collections.Generic;

namespace ALRELIA.GP.gpFile
{
    /// <summary>
    /// An item of a .gp transfer file: a registered stone and its components.
    /// </summary>
    public class Item
    {
        public int ItemId;
        public string StockNumber;
        public double Weight;
        public string MetalContent;
        public string MetalPurity;
        public string SerialNum1;
        public string SerialNum2;
        public List<Component> Components;

        public Item()
        {
            // Components starts empty rather than null, so callers can add to it or loop over it
            // at once.
            Components = new List<Component>();
        }
    }
}
