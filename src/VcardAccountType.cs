/*
 * Card account kinds; None is zero, the value of an unset field.
 */
namespace Zalvario.Meep.Connector
{
    public enum VcardAccountType
    {
        None, PreFunded, Credit
    }
}
