/*
 * Contract for building SituationMessage notifications about an asset's user-set downtime and its
 * return online.
 */
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using System;

namespace Braroro.Elvovia.TC.Omnia.OfflineManager.BusinessLogic
{
    public interface ISituationMessageFactory
    {
        /// <summary>
        /// Expiration is nullable here, unlike the expiring variant, which requires both a date and
        /// a user id.
        /// </summary>
        SituationMessage CreateDownByUser(Asset asset, DateTime? expiration, string reason, string note);

        SituationMessage CreateDownByUserExpiring(Asset asset, DateTime expiration, int userId);

        SituationMessage CreateBringBackOnline(Asset asset);
    }
}
