/*
 * Normalizes a scanned barcode: for a fixed set of configured location codes the input is returned
 * unchanged; otherwise a trimmed numeric code of at least ten characters beginning with "11" has
 * its next three characters replaced by the group code that DataManager maps them to, and every
 * other input comes back trimmed.
 */
using System;

namespace ALRELIA.GP.Logic.Helpers
{
    /// <summary>
    /// Helper class for converting Barcode code
    /// to prefix barcodes
    /// </summary>
    public class BarcodeHelper
    {
        public static string getBarcode(string barcode)
        {

            if (ALRELIA.GP.Common.Config.LocationCode == "FDG1" || ALRELIA.GP.Common.Config.LocationCode == "BEL1" || ALRELIA.GP.Common.Config.LocationCode == "FJD1" || ALRELIA.GP.Common.Config.LocationCode == "FDJ1" || ALRELIA.GP.Common.Config.LocationCode == "FDJ2" || ALRELIA.GP.Common.Config.LocationCode == "VKJ1" || ALRELIA.GP.Common.Config.LocationCode == "EXD1" || ALRELIA.GP.Common.Config.LocationCode == "NMB1")

            {
                return barcode;
            }
            else
            {

                string reciverCode = barcode.Trim();
                double v;
                // The length check of at least ten characters keeps both Substring calls below in
                // range, and codes that fail any test are returned trimmed without a lookup.
                if (reciverCode.Length < 10 || !reciverCode.StartsWith("11") || !double.TryParse(reciverCode, out v))
                {
                    return reciverCode;
                }
                else
                {
                    try
                    {
                        // Example: "1112345678901" gives barcodeNum "123" and, with a group code
                        // found, returns that code followed by "45678901".
                        string barcodeNum = reciverCode.Substring(2, 3);
                        string groupCode = Managers.DataManager.get_BarcodeGroupCode(barcodeNum);
                        if (string.IsNullOrEmpty(groupCode))
                        {
                            return reciverCode;
                        }
                        return groupCode + reciverCode.Substring(5, reciverCode.Length - 5);
                    }
                    catch
                    {
                        // A failing lookup never propagates and falls back to the trimmed code.
                        return reciverCode;
                    }
                }
            }
           
        }
    }
}
