/*
 * Input for unlocking an object: object type and id, acting user, a note and a new user id.
 */
namespace Braroro.Elvovia.TC.LockManager.Api
{
    public class UnlockObjectCmd
    {
        public long ObjectTypeId { get; set; }

        public string ObjectId { get; set; }

        public long UserId { get; set; }

        public string Note { get; set; }
        
        public long NewUserId { get; set; }
    }
}
