/*
 * Formats an asset's Uid and ExternalKey into the short label used in CoreService log messages.
 */
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Logic
{
    internal static class AssetExtensions
    {
        internal static string ToLog(this Asset asset)
        {
            return $"Asset: {asset.Uid} External Key: {asset.ExternalKey}";
        }
    }
}
