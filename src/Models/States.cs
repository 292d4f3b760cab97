namespace FendeDor.Models;

public enum DeviceUpdateAvailability
{
    Available,
    AlreadyCurrent,
    BetterDriverExists,
    NoRegisteredDriver,
    CannotVerifyCurrentDriver,
    ConnectionPending
}

public enum DeviceUpdateState
{
    Installed,
    RebootRequired,
    AlreadyCurrent,
    RescanRequired,
    ApplicationRequiredButNotApplied,
    VerificationFailed,
    ConnectionPending,
    Cancelled,
    Failed
}

public enum InfRegistrationState
{
    Pending,
    Registering,
    Registered,
    Reused,
    Failed
}
