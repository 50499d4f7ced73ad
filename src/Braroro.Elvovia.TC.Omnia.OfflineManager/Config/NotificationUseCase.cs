/*
 * Three notification cases: asset down by user, downtime expiring, and asset back online.
 */
namespace Braroro.Elvovia.TC.Omnia.OfflineManager.Config
{
    public enum NotificationUseCase
    {
        AssetIsDownByUser,
        DownByUserExpiring,
        AssetBringBackOnline
    }
}
