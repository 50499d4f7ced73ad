/*
 * Holds the AssetManager settings exposed through IAssetManagerConfig. Three switches default to
 * true. On request, the configured asset type strings are turned into AssetType values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Config
{

    [ConfigSection("AssetManager")]
    public class AssetManagerConfig : IAssetManagerConfig
    {

        /// <summary>
        /// These three switches are on unless the configuration sets them to false.
        /// </summary>
        public bool LoadAtStart { get; set; } = true;
        public bool EnableManager { get; set; } = true;
        public bool EnableSyncronization { get; set; } = true;
        public string[] RequestAssetTopics { get; set; }
        public string[] ResponseAssetTopics { get; set; }
        public TimerOptions Timer { get; set; }
        public string[] LoadData { get; set; }
        public int? LoadDataBulkSize { get; set; }
        /// <summary>
        /// List of asset types to load
        /// </summary>
        public string[] AssetTypesToLoad {get; set;}
        /// <summary>
        /// Returns null when no names are configured, but an empty list when names are present and
        /// none parse, so callers see two different cases. Names match without regard to case, and
        /// numeric strings are also accepted by Enum.TryParse.
        /// </summary>
        public List<AssetType> GetAssetTypesToLoad()
        {
            // no data specified
            if (AssetTypesToLoad == null || AssetTypesToLoad.Length == 0) return null;

            List<AssetType> assetTypes = new List<AssetType>();
            // Entries that fail to parse are dropped silently, and duplicates are kept.
            foreach (string item in AssetTypesToLoad)
            {
                // parse as string or int
                if (Enum.TryParse(item, true, out AssetType enumType))
                {
                    assetTypes.Add(enumType);
                }
            }
            return assetTypes;
        }
        public int MaxThreadIntialLoad { get; set; }
        
    }

}
