/*
 * Data contract describing one processed file: its file id, original name, batch id, bank id and
 * bank account name.
 */
using System.Runtime.Serialization;

namespace Zalvario.Meep.Connector
{
    [DataContract]
    internal class AcomProcessedFile
    {
        [DataMember]
        public int FileId { get; set; }
        [DataMember]
        public string OriginalFileName { get; set; }
        [DataMember]
        public int BatchId { get; set; }
        [DataMember]
        public string BankAccountName { get; set; }
        [DataMember]
        public int BankId { get; set; }
    }
}
