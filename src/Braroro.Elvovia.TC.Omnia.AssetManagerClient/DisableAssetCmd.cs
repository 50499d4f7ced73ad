/*
 * Request body for an enable or disable call: the asset's Guid and its flag.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.AssetManagerClient
{
    public class DisableAssetCmd
    {
        public Guid AssetGuid { get; set; }
        public bool Value { get; set; }
    }
}
