/*
 * Starts the service by passing the DependencyFactory singleton and the command-line arguments to
 * the shared ServiceProgram entry point.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.AssetManager
{
#pragma warning disable IDE0060 // Remove unused parameter
    public static class Program
#pragma warning restore IDE0060 // Remove unused parameter
    {
        public static async Task Main(string[] args) => await ServiceProgram.Main(DependencyFactory.Instance, args);
    }
}
