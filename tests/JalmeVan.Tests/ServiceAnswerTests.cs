using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace JalmeVan.Tests
{
    /// <summary>
    /// Answers the stand-in does not give: a later page that fails, and features whose geometry
    /// type carries the GeoJSON names. A loopback listener gives each request the answer asked of it.
    /// </summary>
    public class ServiceAnswerTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly NVDB_WorkerClass worker;
        /// <summary>
        /// Read at request time by the serving loop, so it must be set before the worker is called.
        /// Until it is set, a request would find it null.
        /// </summary>
        private Func<HttpListenerRequest, string> answer;

        public ServiceAnswerTests()
        {
            string baseUrl = NvdbFixture.FreeLoopbackUrl();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                    // A null body is the signal for a failed page; the next line turns it into
                    // status 503.
                    string body = answer(context.Request);
                    context.Response.StatusCode = body == null ? 503 : 200;
                    context.Response.ContentType = "application/json";
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            // The worker is built directly with both URLs on this listener. This class leaves
            // RenviNixSettings and the shared Nvdb fixture untouched.
            worker = new NVDB_WorkerClass(baseUrl, baseUrl);
        }

        [Fact]
        public void A_later_page_that_fails_keeps_the_pages_before_it()
        {
            // The first page names a next page; asking for it gets 503.
            answer = request => request.QueryString["start"] != null ? null
                : request.Url.AbsolutePath.Contains("vegnett")
                    ? "{\"objekter\":[{\"veglenkesekvensid\":1001,\"veglenkenummer\":1}],\"metadata\":{\"neste\":{\"start\":\"s2\"}}}"
                    : "{\"objekter\":[{\"id\":80001,\"geometri\":{\"wkt\":\"POINT (10.1 59.9)\"},\"metadata\":{\"type\":{\"id\":96}}}],\"metadata\":{\"neste\":{\"start\":\"s2\"}}}";

            // Each call gets one item on the first page and a 503 for the next, and keeps that one
            // item. The link id joins the sequence id and link number, so 1001 and 1 give 1001_1.
            Assert.Equal(new[] { "1001_1" }, worker.GetRoadNetwork(59.8, 60.0, 10.0, 10.5).Select(l => l.veglenkeid));
            Assert.Equal(new[] { "1001_1" }, worker.GetRoadNetwork("DV_Nordvik").Select(l => l.veglenkeid));
            Assert.Equal(new[] { 80001 }, worker.GetRoadObjects(96, 59.8, 60.0, 10.0, 10.5).Select(o => o.ObjektID));
            Assert.Equal(new[] { 80001 }, worker.GetRoadObjects(96, "DV_Nordvik").Select(o => o.ObjektID));
        }

        [Fact]
        public void GetFeatures_maps_the_GeoJSON_geometry_names()
        {
            answer = request => "{\"vegobjekter\":[{\"geometri\":{\"type\":\"Point\"}},{\"geometri\":{\"type\":\"LineString\"}},{\"geometri\":{\"type\":\"Polygon\"}}]}";

            Assert.Equal(new[] { GeoType.geoPOINT, GeoType.geoLINE, GeoType.geoPOLYGON }, worker.GetFeatures("K1", null).Select(f => f.GeometryType));
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so each test has its own listener and port,
        /// closed here.
        /// </summary>
        public void Dispose()
        {
            listener.Close();
        }
    }
}
