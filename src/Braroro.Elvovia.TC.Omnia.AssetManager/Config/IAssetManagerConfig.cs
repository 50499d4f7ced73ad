/*
 * Read-only view of the AssetManager settings that controllers depend on. Only LoadData and
 * LoadDataBulkSize can be written through it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Config
{


    public interface IAssetManagerConfig
    {
        bool LoadAtStart { get; }
        bool EnableManager { get;}
        bool EnableSyncronization { get; }
        string[] RequestAssetTopics { get; }
        string[] ResponseAssetTopics { get; }
        TimerOptions Timer { get; }
        string[] LoadData { get; set; }
        /// <summary>
        /// Nullable, so an unset bulk size stays distinct from zero.
        /// </summary>
        int? LoadDataBulkSize { get; set; }
        int MaxThreadIntialLoad { get; }

        /// <summary>
        /// List of asset types to load
        /// </summary>
        List<AssetType> GetAssetTypesToLoad();

    }
}
