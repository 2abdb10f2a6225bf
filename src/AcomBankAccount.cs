using System.Runtime.Serialization;

namespace Zalvario.Meep.Connector
{
    /// <summary>
    /// Data contract for one of the provider's bank accounts; the member names are the JSON names.
    /// </summary>
    [DataContract]
    internal class AcomBankAccount
    {
        [DataMember]
        public int bankId { get; set; }
        [DataMember]
        public string bankAccountName { get; set; }
        [DataMember]
        public string bankName { get; set; }
        [DataMember]
        public string cardProviderAccountType { get; set; }
        [DataMember]
        public decimal? cardProviderCreditLimit { get; set; }
    }
}
