/*
 * Hosts a service program in-process for the tests: settings are read from the program's own file,
 * turned into command-line arguments and pointed at a loopback port chosen by the system and at
 * the test folder's tables. A test creates a folder, starts one or more hosts over it, subscribes
 * to queues before acting, polls with Until and disposes each host to stop its program.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Messaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A program built as it builds itself, with its own settings file, on a free port, over the
    /// tables of a test folder.
    /// </summary>
    internal sealed class ServiceHost : IAsyncDisposable
    {
        /// <summary>
        /// Found once by walking up from the test binaries to the folder holding the solution file;
        /// settings paths and sample tables are resolved against it.
        /// </summary>
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);

        private ServiceHost(WebApplication app)
        {
            App = app;
            // Read after StartAsync, when the server lists the address it actually bound instead
            // of port 0.
            Http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        }

        public WebApplication App { get; }

        public HttpClient Http { get; }

        public static async Task<ServiceHost> Start(Func<string[], WebApplication> build, string settings, string folder, params string[] overrides)
        {
            // Null values, which belong to sections rather than settings, are dropped; the fixed
            // arguments follow the file's and the overrides come last, so for a repeated key the
            // later argument wins, as when a test passes Urls with a set port.
            var args = new ConfigurationBuilder().AddJsonFile(Path.Combine(Root, settings)).Build().AsEnumerable()
                .Where(e => e.Value != null).Select(e => $"--{e.Key}={e.Value}")
                .Concat(new[] { "--Urls=http://127.0.0.1:0", $"--ConnectionStrings:Database={folder}/db", $"--ConnectionStrings:StatusMap={folder}/statusmap" })
                .Concat(overrides.Select(e => "--" + e)).ToArray();
            var app = build(args);
            await app.StartAsync();
            return new ServiceHost(app);
        }

        /// <summary>
        /// A new folder whose db holds a copy of the sample tables.
        /// </summary>
        public static string NewFolder()
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "data", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "db"));
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs/data/db")))
            {
                File.Copy(file, Path.Combine(folder, "db", Path.GetFileName(file)));
            }

            return folder;
        }

        public T Get<T>() => App.Services.GetRequiredService<T>();

        /// <summary>
        /// The messages the program sends to the queue from now on.
        /// </summary>
        public ConcurrentQueue<object> Listen(string queue)
        {
            var messages = new ConcurrentQueue<object>();
            var broker = Get<IMessageBroker>();
            // The handler sees every topic the broker receives, so messages are filtered to the
            // requested queue.
            broker.Subscribe(new[] { queue });
            broker.MessageReceived += (_, e) =>
            {
                if (e.Topic == queue)
                {
                    messages.Enqueue(e.Message);
                }
            };
            return messages;
        }

        public static async Task Until(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is checked first, so one already true returns at once; otherwise
                // it is polled every 100 milliseconds until the deadline fails the test.
                Assert.True(DateTime.UtcNow < end, "The condition was not met in time");
                await Task.Delay(100);
            }
        }

        public async ValueTask DisposeAsync()
        {
            Http.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
        }

        /// <summary>
        /// The trailing slash is trimmed so each step moves up one folder; at the file system root
        /// no parent remains and Path.Combine throws.
        /// </summary>
        private static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "TrafficControl.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
    }
}
