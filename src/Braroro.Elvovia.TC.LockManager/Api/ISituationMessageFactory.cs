/*
 * Contract for turning a lock event into situation messages for a notification use case, with
 * optional recipient, requester and note.
 */
using System;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.LockManager.Config;

namespace Braroro.Elvovia.TC.LockManager.Api
{
    public interface ISituationMessageFactory
    {
        SituationCollection Create(long? userRecipientId, string objectId, DateTime lockExpirationTime, NotificationUseCase useCase, long? requestingUserId, long objectTypeId, string note = null);
    }
}
