namespace ALRELIA.GP.Logic.Managers.WS
{
    /// <summary>
    /// The Fendevo server a live search goes to: the global one ("FendevoGlobalServerHost") or India's (Config.Host_Server_URL).
    /// </summary>
    public enum WSserver
    {
        GIA_Global,
        /// <summary>
        /// Declaration order fixes the values: GIA_Global is 0, GIA_India is 1.
        /// </summary>
        GIA_India
    }
}
