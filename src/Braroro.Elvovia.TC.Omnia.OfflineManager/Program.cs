/*
 * The entry point passes the DependencyFactory singleton to ServiceProgram.Main and awaits it,
 * which leaves startup and hosting to that call.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.OfflineManager;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.OfflineManager
{
    public static class Program
    {
        public static async Task Main() => await ServiceProgram.Main(DependencyFactory.Instance);
    }
}
