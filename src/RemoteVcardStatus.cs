namespace Zalvario.Meep.Connector
{
    /// <summary>
    /// The provider's card status as stored in MEEP_VcardRemoteStatus; its values are kept as read.
    /// </summary>
    internal enum RemoteVcardStatus
    {
    }
}
