/*
 * Request body for ChangeLockUser, which moves the lock on an object to NewUserId with a new
 * ExpirationTime.
 */
using System;

namespace Braroro.Elvovia.TC.LockManager.Api
{
    public class ChangeLockUserCmd
    {
        public long ObjectTypeId { get; set; }

        public long NewUserId { get; set; }

        public string ObjectId { get; set; }

        public DateTime ExpirationTime { get; set; }
    }
}
