using Braroro.Elvovia.TC.Libs.DataModels.Lock;

namespace Braroro.Elvovia.TC.LockManager.Api
{
    /// <summary>
    /// Representation of lock of a object.
    /// </summary>
    public class GetLockByObjectResultDto
    {
        /// <summary>
        /// True exactly when Lock is non-null, because the controller sets both from one value.
        /// </summary>
        public bool IsLocked { get; set; }

        public LockDto Lock { get; set; }

    }
}
