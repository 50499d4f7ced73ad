/*
 * Request body for RejectChangeLockUser; the refusal is sent to NewUserId together with Note.
 */
namespace Braroro.Elvovia.TC.LockManager.Api
{
    public class RejectChangeLockUserCmd
    {
        public long ObjectTypeId { get; set; }

        public long NewUserId { get; set; }

        public string ObjectId { get; set; }

        public string Note { get; set; }
    }
}
