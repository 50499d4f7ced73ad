// Stands in for the maker's library Braroro.Elvovia.TC.Libs.DataModels.Lock.
using System;

namespace Braroro.Elvovia.TC.Libs.DataModels.Lock
{
    public class LockDto
    {
        public long ObjectTypeId { get; set; }

        public string ObjectId { get; set; }

        public long? UserId { get; set; }

        public DateTime LockExpirationTime { get; set; }

        /// <summary>
        /// Marked by UpdateLock when the lock expires within the check period.
        /// </summary>
        public bool Expiring { get; set; }
    }
}
