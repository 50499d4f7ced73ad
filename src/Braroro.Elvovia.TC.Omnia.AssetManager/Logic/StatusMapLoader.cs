/*
 * Refreshes each table of an in-memory status map from the asset, topology and detection-unit
 * association sources. Process locks the map and starts one task per table, then waits for all of
 * them. Each task either reloads its table in full, wiping it and bulk-setting the source rows
 * (Load), or diffs stored rows against source rows and applies only the deletes and sets
 * (Syncronize). A table task holds a monitor on its provider and skips the table if that monitor
 * is already taken. Failures inside a table task are logged and do not stop the other tables.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataLayer.AssetAssociation;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Libs.StatusMap.Command;
using Braroro.Elvovia.TC.Omnia.AssetManager.Config;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Logic
{
    /// <summary>
    /// Holds no per-run state beyond its injected collaborators, so concurrent Process calls
    /// coordinate only through the status map lock and the per-provider monitors.
    /// </summary>
    internal class StatusMapLoader : IStatusMapLoader
    {
        private readonly IStatusMap statusMap;
        private readonly IAssetAgent assetAgent;
        private readonly ITopologyManager topologyManager;
        private readonly IAssetAssociationAgent assetAssociationAgent;
        private readonly IAssetManagerConfig config;

        public StatusMapLoader(IStatusMap statusMap, IAssetAgent assetAgent, ITopologyManager topologyManager, IAssetAssociationAgent assetAssociationAgent, IAssetManagerConfig config)
        {
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
            this.assetAgent = assetAgent ?? throw new ArgumentNullException(nameof(assetAgent));
            this.assetAssociationAgent = assetAssociationAgent ?? throw new ArgumentNullException(nameof(assetAssociationAgent));
            this.topologyManager = topologyManager ?? throw new ArgumentNullException(nameof(topologyManager));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Runs a full reload unless the command sets OnlySync. In that case it runs a diff, and
        /// the table filter then comes from configuration, not from the command.
        /// </summary>
        public void Process(StatusMapLoadCommand command)
        {
            // The map stays locked until every table task has finished, and is unlocked in
            // finally, so a step that throws does not leave it locked.
            statusMap.Lock();

            try
            {
                Logger.Info($"Start {command}");

                // The topology manager is cleared before the table tasks start selecting from it
                // and again after they have all finished.
                topologyManager.Clear();

                // A non-blank command list overrides the configured one. For example, "Asset|Node"
                // becomes ["Asset", "Node"], and only those two tables are touched. A null or
                // whitespace value falls back to config.LoadData.
                var loadData = !string.IsNullOrWhiteSpace(command.LoadData) ? command.LoadData.Split("|") : config.LoadData;

                // In sync mode each table supplies its row key and a grouping key. Assets are
                // keyed by Uid and grouped by Type. Every other table groups by the constant true,
                // so all its rows form one group.
                var load = !command.OnlySync ?
                    new Task[]
                    {
                        Task.Run(() => Load(loadData, nameof(statusMap.Asset), statusMap.Asset, () => assetAgent.Select(config.GetAssetTypesToLoad()))),
                        Task.Run(() => Load(loadData, nameof(statusMap.Arc), statusMap.Arc, topologyManager.SelectArcs)),
                        Task.Run(() => Load(loadData, nameof(statusMap.ArcGeometry), statusMap.ArcGeometry, topologyManager.SelectArcGeometries)),
                        Task.Run(() => Load(loadData, nameof(statusMap.Node), statusMap.Node, topologyManager.SelectNodes)),
                        Task.Run(() => Load(loadData, nameof(statusMap.LogicalNode), statusMap.LogicalNode, topologyManager.SelectLogicalNodes)),
                        Task.Run(() => Load(loadData, nameof(statusMap.DetectionUnitLogicalNode), statusMap.DetectionUnitLogicalNode, assetAssociationAgent.SelectDetectionUnitLogicalNodes)),
                        Task.Run(() => Load(loadData, nameof(statusMap.Path), statusMap.Path, topologyManager.SelectPaths))
                    }
                :
                    new Task[]
                    {
                        Task.Run(() => Syncronize(nameof(statusMap.Asset), statusMap.Asset, () => assetAgent.Select(config.GetAssetTypesToLoad()), x => x.Uid, e => e.Type)),
                        Task.Run(() => Syncronize(nameof(statusMap.Arc), statusMap.Arc, topologyManager.SelectArcs, x => x.Uid, _=>true)),
                        Task.Run(() => Syncronize(nameof(statusMap.ArcGeometry), statusMap.ArcGeometry, topologyManager.SelectArcGeometries, x => x.Code.ToString(), _=>true)),
                        Task.Run(() => Syncronize(nameof(statusMap.Node), statusMap.Node, topologyManager.SelectNodes, x => x.Code.ToString(), _=>true)),
                        Task.Run(() => Syncronize(nameof(statusMap.LogicalNode), statusMap.LogicalNode, topologyManager.SelectLogicalNodes, e => e.Uid.ToString(), _ => true)),
                        Task.Run(() => Syncronize(nameof(statusMap.DetectionUnitLogicalNode), statusMap.DetectionUnitLogicalNode, assetAssociationAgent.SelectDetectionUnitLogicalNodes, e => e.DetectionUnitUid.ToString(), _ => true)),
                        Task.Run(() => Syncronize(nameof(statusMap.Path), statusMap.Path, topologyManager.SelectPaths, e => e.Uid.ToString(), _ => true))
                    };

                // Blocks until all seven table tasks end. Each task catches its own exceptions, so
                // this wait normally returns rather than throwing.
                Task.WaitAll(load);

                topologyManager.Clear();
            }
            finally
            {
                // Change state
                statusMap.Unlock();
            }

            Logger.Info($"Finish {command}");
        }

        /// <summary>
        /// Replaces the provider's whole content with the source rows when the table passes the
        /// filter.
        /// </summary>
        private void Load<TEntity>(string[] loadData, string name, IMemoryStorageTypedProvider<TEntity> provider,
            Func<IEnumerable<TEntity>> source)
        {
            if (!CheckLoad(loadData, name)) return;

            // Uses a non-blocking attempt, so a second load or sync of the same table returns at
            // once instead of waiting.
            if (!Monitor.TryEnter(provider))
            {
                Logger.Warn(name + ": Another syncronization in progress. Skip");

                return;
            }

            try
            {
                // Loading from source
                {
                    var ms = new Stopwatch();

                    var cts = new CancellationTokenSource();
                    // The message is built lazily from the stopwatch. Its token is cancelled as
                    // soon as the source has been read.
                    Logger.Info(() => name + ": Loading source..." + ms.ToStringLog(), cts.Token);

                    ms.Start();
                    // ToList forces the whole enumeration here, so the stopwatch measures the real
                    // read. If the source throws, control jumps to the catch before DeleteAll, and
                    // the old table content is kept.
                    var values = source().ToList();
                    ms.Stop();

                    cts.Cancel();

                    Logger.Info(name + ": Loaded source " + ms.ToStringLog());

                    if (values == null)
                    {
                        Logger.Info(name + ": Empty source");

                        return;
                    }

                    // Clearing only after the source has been read keeps the table from being left
                    // empty by a failed read.
                    provider.DeleteAll();

                    // Set StatusMap values from Source on (re)load
                    new Action(() => provider.Set(values, config.LoadDataBulkSize,
                            (i, p, s) => Logger.Info($"{name}: Updating StatusMap {i:G}:{p:G}/{s:G} values..")))
                        .Invoke(out ms);

                    Logger.Info($"{name}: Updated StatusMap {ms.ToStringLog()}. Loaded {values.Count():G} values. StatusMap {provider.Count:G} values");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
            }
            finally
            {
                Monitor.Exit(provider);
            }
        }

        /// <summary>
        /// getId identifies a row within its group. getGroup splits rows so that each stored group
        /// is compared only with the source group that has the same key.
        /// </summary>
        private void Syncronize<TEntity>(string name, IMemoryStorageTypedProvider<TEntity> provider,
            Func<IEnumerable<TEntity>> source, Func<TEntity, string> getId, Func<TEntity, object> getGroup)
        {
            if (!CheckLoad(config.LoadData, name)) return;

            if (!Monitor.TryEnter(provider))
            {
                Logger.Warn(name + ": Another syncronization in progress. Skip");

                return;
            }

            try
            {
                Logger.Info(name + ": Syncronize start");

                // Per-entity failures are logged with the caller's name and skipped, so one bad
                // row does not abort the rest of the sync. A DuplicateKeyException on set is
                // logged only as a warning.
                void DeleteFromStatusMap(TEntity entity, [CallerMemberName] string memberName = null)
                {
                    try
                    {
                        provider.Delete(entity);
                    }
                    catch(Exception ex)
                    {
                        Logger.Error(ex, memberName);
                    }
                }
                
                void SetInStatusMap(TEntity entity, [CallerMemberName] string memberName = null)
                {
                    try
                    {
                        provider.Set(entity);
                    }
                    catch (DuplicateKeyException ex)
                    {
                        Logger.Warn(ex.Message, memberName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, memberName);
                    }
                }

                // Values in StatusMap before syncronize
                var values = provider.GetAll();

                // Group storage values
                var origin = values.GroupBy(getGroup).ToList();

                Logger.Debug($"{name}: Source values {values.Count()}. Groups {origin.Count}");

                // Values from source
                var sourceValues = source();

                // Group source values by getGroup
                var sourceGroups = sourceValues.GroupBy(getGroup).ToDictionary(e => e.Key, e => e.ToList());

                Logger.Debug($"{name}: Origin values {sourceValues.Count()}. Groups {sourceGroups.Count}");

                var results = new ConcurrentBag<(int total, int share, int insert, int delete)>();

                var setValues = new ConcurrentBag<TEntity>();
                var delValues = new ConcurrentBag<TEntity>();

                // Stored groups are compared in parallel, and their results are gathered in
                // concurrent bags. For example, with stored groups {A, B} and source groups {A,
                // C}, group A is compared with source A, and group B is compared with an empty
                // list. Group C is handled after this loop.
                Parallel.ForEach(origin, group =>
                {
                    var originPiece = group.ToList();

                    var sourcePiece = sourceGroups.GetOrDefault(group.Key) ?? new List<TEntity>();

                    // Additions and matched pairs go to setValues, and removals go to delValues.
                    // The timing returned through ms is not used.
                    var result = new Func<(int, int, int, int)>(() => originPiece.Synchronize(sourcePiece,
                        x => getId(x), x => setValues.Add(x), (x, y) => setValues.Add(x), x => delValues.Add(x))).Invoke(out var ms);
                    
                    results.Add(result);
                });

                // Source groups that the status map does not hold yet are set whole.
                foreach (var entity in sourceGroups.Where(e => !origin.Any(g => Equals(g.Key, e.Key))).SelectMany(e => e.Value))
                {
                    setValues.Add(entity);
                }

                // Deletes run before sets, so an entity that lands in both bags ends up present in
                // the map.
                foreach (var entity in delValues)
                {
                    DeleteFromStatusMap(entity);
                }

                foreach (var entity in setValues)
                {
                    SetInStatusMap(entity);
                }

                // Logs the per-group counts collected from every parallel comparison.
                Logger.Info(name + ": Syncronize completed " + results.ToStringLog());
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
            }
            finally
            {
                Monitor.Exit(provider);
            }
        }

        /// <summary>
        /// A null or empty filter lets every table through. Otherwise the table name must appear
        /// exactly, so ["Asset"] admits "Asset" but not "asset".
        /// </summary>
        private bool CheckLoad(string[] loadData, string key)
        {
            return loadData == null || !loadData.Any() || loadData.Contains(key);
        }
    }
}
