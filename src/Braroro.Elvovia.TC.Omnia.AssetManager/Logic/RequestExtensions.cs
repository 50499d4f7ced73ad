/*
 * Validates asset requests in two stages used by CoreService.ManageAsset. The first overload
 * checks the request alone and collects every problem as one line of a combined message, returning
 * true only when that message is empty. The second compares the request with the stored assets
 * found by Uid and by ExternalKey, stops at the first conflict and returns true when no message is
 * produced.
 */
using Braroro.Elvovia.TC.Libs.DataModels;
using System;
using System.Collections.Generic;
using System.Text;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Logic
{
    internal static class RequestExtensions
    {
        public static bool IsValid(this RequestType type, Asset asset, out string message)
        {
            if (asset == null)
            {
                message = "Asset can't be null";
                return false;
            }

            var messages = new StringBuilder();

            if (type == RequestType.Add || type == RequestType.Update)
            {
                if (!AreValid(asset.Parameters, out var parametersMessage))
                {
                    messages.AppendLine(parametersMessage);
                }
            }

            if (type == RequestType.Update || type == RequestType.Remove)
            {
                // Either identifier suffices; the request fails only when Uid is blank and Id is
                // 0.
                if (string.IsNullOrWhiteSpace(asset.Uid) && asset.Id == 0)
                {
                    messages.AppendLine("Id or Uid can't be null");
                }
            }

            // Disable passes this check but has no field rules of its own.
            if (!(type == RequestType.Add || type == RequestType.Update || type == RequestType.Remove || type == RequestType.Disable))
            {
                messages.AppendLine($"Invalid Request {type}");
            }

            message = messages.ToString();
            // Example: an Update with a blank Uid, Id 0 and one parameter whose key is empty
            // yields two lines and returns false.
            return message.Length == 0;
        }

        public static bool IsValid(this RequestType type, Asset requestAsset, Asset currentAssetById, Asset currentAssetByExternalKey, out string message)
        {
            string GetMessage()
            {
                if (requestAsset == null)
                {
                    return "Asset can't be null";
                }

                // Add is checked for an existing Uid first, and only then for an ExternalKey
                // already in use.
                if (type == RequestType.Add)
                {
                    if (currentAssetById != null)
                    {
                        return "Tries to Add Asset that exist";
                    }
                    else if (currentAssetByExternalKey != null)
                    {
                        return $"Unique index {nameof(Asset.ExternalKey)} duplicate key. {currentAssetByExternalKey.ExternalKey} is used by {currentAssetByExternalKey.Uid}";
                    }
                }

                if (type == RequestType.Update || type == RequestType.Remove)
                {
                    if (currentAssetById == null)
                    {
                        return $"Tries to {type} Asset that don't exist";
                    }
                }

                if (type == RequestType.Update)
                {
                    // An ExternalKey match on the same Uid is the asset itself and is allowed; an
                    // Update on a missing asset has already returned above, so currentAssetById is
                    // non-null here.
                    if (currentAssetByExternalKey != null && currentAssetByExternalKey.Uid != requestAsset.Uid)
                    {
                        return $"Unique index {nameof(Asset.ExternalKey)} duplicate key for {requestAsset.Uid}. {requestAsset.ExternalKey} is used by {currentAssetByExternalKey.Uid}";
                    }
                    else if (requestAsset.Type != AssetType.Unknown && requestAsset.Type != currentAssetById.Type)
                    {
                        return $"Change Asset type it's not permited {requestAsset.Type} => {currentAssetById.Type}";
                    }
                }
                return null;
            }

            message = GetMessage();
            return message == null;
        }

        /// <summary>
        /// A null or empty list is valid with a null message; each null entry or blank key adds a
        /// line naming its index.
        /// </summary>
        private static bool AreValid(this List<AssetParameter> parameters, out string message)
        {
            if (parameters == null || parameters.Count == 0)
            {
                message = null;
                return true;
            }

            var messages = new StringBuilder();
            for (int i = 0; i < parameters.Count; i++)
            {
                if (parameters[i] == null)
                {
                    messages.AppendLine($"Parameter [{i}] can't be null");
                }
                else if (string.IsNullOrWhiteSpace(parameters[i].Key))
                {
                    messages.AppendLine($"Parameter [{i}] key can't be null");
                }
            }

            message = messages.ToString();
            return messages.Length == 0;
        }
    }
}
