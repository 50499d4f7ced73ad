/*
 * Starts the service by handing DependencyFactory.Instance to the shared ServiceProgram.Main entry
 * point.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;

namespace Braroro.Elvovia.TC.LockManager
{
    public static class Program
    {
        public static async Task Main()
        {
            await ServiceProgram.Main(DependencyFactory.Instance);
        }
    }
}
