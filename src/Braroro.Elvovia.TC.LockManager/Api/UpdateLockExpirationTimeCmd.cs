/*
 * Input for changing when a lock on an object of a given type expires.
 */
using System;

namespace Braroro.Elvovia.TC.LockManager.Api
{
    public class UpdateLockExpirationTimeCmd
    {
        public long ObjectTypeId { get; set; }
        public string ObjectId { get; set; }
        public DateTime ExpirationTime { get; set; }
    }
}
