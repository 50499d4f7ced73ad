/*
 * Checks that the shared provider hands out one client per base address, built with the settings
 * of the first call for that address, and that its shorter overloads apply a given timeout or a
 * default. Each test uses its own port in the address because the provider instance, and so its
 * cache, lasts beyond a single test.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Rest.HttpClientExtensions;
using Xunit;

namespace Tests
{
    public class HttpClientProviderTests
    {
        /// <summary>
        /// Answers every request itself with the given status.
        /// </summary>
        private sealed class AnsweringHandler : HttpClientHandler
        {
            private readonly HttpStatusCode status;

            public AnsweringHandler(HttpStatusCode status) => this.status = status;

            /// <summary>
            /// Answers without any network access, so the made-up host in the test addresses is
            /// never resolved.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(new HttpResponseMessage(status));
        }

        [Fact]
        public async Task OneClientPerBaseAddressWithTheFirstCallsSettings()
        {
            var provider = HttpClientProvider.Instance;
            var address = new Uri("http://provider.test:1/");

            var first = provider.Create(address, new AnsweringHandler(HttpStatusCode.Accepted), TimeSpan.FromSeconds(7));
            // The null handler and the shorter timeout are ignored, because a client already
            // exists for this address.
            var again = provider.Create(address, null, TimeSpan.FromSeconds(1));
            var other = provider.Create(address, TimeSpan.FromSeconds(2), new AnsweringHandler(HttpStatusCode.NotFound));

            Assert.Same(first, again);
            Assert.Same(first, other);
            Assert.Equal(TimeSpan.FromSeconds(7), other.Timeout);
            // The reply comes from the first call's handler, which answers Accepted; the handler
            // that would answer NotFound is never used.
            Assert.Equal(HttpStatusCode.Accepted, (await other.GetAsync("x")).StatusCode);
            Assert.Equal(address, first.BaseAddress);
        }

        [Fact]
        public void EachOverloadAppliesItsSettingsToANewAddress()
        {
            var provider = HttpClientProvider.Instance;

            var byTimeout = provider.Create(new Uri("http://provider.test:2/"), TimeSpan.FromSeconds(3));
            // A new address with no timeout given gets the 30 second default.
            var byDefault = provider.Create(new Uri("http://provider.test:3/"));

            Assert.NotSame(byTimeout, byDefault);
            Assert.Equal(TimeSpan.FromSeconds(3), byTimeout.Timeout);
            Assert.Equal(TimeSpan.FromSeconds(30), byDefault.Timeout);
        }
    }
}
