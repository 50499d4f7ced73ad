/*
 * Request body for LockObject, naming the object, the locking user and when the lock expires.
 */
using System;

namespace Braroro.Elvovia.TC.LockManager.Api
{
    public class LockObjectCmd
    {
        public long ObjectTypeId { get; set; }

        public long UserId { get; set; }

        public string ObjectId { get; set; }

        public DateTime ExpirationTime { get; set; }
    }
}
