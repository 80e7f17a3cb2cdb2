/*
 * Runs the program once for all tests on a real local port, so its own HTTP calls reach its
 * routes. Before each test, the shared CommServe state is rebuilt from the data file. Requests are
 * sent with an auth token chosen by the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CommServeHost;
using GALLANIX.WebServer;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebServer.Tests
{
    // The program as its start joins it, on Kestrel at a free port of this machine, so that the
    // calls it makes over HTTP reach its own stand-in routes.
    public class ServerFixture : IDisposable
    {
        public readonly WebApplicationFactory<Program> Factory = new WebApplicationFactory<Program>();
        public readonly string Address;

        public ServerFixture()
        {
            // UseKestrel must come before StartServer. Port 0 lets the system pick a free port.
            Factory.UseKestrel(0);
            Factory.StartServer();
            // This is the address that was actually bound. The data file's fixed address is
            // rewritten to it.
            Address = Factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }

        public void Dispose() => Factory.Dispose();
    }

    /// <summary>
    /// Every test shares this one fixture. Tests in the same collection do not run in parallel,
    /// which matters because CommServe.Current is static.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    [Collection("Server")]
    public abstract class ServerTest
    {
        private readonly ServerFixture server;

        // Each test starts from the data file, its URLs pointed at the test server.
        protected ServerTest(ServerFixture server)
        {
            this.server = server;
            string data = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stubs", "commserve.json"));
            // Setting Current throws away whatever the previous test changed.
            CommServe.Current = JsonConvert.DeserializeObject<CommServe>(data.Replace("http://127.0.0.1:5000", server.Address));
        }

        protected static CommServe CommServe => CommServe.Current;

        protected async Task<string> Send(string method, string route, string body = null, string token = "QSDK-admin",
            string contentType = "application/json", string accept = "application/json")
        {
            var request = new HttpRequestMessage(new HttpMethod(method), route);
            // The Authtoken header picks the user; the default is the admin token.
            request.Headers.Add("Authtoken", token);
            request.Headers.Add("Accept", accept);
            // A null body sends no content, but an empty string still sends empty content with its
            // type.
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, contentType);
            var response = await server.Factory.CreateClient().SendAsync(request);
            // This throws on any non-success status, so the error answers asserted in the tests
            // must arrive with a success status.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Parsing to JToken lets one helper return objects, numbers or strings alike.
        /// </summary>
        protected async Task<JToken> Get(string route, string token = "QSDK-admin") => JToken.Parse(await Send("GET", route, token: token));

        protected async Task<JToken> Post(string route, string body = "{}", string token = "QSDK-admin") => JToken.Parse(await Send("POST", route, body, token));
    }
}
