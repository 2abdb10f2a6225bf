/*
 * Card states; Pending is zero, so an unset status reads as Pending.
 */
namespace Zalvario.Meep.Connector
{
    internal enum VcardStatus
    {
        Pending, CommitSucceed, CommitPartiallySucceed
    }
}
