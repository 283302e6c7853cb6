using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using JalmeVan;
using NvdbStub;
using Xunit;

namespace JalmeVan.Tests
{
    /// <summary>
    /// Starts the NVDB stand-in on a free loopback port and points RenviNixSettings at it before
    /// NVDB_Integration is first touched, then signs in and hands the token to the facade.
    /// </summary>
    public class NvdbFixture : IDisposable
    {
        public string BaseUrl { get; }
        public string Token { get; }
        private readonly NvdbServer server;

        public NvdbFixture()
        {
            BaseUrl = FreeLoopbackUrl();
            server = new NvdbServer(BaseUrl + "/");
            server.Start();
            RenviNixSettings.ReadUrl = BaseUrl;
            RenviNixSettings.WriteUrl = BaseUrl;
            Token = new NVDBApi(BaseUrl, false).GetToken("tester", "hemmelig").data.tokenId;
            NVDB_Integration.SetUsrToken(Token);
        }

        /// <summary>
        /// A loopback base URL on a port that is free now, with no trailing slash.
        /// </summary>
        public static string FreeLoopbackUrl()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// The features the stand-in keeps for a contract, as it holds them (what was sent).
        /// </summary>
        public JsonArray Kept(string contractId)
        {
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);
                string json = client.GetStringAsync(BaseUrl + "/api/v2/kontrakter/" + contractId + "/vegobjekter").Result;
                return JsonNode.Parse(json)["vegobjekter"].AsArray();
            }
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    [CollectionDefinition("Nvdb")]
    public class NvdbCollection : ICollectionFixture<NvdbFixture>
    {
    }
}
