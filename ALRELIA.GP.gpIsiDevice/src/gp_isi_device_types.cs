using System.Linq;
using System.Runtime.InteropServices;

namespace ALRELIA.GP.gpIsiDevice
{
    /**
    * \brief The perspec_s structure holds the necessary calculation 
    * results to convert the linear (column, row) to perspective (column, row).
    * 
    * Linear mapping means converting from position on a line or curve 
    * to a position on that line or curve that is linearly proportional.
    * This is a necessary step to convert image pixel coordinates to 
    * laser coordinates.
    *
    * Perspective mapping takes into account the non-linear density of 
    * rows and columns in an image of a perspective device, because the root ligula
    * is close to the lens and the far end of the ligula is far away and at an angle.
    */
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct Perspec
    {
        /// <summary>
        /// Field order and types must match the native struct exactly. With Pack = 8 the offsets
        /// are 0, 8, 10, 16, 24 and 32, for 40 bytes in all.
        /// </summary>
        [MarshalAs(UnmanagedType.R8)]
        public double new_col_pos;      /**< new column in perspective*/ 
        [MarshalAs(UnmanagedType.U2)]
        public short col1;      /**< column immediately before new_col_pos */ 
        /// <summary>
        /// Four bytes of padding follow col2 so that col1_frac starts on an 8-byte boundary at
        /// offset 16.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public short col2;      /**< column immediately after new_col_pos */ 
        [MarshalAs(UnmanagedType.R8)]
        public double col1_frac;        /**< fraction of way into col1 to new_col_pos */ 
        [MarshalAs(UnmanagedType.R8)]
        public double col2_frac;        /**< fraction of way into col2 to new_col_pos */ 
        [MarshalAs(UnmanagedType.R8)]
        public double col_height;       /**< the height of each row at new_col */ 
    };


    /**
    * \brief The DetectedLed_s structure holds the location of the LED
    * in row and column of the image, and the non-linear corners of the
    * LED. These values are used to 
    *  1) locate the spot where the laser is to hit, ie. the center of the LED.
    *  2) position the limits of the boundaries for 2D image search
    *     of the Source ID Number.
    */
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct DetectedLed_s
    {
        /// <summary>
        /// Ten doubles with no padding, 80 bytes. Corners run ll, ul, lr, ur rather than around the
        /// rectangle, and reordering them changes which native value lands in each field.
        /// </summary>
        [MarshalAs(UnmanagedType.R8)]
        public double ll_x;    /**< lower left corner x value */ 
        [MarshalAs(UnmanagedType.R8)]
        public double ll_y;    /**< lower left corner y value */ 
        [MarshalAs(UnmanagedType.R8)]
        public double ul_x;    /**< upper left corner x value */ 
        [MarshalAs(UnmanagedType.R8)]
        public double ul_y;    /**< upper left corner y value */ 
        [MarshalAs(UnmanagedType.R8)]
        public double lr_x;    /**< lower right corner x value */ 
        [MarshalAs(UnmanagedType.R8)]
        public double lr_y;    /**< lower right corner y value */ 
        [MarshalAs(UnmanagedType.R8)]
        public double ur_x;    /**< upper right corner x value */ 
        [MarshalAs(UnmanagedType.R8)]
        public double ur_y;    /**< upper right corner y value */ 
        [MarshalAs(UnmanagedType.R8)]
        public double center_x;    /**< center x value */ 
        [MarshalAs(UnmanagedType.R8)]
        public double center_y;    /**< center y value */ 
    }
}
