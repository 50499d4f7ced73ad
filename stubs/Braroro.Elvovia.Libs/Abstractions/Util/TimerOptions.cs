// Stands in for the maker's library Braroro.Elvovia.TC.Libs.Abstractions.Util.
namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public class TimerOptions
    {
        /// <summary>
        /// Seconds between two runs.
        /// </summary>
        public int Interval { get; set; }
    }
}
