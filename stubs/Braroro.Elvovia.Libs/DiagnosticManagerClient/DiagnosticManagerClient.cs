// Stands in for the client of the DiagnosticManager service: one HTTP call.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.DiagnosticManagerClient
{
    public class Parameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }

    public class DiagnosticStatus
    {
        public string AssociatedAsset { get; set; }

        public int Status { get; set; }

        public DateTime StatusTime { get; set; }

        public DateTime LastUpdateTime { get; set; }

        public List<Parameter> Parameters { get; set; }
    }

    public class DiagnosticManagerDiagnosticRequestClient
    {
        private readonly HttpClient httpClient;

        public DiagnosticManagerDiagnosticRequestClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        /// <summary>
        /// The service's answer; false for an answer that is not 2xx.
        /// </summary>
        public async Task<bool> ProcessAsync(DiagnosticStatus status)
        {
            using var response = await httpClient.PostAsJsonAsync("api/DiagnosticRequest/Process", status);
            return response.IsSuccessStatusCode && await response.Content.ReadFromJsonAsync<bool>();
        }
    }
}
