namespace ALRELIA.GP.Logic.Managers
{
    public class ConfigManager
    {
        /// <summary>
        /// The 54 bytes put before every BMP that is stored or sent; every reader skips them.
        /// </summary>
        public static readonly byte[] BitmapExtraBytes = new byte[54];
    }
}
