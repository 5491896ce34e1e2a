namespace PelvaZa.BaseComm
{
    /// <summary>
    /// Connection states, handed as the first item of the object[] given to
    /// Controller.connectionStatus.
    /// </summary>
    public enum Constants : int
    {
        ConnectionSuccessfull = 0,
        ConnectionFailed,
        ConnectionForceClosed,
        ConnectionClosed,
    }
}
