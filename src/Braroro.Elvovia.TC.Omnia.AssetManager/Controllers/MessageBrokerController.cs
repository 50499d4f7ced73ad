/*
 * Accepts an asset over HTTP POST and does not store it. Instead it wraps the asset in a Request
 * with a fresh Guid and the posted request type. It then sends that request through the message
 * broker to the configured request topics. The broker and config are both required at
 * construction, and the result of Send is returned through the base class GetResult.
 */
using Microsoft.AspNetCore.Mvc;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Omnia.AssetManager.Config;
using System;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Controllers
{
    internal class MessageBrokerController : HostedControllerBase
    {
        /// <summary>
        /// message broker
        /// </summary>
        private readonly IMessageBroker messageBroker;
        /// <summary>
        /// configuration
        /// </summary>
        private readonly IAssetManagerConfig config;

        /// <summary>
        /// Initializes an instance of the class
        /// </summary>
        /// <param name="messageBroker"></param>
        public MessageBrokerController(IMessageBroker messageBroker, IAssetManagerConfig config)
        {
            // A missing dependency fails when the controller is built rather than on the first
            // request.
            this.messageBroker = messageBroker ?? throw new ArgumentNullException("messageBroker");
            this.config = config ?? throw new ArgumentNullException("config");
        }


        /// <summary>
        /// POST: handles add or update requests
        /// </summary>
        [HttpPost]
        [Route("api/[controller]")]
        public IActionResult ManageAsset(RequestType type, [FromBody] Asset value)
        {
            return GetResult(() =>
            {
                // Each call gets a new Uid, so two identical posts become two distinct requests.
                return messageBroker.Send(config.RequestAssetTopics, new Request(ConvertParameters(value)) { Uid = Guid.NewGuid().ToString(), Type = type });
            });
        }

        private Asset ConvertParameters(Asset value)
        {
            // Rewrites each parameter value in place through ConvertJson, so the posted Asset
            // object itself is modified. Unlike the other controllers, it leaves the asset Uid
            // unchanged.
            value.Parameters.ForEach(e => e.Value = ConvertJson(e.Value));
            return value;
        }

    }
}
