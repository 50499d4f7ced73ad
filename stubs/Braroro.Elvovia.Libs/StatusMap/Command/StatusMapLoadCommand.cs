// Stands in for the maker's library Braroro.Elvovia.TC.Libs.StatusMap.Command.
namespace Braroro.Elvovia.TC.Libs.StatusMap.Command
{
    /// <summary>
    /// A full load of the status map, or with onlySync a sync against the sources.
    /// </summary>
    public class StatusMapLoadCommand
    {
        public StatusMapLoadCommand(bool onlySync = false)
        {
            OnlySync = onlySync;
        }

        public bool OnlySync { get; }

        /// <summary>
        /// Pipe-separated table names, such as "Arc|Node"; empty for every table.
        /// </summary>
        public string LoadData { get; set; }

        public override string ToString() => (OnlySync ? "StatusMap syncronization" : "StatusMap load") + (string.IsNullOrWhiteSpace(LoadData) ? "" : " of " + LoadData);
    }
}
