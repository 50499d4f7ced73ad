/*
 * Exposes the lock service over HTTP. Each POST endpoint logs its JSON-serialized request and
 * calls ILockAgent to lock, extend, release or reassign an object's lock. The user-change and
 * unlock flows also build a notification with ISituationMessageFactory and send it through
 * IMessageBroker. The user-change flow is split across RequestChangeLockUser, ChangeLockUser and
 * RejectChangeLockUser. The controller enforces no order between them, and each call acts only on
 * its own request. Every endpoint logs any exception and turns it into false, or into null for
 * GetLockByObject.
 */
using System;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Lock;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.LockManager.Config;
namespace Braroro.Elvovia.TC.LockManager.Api
{
    /// <summary>
    /// Http API endpoints.
    /// </summary>
    internal class LockController : HostedControllerBase
    {
        private readonly IJsonSerializer jsonSerializer;
        private readonly IMessageBroker messageBroker;
        private readonly ILockAgent lockAgent;
        private readonly ISituationMessageFactory situationMessageFactory;
        /// <summary>
        /// Only NotificationOutputQueue is read from config here; it is the queue every
        /// notification from this controller is sent to.
        /// </summary>
        private readonly ILockManagerConfig config;

        public LockController(IJsonSerializer jsonSerializer,
            IMessageBroker messageBroker,
            ILockAgent lockAgent,
            ISituationMessageFactory situationMessageFactory,
            ILockManagerConfig config)
        {
            this.jsonSerializer = jsonSerializer;
            this.messageBroker = messageBroker;
            this.lockAgent = lockAgent;
            this.situationMessageFactory = situationMessageFactory;
            this.config = config;
        }

        /// <summary>
        /// Health check.
        /// </summary>
        /// <returns></returns>
        [HttpGet("api/ping")]
        [ProducesResponseType(typeof(String), StatusCodes.Status200OK)]
        public ActionResult<String> Ping()
        {
            return base.OnPing();
        }
    
        /// <summary>
        /// Locks object.
        /// </summary>
        [HttpPost(@"api/LockObject")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        [EnableCors("allowAny")]
        public bool LockObject([FromBody] LockObjectCmd req)
        {
            // The request is serialized for the debug log before the try block, so only errors
            // raised inside the try are caught and turned into false.
            Logger.Debug("LockObject req " + jsonSerializer.Serialize(req));

            try
            {
                // The agent's boolean is returned unchanged, so which lock requests are refused is
                // decided inside ILockAgent, not here.
                return lockAgent.LockObject(req.ObjectTypeId, req.UserId, req.ObjectId, req.ExpirationTime);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "LockObject");
                // A client cannot tell a refused lock from a failure: both arrive as false in a
                // 200 response.
                return false;
            }
        }

        /// <summary>
        /// Updates the expiration time of a lock.
        /// </summary>
        [HttpPost(@"api/UpdateLockExpirationTime")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        [EnableCors("allowAny")]
        public bool UpdateLockExpirationTime([FromBody] UpdateLockExpirationTimeCmd req)
        {
            Logger.Debug("UpdateLockExpirationTime req " + jsonSerializer.Serialize(req));

            try
            {
                // The lock is identified by object type and id alone; no user id is passed to the
                // agent for an extension.
                return lockAgent.UpdateLockExpirationTime(req.ObjectTypeId, req.ObjectId, req.ExpirationTime);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "UpdateLockExpirationTime");
                return false;
            }
        }
        

        /// <summary>
        /// un locks object.
        /// </summary>
        [HttpPost(@"api/UnlockObject")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        [EnableCors("allowAny")]
        public bool UnlockObject([FromBody] UnlockObjectCmd req)
        {
            Logger.Debug("UnlockObject req " + jsonSerializer.Serialize(req));
            
            try
            {
                // The current lock is read before unlocking, so the holder's user id is still
                // known after the release and can be compared with the caller's.
                var currentLock = lockAgent.GetLockByObject(req.ObjectTypeId, req.ObjectId);
                // The holder is told of a force unlock only once the lock is released.
                var unlocked = lockAgent.UnlockObject(req.ObjectTypeId, req.ObjectId);
                // A notice is sent only when the unlock succeeded, a lock existed and the caller
                // is not its holder. It goes to the previous holder, names the requesting user and
                // carries req.Note. An unlock by the holder itself, or of an object with no lock,
                // sends nothing.
                if (unlocked && currentLock != null && req.UserId != currentLock.UserId)
                {
                    // Send's result is ignored, so the endpoint reports the unlock outcome even
                    // when Send returns false.
                    messageBroker.Send(config.NotificationOutputQueue,
                        situationMessageFactory.Create(
                            currentLock.UserId,
                            req.ObjectId,
                            Clock.Now,
                            NotificationUseCase.ForceUnlockUserRequest,
                            req.UserId,
                            req.ObjectTypeId,
                            req.Note));
                }


                return unlocked;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "UnlockObject");
                return false;
            }
        }

        /// <summary>
        /// Change user.
        /// </summary>
        [HttpPost(@"api/RequestChangeLockUser")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        [EnableCors("allowAny")]
        public bool RequestChangeLockUser([FromBody] RequestChangeLockUserCmd req)
        {
            Logger.Debug("RequestChangeLockUser req " + jsonSerializer.Serialize(req));
            
            try
            {
                var currentLock = lockAgent.GetLockByObject(req.ObjectTypeId, req.ObjectId);
                // Without an existing lock there is no holder to ask, so false is returned and
                // nothing is sent.
                if (currentLock == null)
                    return false;

                // Returns Send's result, so true means the request was sent, not that the lock
                // changed hands. currentLock.UserId.Value throws when the lock has no user id, and
                // the catch turns that into false. req.ExpirationTime is passed on only when it is
                // set and, converted to UTC, is later than Clock.Now. An unset (default) or
                // earlier time falls back to the lock's current LockExpirationTime. For example, a
                // time one hour ahead is passed on, while an omitted field passes on the existing
                // expiry.
                return messageBroker.Send(config.NotificationOutputQueue,
                    situationMessageFactory.Create(
                        currentLock.UserId.Value,
                        req.ObjectId,
                        req.ExpirationTime != default(DateTime) && req.ExpirationTime.ToUniversalTime() > Clock.Now? req.ExpirationTime: currentLock.LockExpirationTime,
                        NotificationUseCase.ChangeLockUserRequested,
                        req.NewUserId,
                        req.ObjectTypeId));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RequestChangeLockUser");
                return false;
            }
        }

        /// <summary>
        /// Change user.
        /// </summary>
        [HttpPost(@"api/ChangeLockUser")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        [EnableCors("allowAny")]
        public bool ChangeLockUser([FromBody] ChangeLockUserCmd req)
        {
            Logger.Debug("ChangeLockUser req " + jsonSerializer.Serialize(req));
            
            try
            {
                // This endpoint does not check that a change was requested first; it passes the
                // new user and expiry straight to the agent.
                var result = lockAgent.ChangeLockUser(req.ObjectTypeId, req.NewUserId, req.ObjectId, req.ExpirationTime);
                // The accepted notice goes to the new user, with the requested expiration time,
                // only after the agent reports success. Send's result does not affect the returned
                // value.
                if (result)
                {
                    messageBroker.Send(config.NotificationOutputQueue, 
                        situationMessageFactory.Create(
                            req.NewUserId,
                            req.ObjectId,
                            req.ExpirationTime,
                            NotificationUseCase.ChangeLockUserAccepted,
                            null,
                            req.ObjectTypeId));
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ChangeLockUser");
                return false;
            }
        }

        /// <summary>
        /// Accepts unlocking of an object.
        /// </summary>
        [HttpPost(@"api/AcceptUnLockObject")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        [EnableCors("allowAny")]
        public bool AcceptUnLockObject([FromBody] UnlockObjectCmd req)
        {
            Logger.Debug("AcceptUnLockUser req " + jsonSerializer.Serialize(req));
            
            try
            {
                // Releases the lock without reading its holder first, unlike UnlockObject, so no
                // force-unlock notice is produced here.
                var result = lockAgent.UnlockObject(req.ObjectTypeId, req.ObjectId);
                if (result)
                {

                    // On success the AcceptUnlockDevice notice goes to req.NewUserId, stamped with
                    // Clock.Now; if the unlock fails, nothing is sent.
                    messageBroker.Send(config.NotificationOutputQueue,
                        situationMessageFactory.Create(
                            req.NewUserId,
                            req.ObjectId,
                            Clock.Now,
                            NotificationUseCase.AcceptUnlockDevice,null,
                            req.ObjectTypeId));
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AcceptUnLockObject");
                return false;
            }
        }

        /// <summary>
        /// Rejects a change of the lock user.
        /// </summary>
        [HttpPost(@"api/RejectChangeLockUser")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        [EnableCors("allowAny")]
        public bool RejectChangeLockUser([FromBody] RejectChangeLockUserCmd req)
        {
            Logger.Debug("RejectChangeLockUser req " + jsonSerializer.Serialize(req));
            
            try
            {
                // No lock state is touched: the rejection is only a message to req.NewUserId with
                // req.Note, and the endpoint returns whether Send succeeded.
                return messageBroker.Send(config.NotificationOutputQueue,
                    situationMessageFactory.Create(
                        req.NewUserId,
                        req.ObjectId,
                        Clock.Now,
                        NotificationUseCase.ChangeLockUserRejected,
                        null,
                        req.ObjectTypeId,
                        req.Note));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RejectChangeLockUser");
                return false;
            }
        }

        /// <summary>
        /// Gets a lock by object.
        /// </summary>
        [HttpGet(@"api/GetLockByObject")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(GetLockByObjectResultDto), StatusCodes.Status200OK)]
        [EnableCors("allowAny")]
        public GetLockByObjectResultDto GetLockByObject(long objectTypeId, string objectId)
        {
            Logger.Debug($"GetLockByObject req objectTypeId {objectTypeId} objectId {objectId}");

            try
            {
                // IsLocked is derived from whether the agent returned a lock, so a missing lock
                // gives IsLocked false with Lock null.
                var dto = lockAgent.GetLockByObject(objectTypeId, objectId);
                return new GetLockByObjectResultDto()
                {
                    IsLocked = dto != null,
                    Lock = dto
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GetLockByObject");
                // On an exception the whole result is null rather than an object with IsLocked
                // false, so callers must handle both shapes.
                return null;
            }
        }

    }
}
