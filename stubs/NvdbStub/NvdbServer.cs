// Stand-in for NVDB's read service, its data-capture write service and the sign-in service, which
// can't be reached from here. Written from JalmeVan's calls in src/NVDBApi.cs and the classes they
// bind to: it answers from nvdb-data.json and keeps submitted features in memory while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace NvdbStub
{
    public class NvdbServer : IDisposable
    {
        private const int PageSize = 2;
        private static readonly JsonNodeOptions CaseInsensitive = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

        private readonly HttpListener listener = new HttpListener();
        private readonly JsonObject data;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, List<JsonObject>> kept = new Dictionary<string, List<JsonObject>>();

        public NvdbServer(string prefix)
        {
            data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "nvdb-data.json")), CaseInsensitive).AsObject();
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private class StubError : Exception
        {
            public int Status { get; }

            public StubError(int status, string detail) : base(detail)
            {
                Status = status;
            }
        }

        // Requests are handled one at a time, so the kept features need no lock.
        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            JsonNode answer;
            int status = 200;
            try
            {
                answer = Route(context.Request);
            }
            catch (Exception e)
            {
                status = e is StubError error ? error.Status : 500;
                answer = status == 401 ? null : new JsonObject
                {
                    ["type"] = "about:blank",
                    ["title"] = ((HttpStatusCode)status).ToString(),
                    ["detail"] = e.Message,
                    ["status"] = status
                };
            }
            context.Response.StatusCode = status;
            if (answer != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        private JsonNode Route(HttpListenerRequest request)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            Dictionary<string, string> query = request.Url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
            switch (path)
            {
                case ["datakatalog", "api", "v1", "versjon"]:
                    return new JsonObject { ["versjon"] = data["versjon"]?.DeepClone() };
                case ["vegobjekttyper"]:
                    return data["vegobjekttyper"].DeepClone();
                case ["vegobjekttyper", "kategorier"]:
                    return data["kategorier"].DeepClone();
                case ["vegobjekttyper", var typeId]:
                    return FindType(typeId).DeepClone();
                case ["omrader", "kontraktsomrader"]:
                    return data["kontraktsomrader"].DeepClone();
                case ["vegnett", "veglenkesekvenser", "segmentert"]:
                    return Page(request, query, data["veglenker"].AsArray());
                case ["vegobjekter", var typeId]:
                    FindType(typeId);
                    return Page(request, query, data["vegobjekter"].AsArray().Where(o => o["metadata"]["type"]["id"].ToString() == typeId));
                case ["openam", "json", "authenticate"] when request.HttpMethod == "POST":
                    return SignIn(request);
                case ["api", "v2", "kontrakter", var contractId, .. var rest]:
                    return Write(request, contractId, rest);
            }
            throw new StubError(404, "Finner ikke " + request.Url.AbsolutePath);
        }

        private static JsonObject Find(JsonNode list, string key, string value)
        {
            return list.AsArray().FirstOrDefault(n => n[key]?.ToString() == value)?.AsObject();
        }

        private JsonObject FindType(string typeId)
        {
            return Find(data["vegobjekttyper"], "id", typeId) ?? throw new StubError(404, "Vegobjekttype " + typeId + " finnes ikke");
        }

        #region Read service

        private JsonNode Page(HttpListenerRequest request, Dictionary<string, string> query, IEnumerable<JsonNode> items)
        {
            if (query.TryGetValue("kartutsnitt", out string box))
            {
                double[] b = ParseBox(box);
                items = items.Where(i => Vertices(i["geometri"]["wkt"].ToString()).Any(v => v[0] >= b[0] && v[0] <= b[2] && v[1] >= b[1] && v[1] <= b[3]));
            }
            if (query.TryGetValue("kontraktsomrade", out string area))
            {
                if (Find(data["kontraktsomrader"], "navn", area) == null)
                {
                    throw new StubError(404, "Kontraktsområde " + area + " finnes ikke");
                }
                items = items.Where(i => i["kontraktsomrader"].AsArray().Any(n => n.ToString() == area));
            }
            List<JsonNode> all = items.ToList();
            int start = query.TryGetValue("start", out string token) ? int.Parse(token, CultureInfo.InvariantCulture) : 0;
            JsonNode[] page = all.Skip(start).Take(PageSize).Select(i => i.DeepClone()).ToArray();
            JsonObject metadata = new JsonObject { ["returnert"] = page.Length };
            if (start + page.Length < all.Count)
            {
                string next = (start + page.Length).ToString(CultureInfo.InvariantCulture);
                query["start"] = next;
                string href = request.Url.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
                metadata["neste"] = new JsonObject { ["start"] = next, ["href"] = href };
            }
            return new JsonObject { ["objekter"] = new JsonArray(page), ["metadata"] = metadata };
        }

        // kartutsnitt is lon_min,lat_min,lon_maks,lat_maks.
        private static double[] ParseBox(string box)
        {
            string[] parts = box.Split(',');
            double[] b = new double[parts.Length];
            bool valid = parts.Length == 4;
            for (int i = 0; valid && i < 4; i++)
            {
                valid = double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out b[i]);
            }
            if (!valid || b[0] >= b[2] || b[1] >= b[3])
            {
                throw new StubError(400, "Ugyldig kartutsnitt '" + box + "': ventet lon_min,lat_min,lon_maks,lat_maks med min under maks");
            }
            return b;
        }

        private static IEnumerable<double[]> Vertices(string wkt)
        {
            string coordinates = wkt.Substring(wkt.IndexOf('(')).Replace('(', ' ').Replace(')', ' ');
            return coordinates.Split(',').Select(v => v.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray());
        }

        #endregion

        #region Sign-in and write service

        private JsonNode SignIn(HttpListenerRequest request)
        {
            // Any non-empty user name and password are accepted here, and each gets a fresh token.
            // A real sign-in service checks them against its users.
            if (string.IsNullOrEmpty(request.Headers["X-OpenAM-Username"]) || string.IsNullOrEmpty(request.Headers["X-OpenAM-Password"]))
            {
                throw new StubError(401, "");
            }
            string token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return new JsonObject { ["tokenId"] = token, ["successUrl"] = "/" };
        }

        private static JsonObject Body(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JsonNode.Parse(reader.ReadToEnd(), CaseInsensitive).AsObject();
            }
        }

        private JsonNode Write(HttpListenerRequest request, string contractId, string[] rest)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            // Tokens stay valid for as long as the server runs. Only their presence in the set is
            // checked, with no expiry.
            if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
            {
                throw new StubError(401, "");
            }
            JsonObject contract = Find(data["kontrakter"], "id", contractId) ?? throw new StubError(404, "Kontrakt " + contractId + " finnes ikke");
            if (!kept.TryGetValue(contractId, out List<JsonObject> features))
            {
                kept[contractId] = features = new List<JsonObject>();
            }
            switch (request.HttpMethod, rest)
            {
                case ("GET", ["objektliste"]):
                    return contract["objektliste"].DeepClone();
                case ("POST", ["vegobjekter"]):
                    JsonArray ids = new JsonArray();
                    foreach (JsonNode sent in Body(request)["vegobjekter"].AsArray())
                    {
                        JsonObject feature = sent.DeepClone().AsObject();
                        feature["datafangstId"] = Guid.NewGuid().ToString();
                        features.Add(feature);
                        ids.Add(feature["datafangstId"].ToString());
                    }
                    return new JsonObject { ["ids"] = ids };
                case ("GET", ["vegobjekter"]):
                    return new JsonObject { ["vegobjekter"] = new JsonArray(features.Select(WithGeometryType).ToArray()) };
                case ("PUT", ["vegobjekter", var id, var part]):
                    JsonObject target = features.FirstOrDefault(f => f["datafangstId"].ToString() == id) ?? throw new StubError(404, "Vegobjekt " + id + " finnes ikke");
                    JsonObject body = Body(request);
                    if (part == "egenskaper")
                    {
                        if (!(target["egenskaper"] is JsonArray egenskaper))
                        {
                            target["egenskaper"] = egenskaper = new JsonArray();
                        }
                        egenskaper.Remove(egenskaper.FirstOrDefault(e => e["typeId"].ToString() == body["typeId"].ToString()));
                        egenskaper.Add(body);
                    }
                    else if (part == "geometri")
                    {
                        target["geometri"] = body;
                    }
                    else if (part == "operasjon")
                    {
                        target["operasjon"] = body["operasjon"]?.DeepClone();
                    }
                    else
                    {
                        break;
                    }
                    return new JsonObject { ["ids"] = new JsonArray(id) };
                case ("GET", ["status"]):
                    return Status(contractId, contract, features);
            }
            throw new StubError(404, "Finner ikke " + request.Url.AbsolutePath);
        }

        // The geometry type is named from the WKT keyword, as the write service names it.
        private static JsonNode WithGeometryType(JsonObject feature)
        {
            JsonNode copy = feature.DeepClone();
            string wkt = copy["geometri"]?["wkt"]?.ToString() ?? "";
            string keyword = wkt.Split(' ', '(')[0].ToUpperInvariant();
            copy["geometri"]["type"] = keyword == "POINT" ? "PUNKT" : keyword == "LINESTRING" ? "LINJE" : keyword == "POLYGON" ? "Polygon" : keyword;
            return copy;
        }

        private static JsonNode Status(string contractId, JsonObject contract, List<JsonObject> features)
        {
            HashSet<string> listed = contract["objektliste"]["elementer"].AsArray().Select(e => e["nvdbTypeId"].ToString()).ToHashSet();
            JsonArray issues = new JsonArray();
            foreach (JsonObject feature in features.Where(f => !listed.Contains(f["typeId"].ToString())))
            {
                issues.Add(new JsonObject
                {
                    ["Code"] = "TYPE_NOT_ON_OBJECT_LIST",
                    ["Severity"] = "ERROR",
                    ["Message"] = "Vegobjekttype " + feature["typeId"] + " er ikke på objektlisten til kontrakt " + contractId,
                    ["Location"] = new JsonObject
                    {
                        ["ContractId"] = contractId,
                        ["FeatureId"] = feature["datafangstId"].DeepClone(),
                        ["FeatureTypeId"] = feature["typeId"].DeepClone()
                    }
                });
            }
            return new JsonObject
            {
                ["FeatureCollectionId"] = contractId,
                ["FeatureIdMappings"] = new JsonArray(features.Select(f => (JsonNode)new JsonObject { ["FeatureId"] = f["datafangstId"].DeepClone(), ["Tag"] = f["tag"]?.DeepClone() }).ToArray()),
                ["ValidationIssues"] = issues,
                ["ValidationStatus"] = issues.Count == 0 ? "VALID" : "INVALID"
            };
        }

        #endregion
    }
}
