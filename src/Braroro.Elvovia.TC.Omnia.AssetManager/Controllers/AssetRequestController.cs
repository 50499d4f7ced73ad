using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.AssetManager;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.TC.Omnia.AssetManagerClient;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Controllers
{
    /// <summary>
    /// Implements the asset manager rest api
    /// </summary>
    internal class AssetRequestController : HostedControllerBase
    {
        /// <summary>
        /// core service instance
        /// </summary>
        private readonly CoreService coreService;
        /// <summary>
        /// Initializes an instance of the class
        /// </summary>
        public AssetRequestController(IDependencyResolver dependencyResolver)
        {
            // Resolves the hosted service registered under the CoreService full type name. The
            // cast throws if another implementation is registered under that name.
            coreService = (CoreService)dependencyResolver.Resolve<IHostedService>(typeof(CoreService).FullName);
        }

        /// <summary>
        /// POST: handles add or update requests
        /// </summary>
        [HttpPost]
        [Route("api/[controller]")]
        public ActionResult<Asset> ManageAsset(RequestType request, [FromBody] Asset value)
        {
            // Yields null when Process returns null or when its content is not an Asset.
            return GetResult(() =>
            {
                // convert to lower case
                return coreService.Process(new Request(request), ConvertParameters(value))?.Content as Asset;
            });
        }

        /// <summary>
        /// POST: Disable / Enable the asset with its uid provided. 
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        [EnableCors("allowAny")]
        [HttpPost]
        [Route("api/[controller]/[action]")] // api/AssetRequest/Disable
        [Consumes("application/json")]
        [ProducesResponseType(200, Type = typeof(bool))]
        public ActionResult<bool> Disable([FromBody] DisableAssetCmd cmd)
        {
            // Only an OKAY status gives true. Every other status is reported as false, not as an
            // error.
            return coreService.Disable(cmd.AssetGuid, cmd.Value).Status == ResponseStatusType.OKAY;
        }
        /// <summary>
        /// changes the parameter list:
        /// client send a value as object, the value necessarily need to have a JSON representation. 
        /// but the json must to be serializable
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private Asset ConvertParameters(Asset value)
        {
            // Uid and Parameters must be non-null. The Uid is lowercased so that it matches
            // regardless of the casing the client uses.
            value.Uid = value.Uid.ToLower();
            // Replaces each parameter value in place, so the incoming object is changed and
            // returned, not copied.
            value.Parameters.ForEach(e => e.Value = ConvertJson(e.Value));
            return value;
        }
    }
}
