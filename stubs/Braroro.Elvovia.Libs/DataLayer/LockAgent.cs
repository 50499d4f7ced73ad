// Stands in for the maker's libraries Braroro.Elvovia.TC.Libs.DataLayer.Lock and .Notifications: tables in the folder of the connection string "Database".
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Lock;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Lock
{
    public interface ILockAgent
    {
        bool LockObject(long objectTypeId, long userId, string objectId, DateTime expirationTime);

        bool UpdateLockExpirationTime(long objectTypeId, string objectId, DateTime expirationTime);

        LockDto GetLockByObject(long objectTypeId, string objectId);

        bool UnlockObject(long objectTypeId, string objectId);

        bool ChangeLockUser(long objectTypeId, long newUserId, string objectId, DateTime expirationTime);

        /// <summary>
        /// Marks the locks that expire within checkPeriod seconds.
        /// </summary>
        void UpdateLock(int checkPeriod);

        List<LockDto> GetExpiringLocks();

        void DeleteExpiredLocks();

        Asset GetDescriptionControllerById(string code);
    }

    /// <summary>
    /// The table Lock, one lock per object; the controllers come from the asset agent.
    /// </summary>
    public class LockAgent : ILockAgent
    {
        private readonly JsonTable<LockDto> locks;
        private readonly IAssetAgent assetAgent;

        public LockAgent(IConfiguration configuration, IAssetAgent assetAgent)
        {
            locks = new JsonTable<LockDto>(configuration.GetConnectionString("Database"), "Lock", e => Key(e.ObjectTypeId, e.ObjectId));
            this.assetAgent = assetAgent;
        }

        /// <summary>
        /// False while another user holds an unexpired lock; the holder renews it.
        /// </summary>
        public bool LockObject(long objectTypeId, long userId, string objectId, DateTime expirationTime)
        {
            var current = GetLockByObject(objectTypeId, objectId);
            if (current != null && current.UserId != userId && !IsExpired(current))
            {
                return false;
            }

            locks.Set(new LockDto { ObjectTypeId = objectTypeId, ObjectId = objectId, UserId = userId, LockExpirationTime = expirationTime });
            return true;
        }

        public bool UpdateLockExpirationTime(long objectTypeId, string objectId, DateTime expirationTime) =>
            Change(objectTypeId, objectId, e => e.LockExpirationTime = expirationTime);

        public LockDto GetLockByObject(long objectTypeId, string objectId) => locks.Get(Key(objectTypeId, objectId));

        public bool UnlockObject(long objectTypeId, string objectId)
        {
            var current = GetLockByObject(objectTypeId, objectId);
            if (current != null)
            {
                locks.Delete(current);
            }

            return current != null;
        }

        public bool ChangeLockUser(long objectTypeId, long newUserId, string objectId, DateTime expirationTime) =>
            Change(objectTypeId, objectId, e =>
            {
                e.UserId = newUserId;
                e.LockExpirationTime = expirationTime;
            });

        public void UpdateLock(int checkPeriod)
        {
            var limit = Clock.Now.AddSeconds(checkPeriod);
            var expiring = locks.GetAll().Where(e => !e.Expiring && e.LockExpirationTime.ToUniversalTime() <= limit).ToList();
            expiring.ForEach(e => e.Expiring = true);
            locks.Set(expiring, null, null);
        }

        public List<LockDto> GetExpiringLocks() => locks.GetAll().Where(e => e.Expiring && !IsExpired(e)).ToList();

        public void DeleteExpiredLocks()
        {
            foreach (var expired in locks.GetAll().Where(IsExpired))
            {
                locks.Delete(expired);
            }
        }

        public Asset GetDescriptionControllerById(string code) => assetAgent.Select(new List<AssetType> { AssetType.Controller }).FirstOrDefault(e => e.Code == code);

        /// <summary>
        /// Changes an existing lock, which is no longer marked as expiring; false when there is none.
        /// </summary>
        private bool Change(long objectTypeId, string objectId, Action<LockDto> change)
        {
            var current = GetLockByObject(objectTypeId, objectId);
            if (current == null)
            {
                return false;
            }

            change(current);
            current.Expiring = false;
            locks.Set(current);
            return true;
        }

        private static bool IsExpired(LockDto lockDto) => lockDto.LockExpirationTime.ToUniversalTime() <= Clock.Now;

        private static string Key(long objectTypeId, string objectId) => $"{objectTypeId}_{objectId}";
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Notifications
{
    public interface INotificationAgent
    {
        string GetFullname(int userId);
    }

    /// <summary>
    /// The table User.
    /// </summary>
    public class NotificationAgent : INotificationAgent
    {
        private readonly JsonTable<User> users;

        public NotificationAgent(IConfiguration configuration)
        {
            users = new JsonTable<User>(configuration.GetConnectionString("Database"), "User", e => e.Id.ToString());
        }

        public string GetFullname(int userId) => users.Get(userId.ToString())?.FullName;
    }
}
