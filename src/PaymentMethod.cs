/*
 * Payment methods, with the same names and underlying values as AcomPaymentMethod.
 */
namespace Zalvario.Meep.Connector
{
    internal enum PaymentMethod
    {
        Check, Eft, VCard
    }
}
