// Stands in for the maker's library Braroro.Elvovia.TC.Libs.Hosting.AspNetCore, over ASP.NET Core MVC.
using System;
using System.Text.Json;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Microsoft.AspNetCore.Mvc;

namespace Braroro.Elvovia.TC.Libs.Hosting.AspNetCore
{
    public abstract class HostedControllerBase : ControllerBase
    {
        /// <summary>
        /// 200 with the value, or 500 with the message of the exception, which is logged.
        /// </summary>
        protected ActionResult GetResult(Func<object> getValue)
        {
            try
            {
                return Ok(getValue());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, GetType().Name);
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Turns a JSON value into a plain value; an object or an array stays its JSON text.
        /// </summary>
        protected static object ConvertJson(object value)
        {
            if (!(value is JsonElement element))
            {
                return value;
            }

            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt64(out var number) ? (object)number : element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Object or JsonValueKind.Array => element.GetRawText(),
                _ => null
            };
        }

        protected ActionResult OnPing() => Ok(GetType().Assembly.GetName().Name);
    }
}
