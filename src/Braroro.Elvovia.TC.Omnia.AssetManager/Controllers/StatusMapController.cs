using Microsoft.AspNetCore.Mvc;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Libs.StatusMap.Command;
using System;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Controllers
{
    internal class StatusMapController : HostedControllerBase
    {

        /// <summary>
        /// statusmap instance
        /// </summary>
        private readonly IStatusMap statusMap;

        /// <summary>
        /// statusmap loader
        /// </summary>
        private readonly IStatusMapLoader loader;

        /// <summary>
        /// Initializes an instance of the class
        /// </summary>
        /// <param name="statusMap"></param>
        public StatusMapController(IStatusMap statusMap, IStatusMapLoader loader)
        {
            this.statusMap = statusMap ?? throw new ArgumentNullException("statusMap");
            this.loader = loader ?? throw new ArgumentNullException("loader");
        }

        /// <summary>
        /// GET: handles a select query
        /// </summary>
        [HttpGet]
        [Route("api/[controller]/{guid}")]
        public ActionResult<Asset> Get(string guid)
        {
            return GetResult(() =>
            {
                // statusmap is always case insensitive
                return statusMap.Asset.Get(guid.ToLowerInvariant());
            });
        }

        /// <summary>
        /// handles add or update requests
        /// </summary>
        [HttpPost]
        [Route("api/[controller]")]
        public IActionResult Set([FromBody] Asset value)
        {
            return GetResult(() =>
            {
                // Exists is checked with the Uid as sent, not lowercased as in Get. True means the
                // asset is found under that exact Uid after Set.
                statusMap.Asset.Set(ConvertParameters(value));
                return statusMap.Asset.Exists(value.Uid);
            });
        }

        /// <summary>
        /// The route has no placeholder, so guid comes from the query string. It is used as given,
        /// without lowercasing.
        /// </summary>
        [HttpDelete]
        [Route("api/[controller]")]
        public IActionResult Delete(string guid)
        {
            return GetResult(() =>
            {
                // for safety reasons: 
                // it is continue if exists, if not continue fail
                if (!statusMap.Asset.Exists(guid)) return false;

                // continue remove and check if its success
                statusMap.Asset.Delete(guid);
                // True only if the asset existed before and is gone afterwards. A missing asset
                // gives false.
                return !statusMap.Asset.Exists(guid);
            });
        }


        /// <summary>
        /// POST: load statusdata
        /// </summary>
        [HttpPost]
        [Route("api/[controller]/load")]
        public IActionResult Load()
        {
            return GetResult(() =>
            {
                // Load passes false and Syncronize passes true. That flag is the only difference
                // between the two endpoints.
                loader.Process(new StatusMapLoadCommand(false));
                // Returns true whenever Process does not throw.
                return true;
            });
        }

        /// <summary>
        /// POST: syncronize statusdata with database
        /// </summary>
        [HttpPost]
        [Route("api/[controller]/syncronize")]
        public IActionResult Syncronize()
        {
            return GetResult(() =>
            {
                loader.Process(new StatusMapLoadCommand(true));
                return true;
            });
        }

        /// <summary>
        /// Leaves the Uid as sent and converts only parameter values in place.
        /// </summary>
        private Asset ConvertParameters(Asset value)
        {
            value.Parameters.ForEach(e => e.Value = ConvertJson(e.Value));
            return value;
        }
    }
}
