using System;
using System.Collections.Concurrent;
using System.Net.Http;

namespace Rest.HttpClientExtensions{
	/// <summary>
	/// This is a singleton class that provides a single instance of <see cref="HttpClient"/> for a given base address.
	/// </summary>
	/// <remarks>
	/// <see cref="HttpClient"/> instance is a collection of settings applied to all requests executed by that instance.
	/// In addition, every <see cref="HttpClient"/> instance uses its own connection pool, isolating its requests from requests executed by other <see cref="HttpClient"/> instances.
	/// <br />
	/// https://learn.microsoft.com/en-us/aspnet/web-api/overview/advanced/calling-a-web-api-from-a-net-client
	/// </remarks>
	public sealed class HttpClientProvider : IDisposable{
		/// <summary>
		/// Lazy's default mode builds the provider once, even under concurrent first access.
		/// </summary>
		private static readonly Lazy<HttpClientProvider> lazy = new Lazy<HttpClientProvider>(() => new HttpClientProvider());
		private readonly ConcurrentDictionary<Uri, HttpClient> httpClients;
		public static HttpClientProvider Instance => lazy.Value;
		private HttpClientProvider(){
			this.httpClients = new ConcurrentDictionary<Uri, HttpClient>();
		}

		/// <summary>
		/// Gets the instance of <see cref="HttpClient"/> for the given base address, creating it if needed.
		/// </summary>
		/// <param name="baseAddress">The base address for the REST call.
		/// </param>
		/// <param name="handler">The HTTP messages handler.
		/// </param>
		/// <param name="timeout">The timeout for the HTTP call
		/// </param>
		public HttpClient Create( Uri baseAddress, HttpClientHandler handler = null, TimeSpan? timeout = null )
		{
			// Clients are cached by base address, so only the first call for an address applies
			// its handler and timeout; later calls get that client unchanged. A null address makes
			// GetOrAdd throw ArgumentNullException.
			return this.httpClients.GetOrAdd(baseAddress, key =>
			{
				var httpTimeout = timeout ?? TimeSpan.FromSeconds(30);

				if(handler != null)
				{
					// The client takes ownership of the supplied handler and disposes it along
					// with itself.
					return new HttpClient(handler)
					{
						BaseAddress = key,
						Timeout = httpTimeout
					};
				}

				return new HttpClient
				{
					BaseAddress = key,
					Timeout = httpTimeout
				};
			});
		}

		public HttpClient Create( Uri baseAddress, TimeSpan timeout, HttpClientHandler handler = null )
		{
			// Shares the cache with the other overload, so a client created there is returned here
			// regardless of this timeout.
			return httpClients.GetOrAdd(baseAddress, b =>
			{
				if(handler == null)
				{
					return new HttpClient
					{
						BaseAddress = b,
						Timeout = timeout
					};
				}

				return new HttpClient(handler)
				{
					BaseAddress = b,
					Timeout = timeout
				};
			} );
		}

		/// <summary>
		/// Disposes every <see cref="HttpClient"/> instance in the collection.
		/// </summary>
		void IDisposable.Dispose(){
			foreach(var httpClient in this.httpClients.Values){
				httpClient.Dispose();
			}
		}
	}
}
