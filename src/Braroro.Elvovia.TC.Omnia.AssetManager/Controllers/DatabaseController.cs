using Microsoft.AspNetCore.Mvc;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.TC.Libs.Messaging;
using System;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Controllers
{
    /// <summary>
    /// Implements the asset manager rest api
    /// </summary>
    internal class DatabaseController : HostedControllerBase
    {
        
        /// <summary>
        /// database agent
        /// </summary>
        private readonly IAssetAgent assetAgent;
 
        /// <summary>
        /// Initializes an instance of the class
        /// </summary>
        /// <param name="assetAgent"></param>
        public DatabaseController(IAssetAgent assetAgent)
        {
            this.assetAgent = assetAgent ?? throw new ArgumentNullException("assetAgent"); 
        }


        /// <summary>
        /// GET: handles a select query
        /// </summary>
        [HttpGet]
        [Route("api/[controller]/{guid}")]
        public ActionResult<Asset> Select(string guid)
        {
            return GetResult(() =>
            {
                // Lowercased to match the form Insert and Update store through ConvertParameters.
                return assetAgent.Select(guid.ToLower());
            });
        }

        /// <summary>
        /// POST: handles an insert query
        /// </summary>
        [HttpPost]
        [Route("api/[controller]/[action]")]
        public ActionResult<Asset> Insert([FromBody] Asset value)
        {
            return GetResult(() =>
            {
                return assetAgent.Insert(ConvertParameters(value));
            });
        }

        /// <summary>
        /// POST: handles an update query
        /// </summary>
        [HttpPost]
        [Route("api/[controller]/[action]")]
        public ActionResult<Asset> Update([FromBody] Asset value)
        {
            return GetResult(() =>
            {
                return assetAgent.Update(ConvertParameters(value));
            });
        }

        /// <summary>
        /// DELETE: handles an delete query
        /// </summary>
        [HttpDelete]
        [Route("api/[controller]/{guid}")]
        public ActionResult<Asset> Delete(string guid)
        {
            return GetResult(() =>
            {
                // Remove only needs the Uid. Every other field stays at its default.
                return assetAgent.Remove(new Asset() {  Uid = guid.ToLower() });
            });
        }

        /// <summary>
        /// value is not part of the route or body, so it binds from the query string or form. Only
        /// Uid and Disabled are sent to the agent.
        /// </summary>
        [HttpPost]
        [Route("api/[controller]/[action]/{guid}")]
        public ActionResult<Asset> Disable(string guid, bool value)
        {
            return GetResult(() =>
            {
                return assetAgent.Disable(new Asset() { Uid = guid.ToLower(), Disabled = value });
            });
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
            // Uid and Parameters must be non-null. Lowercasing here keeps stored Uids consistent
            // with Select, Delete and Disable, which lowercase the route guid.
            value.Uid = value.Uid.ToLower();
            // Replaces each parameter value in place, so the incoming object is changed and
            // returned, not copied.
            value.Parameters.ForEach(e => e.Value = ConvertJson(e.Value));
            return value;
        }
    }
}
