// Stands in for the DiagnosticManager service: keeps the latest diagnostic status of each asset in memory.
using System;
using System.Collections.Concurrent;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.DiagnosticManagerClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DiagnosticManager
{
    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.AddSingleton<ConcurrentDictionary<string, DiagnosticStatus>>();
            var app = builder.Build();
            app.MapPost("api/DiagnosticRequest/Process", (DiagnosticStatus status, ConcurrentDictionary<string, DiagnosticStatus> statuses) =>
            {
                if (string.IsNullOrEmpty(status.AssociatedAsset))
                {
                    return false;
                }

                statuses[status.AssociatedAsset] = status;
                Logger.Info($"Status {status.Status} of {status.AssociatedAsset} at {status.StatusTime:O} {string.Join(" ", (status.Parameters ?? new()).Select(e => e.Key + "=" + e.Value))}");
                return true;
            });
            return app;
        }
    }
}
