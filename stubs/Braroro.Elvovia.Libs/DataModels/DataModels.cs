// Stands in for the maker's library Braroro.Elvovia.TC.Libs.DataModels.
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public enum AssetType
    {
        Unknown = 0,
        Controller,
        TrafficLight,
        Infra,
        Device,
        Bom,
        MultipleBom,
        PedestrianDelayIntersection
    }

    public class Asset
    {
        public long Id { get; set; }

        public string Uid { get; set; }

        public string ExternalKey { get; set; }

        public string ExternalId { get; set; }

        public AssetType Type { get; set; }

        /// <summary>
        /// Shared by a controller and the assets that belong to it.
        /// </summary>
        public string Code { get; set; }

        public string DeviceType { get; set; }

        public string Description { get; set; }

        public bool Disabled { get; set; }

        public List<AssetParameter> Parameters { get; set; } = new List<AssetParameter>();
    }

    public class AssetParameter
    {
        public string Key { get; set; }

        public object Value { get; set; }
    }

    public class AssetCollection : List<Asset>
    {
    }

    public enum RequestType
    {
        Unknown = 0,
        Add,
        Update,
        Remove,
        Disable
    }

    public class Request
    {
        public Request(RequestType type, object content = null)
        {
            Type = type;
            Content = content;
        }

        public Request(object content)
        {
            Content = content;
        }

        public string Uid { get; set; }

        public RequestType Type { get; set; }

        public object Content { get; set; }

        public override string ToString() => $"{Type} {Uid}";
    }

    public enum ResponseStatusType
    {
        OKAY,
        ClientError
    }

    public class Response
    {
        public string Uid { get; set; }

        public ResponseStatusType Status { get; set; }

        public string Message { get; set; }

        public object Content { get; set; }

        public Response AsSuccess(object content)
        {
            Status = ResponseStatusType.OKAY;
            Content = content;
            return this;
        }

        public Response AsClientError(string message)
        {
            Status = ResponseStatusType.ClientError;
            Message = message;
            return this;
        }

        public override string ToString() => $"{Uid} {Status} {Message}";
    }

    /// <summary>
    /// A named value of a situation or an alarm.
    /// </summary>
    public class Parameter
    {
        public Parameter()
        {
        }

        public Parameter(string key, object value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public object Value { get; set; }
    }

    public class Alarm
    {
        public string Uid { get; set; }

        public string AssociatedAsset { get; set; }

        public string Code { get; set; }

        public string Description { get; set; }

        public string ExternalId { get; set; }

        public DateTime StartTime { get; set; }

        /// <summary>
        /// Set when the alarm is closed.
        /// </summary>
        public DateTime? EndTime { get; set; }

        public List<Parameter> Parameters { get; set; }
    }
}
