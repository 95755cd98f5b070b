/*
 * Logon outcomes; values count up from Success at zero, so reordering changes stored numbers.
 */
namespace MibeRen.ADUserMgmt.Service
{
    public enum LogonStatus
    {
        Success,
        PasswordIncorrect,
        PasswordExpired,
        AccountDisabled,
        AccountLocked,
        InvalidHours,
        TrustedRelationShipFailure,
        InvalidUser,
        ApplicationDeleted,
        EnrollNotAllowed,
        AccountExpired,
        RfidEnrollFail,
        RfidDeactivated
    }
}
