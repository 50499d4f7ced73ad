/*
 * Lock events that can raise a notification; each is matched to its configuration by use case.
 */
namespace Braroro.Elvovia.TC.LockManager.Config
{
    public enum NotificationUseCase
    {
        ChangeLockUserRequested,

        ChangeLockUserAccepted,

        ChangeLockUserRejected,

        LockExpiringReminder,

        ForceUnlockUserRequest,

        AcceptUnlockDevice
    }
}
