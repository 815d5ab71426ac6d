/*
 * Holds a shape name and its category name and formats them for display.
 */
using System;
using System.Data.SqlClient;

namespace ALRELIA.GP.Logic
{
    public class ShapeObject
    {
        public string ShapeName;
        public string ShapeCatName;

        public ShapeObject(string shapeName, string shapeCatName)
        {
            this.ShapeName = shapeName;
            this.ShapeCatName = shapeCatName;
        }

        public override string ToString()
        {
            // Different names show both, e.g. Oval and Fancy give "Oval ... (FANCY)"; equal names
            // show just the shape name.
            if (ShapeName != ShapeCatName)
                return ShapeName + " ... (" + ShapeCatName.ToUpper() + ")";

            return ShapeName;
        }

    }
}
