namespace Bat1.Connection
{
    /// <summary>
    /// Defines possible results of data transfer.
    /// </summary>
    public enum CommunicationState
    {
        /// <summary>
        /// The result is that there was no error.
        /// </summary>
        Ok = 0,
        /// <summary>
        /// No connection was established.
        /// </summary>
        NotConnect,
        /// <summary>
        /// Incorrect or incomplete data were entered.
        /// </summary>
        IncorrectData,
        /// <summary>
        /// Error while receiving or transmitting data.
        /// </summary>
        Error
    }
}
