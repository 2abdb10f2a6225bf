using System.Runtime.Serialization;

namespace Zalvario.Meep.Connector
{
    /// <summary>
    /// Data contract for a file that the provider has ready; the member names are the JSON names.
    /// </summary>
    [DataContract]
    internal class AcomAvailableFile
    {
        [DataMember]
        public int fileId { get; set; }
        [DataMember]
        public int bankId { get; set; }
    }
}
