namespace ALRELIA.GP.Logic.Managers.WS
{
    /// <summary>
    /// A queued transaction to the Fendevo server: GPSerializer writes it to the file GetFileName() names,
    /// GPDeserializer reads it back and sends it.
    /// </summary>
    public interface IGPSender
    {
        /// <summary>
        /// Two items whose names match replace each other in the queue; the later write wins.
        /// </summary>
        string GetFileName();

        void SendToGPServer();
    }
}
