/*
 * The provider's payment methods, with the same names and order as PaymentMethod.
 */
namespace Zalvario.Meep.Connector
{
    internal enum AcomPaymentMethod
    {
        Check, Eft, VCard
    }
}
