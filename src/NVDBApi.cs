/*
 * Sends HTTP requests to the NVDB read and write APIs through RestSharp and returns deserialized
 * results. Each public call builds a RestRequest with a resource path, URL segments, query
 * parameters or a JSON body, and hands it to Execute. Execute makes a fresh client for m_BaseUrl
 * and adds the X-Client version header. For an instance built as authenticated, it also adds a
 * bearer header from the token last given to SetUsrToken. Execute turns 401, 400 and 404 responses
 * and transport errors into exceptions and wraps anything else with its status code. Full URLs
 * passed to GetFeatureCollectionStatus are moved to m_BaseUrl's server by ReplaceServerInUrl.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using RestSharp;
using Newtonsoft.Json;
using System.Globalization;
using TerNewtonSoftSerializer;
using System.Text.RegularExpressions;

namespace JalmeVan
{
    public class NVDBApi
    {
        private const string m_ValidatorUri = "/nvdb/apiskriv/rest/endringssett/validator";
        /// <summary>
        /// Write-side paths; {contractid} and {objectid} are filled by AddUrlSegment in the methods
        /// that use them.
        /// </summary>
        private const string m_ObjectListUri = "/api/v2/kontrakter/{contractid}/objektliste";
        private const string m_PostFeatureCollection = "/api/v2/kontrakter/{contractid}/vegobjekter";
        private const string m_OppdaterVegobjektEgenskap = "/api/v2/kontrakter/{contractid}/vegobjekter/{objectid}/egenskaper"; 
        private const string m_OppdaterVegobjektGeometri = "/api/v2/kontrakter/{contractid}/vegobjekter/{objectid}/geometri"; 
        private const string m_GetFeatureCollections = "/api/v2/kontrakter/{contractid}/vegobjekter";
        /// <summary>
        /// Credentials go to this path as request headers, see GetToken.
        /// </summary>
        private const string m_GetToken = "/openam/json/authenticate?realm=External&authIndexType=module&authIndexValue=LDAP";

        private const string m_PutOperasjon = "/api/v2/kontrakter/{contractid}/vegobjekter/{objectid}/operasjon";

        /// <summary>
        /// Read-side paths relative to m_BaseUrl; a placeholder such as {vegobjekt-type-id} is
        /// filled by a UrlSegment parameter of the same name.
        /// </summary>
        private string m_VegObjektTyperUri = "/vegobjekttyper";
        private string m_VegObjektTypeDefinisjonUri = "/vegobjekttyper/{vegobjekt-type-id}";
        private string m_VegObjektTypeKategorier = "/vegobjekttyper/kategorier";
        private string m_VegnettLenkerUri = "/vegnett/veglenkesekvenser/segmentert";
        private string m_VegobjekterUri = "/vegobjekter/{vegobjekt-id}";
        private string m_KontraktsomraderUri = "/omrader/kontraktsomrader";

        // VEGOBJEKTTYPER_REL = "Link til alle vegobjekttyper"
        private const string VEGOBJEKTTYPER_REL = "vegobjekt-typer";
        // VEGOBJEKTTYPEDEFINISJON_REL = "Link til detaljert informasjon om alle egenskapene til et vegobjekt"
        private const string VEGOBJEKTTYPEDEFINISJON_REL = "vegobjekt-type-definisjon";

        private const string EGENSKAPSTYPEDEFINISJON_REL = "egenskaps-type-definisjon";

        /// <summary>
        /// Base address for every client made in Execute, and the replacement server in
        /// ReplaceServerInUrl.
        /// </summary>
        private string m_BaseUrl;

        protected readonly string VersionInfoHeader;

        private string m_usertoken;

        /// <summary>
        /// Fixed at construction; when true, Execute adds the Authorization header to every
        /// request.
        /// </summary>
        private bool m_authenticated;
        /// <summary>
        /// Result of Execute: code is the HTTP status, and data is set only for a successful
        /// response, otherwise left at default(T).
        /// </summary>
        public class responseWrapper<T>
        {
            public T data { get; set; }
            public int code { get; set; }
        }

        /// <summary>
        /// Enabling TLS 1.2 with |= keeps the protocols already allowed and changes the setting for
        /// the whole process, not only for this instance.
        /// </summary>
        public NVDBApi(string baseurl, bool authenticated)
        {
            // Added to support Tlsv1.2
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            m_BaseUrl = baseurl;
            m_authenticated = authenticated;

            // MainModule is the process executable, so the header describes the host application
            // rather than this assembly.
            var fileVersionInfo = Process.GetCurrentProcess().MainModule.FileVersionInfo;
            var RenviNix_versjon = string.Format("{0}.{1}.{2}.{3}", fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
            VersionInfoHeader = fileVersionInfo.FileDescription + ";" + RenviNix_versjon;

        }

        /// <summary>
        /// Replaces the token for all later requests on this instance; it is only sent when the
        /// constructor's authenticated flag was true.
        /// </summary>
        public void SetUsrToken(string token)
        {
            m_usertoken = token;
        }
        /// <summary>
        /// An unset token gives just "Bearer ".
        /// </summary>
        private string GetBearerAuth()
        {
            return "Bearer " + m_usertoken;
        }


        /// <summary>
        /// A new RestClient is made per call, so client settings never carry over between requests.
        /// Timeout is in milliseconds, so 600000 is ten minutes.
        /// </summary>
        public responseWrapper<T> Execute<T>(RestRequest request) where T : new()
        {

            var client = new RestClient();
            client.BaseUrl = new Uri(m_BaseUrl);

            // With the default handlers cleared, only the content types registered below are
            // deserialized. For Xml-format requests that is the vendor XML type. For all other
            // requests it is application/json and application/geo+json, both via
            // NewtonsoftJsonSerializer.Default.
            client.ClearHandlers();

            responseWrapper<T> responsedata = new responseWrapper<T>();

            if (request.RequestFormat == DataFormat.Xml)
            {
                // sets the handler for content type "application/vnd.vegvesen.nvdb-v3-rev1+xml" to use the xml deserializer.
                client.AddHandler("application/vnd.vegvesen.nvdb-v3-rev1+xml", () => new RestSharp.Deserializers.XmlDeserializer());
            }
            else
            {
                // sets the handler for content type "application/json" to use the Newtonsoft.Json deserializer.
                client.AddHandler("application/json", () =>TerNewtonSoftSerializer.NewtonsoftJsonSerializer.Default);
                client.AddHandler("application/geo+json", () => TerNewtonSoftSerializer.NewtonsoftJsonSerializer.Default);
            }

            // Høy timeout på Rest-kallene grunnet treg ytelse / respons fra NVDB.
            client.Timeout = 600000;

            request.AddHeader("X-Client",VersionInfoHeader);

            if (m_authenticated)
                request.AddHeader("Authorization", GetBearerAuth());


            // make the Http request ----------------------------------------
            var response = client.Execute<T>(request);

            // Status checks run in order: 401 throws UnauthorizedAccessException without a
            // message, 400 throws NvdbException and 404 throws NvdbNotFoundException, each before
            // ErrorException is looked at.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException();
            }
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                // 400 and 404 bodies are read as problem details and their detail text becomes the
                // exception message. An empty body gives no detail; a body that is not JSON makes
                // JsonConvert throw instead.
                throw new NvdbException(JsonConvert.DeserializeObject<BadRequestResponse>(response.Content)?.detail);
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new NvdbNotFoundException(JsonConvert.DeserializeObject<BadRequestResponse>(response.Content)?.detail);
            }
            // RestSharp sets ErrorException for failures such as network errors or a body it could
            // not deserialize; that exception is kept as InnerException.
            if (response.ErrorException != null)
            {
                throw new ApplicationException(response.ErrorMessage, response.ErrorException);
            }

            // Other statuses return normally: a 500 without ErrorException comes back with code
            // 500 and data at its default, so callers have to check code.
            responsedata.code = (int)response.StatusCode;

            if (response.IsSuccessful)
                responsedata.data = response.Data;

            return responsedata;
        }


        /// <summary>
        /// Fields of an RFC 7807 problem-details body; only detail is used, as the exception
        /// message.
        /// </summary>
        public class BadRequestResponse
        {
            public string type { get; set; }
            public string title { get; set; }
            public string detail { get; set; }
            public int status { get; set; }
        }

        /// <summary>
        /// Separate types let callers tell 400 from 404; both derive from ApplicationException, so
        /// catching that also catches the transport errors Execute rethrows.
        /// </summary>
        public class NvdbException : ApplicationException
        {
            public NvdbException(string message) : base(message)
            {

            }
        }
        public class NvdbNotFoundException : ApplicationException
        {
            public NvdbNotFoundException(string message) : base(message)
            {

            }
        }

        /// <summary>
        /// The box goes out as kartutsnitt in lon_min,lat_min,lon_maks,lat_maks order with the
        /// invariant culture, so latitudes 59 to 60 and longitudes 10.5 to 11 give "10.5,59,11,60".
        /// </summary>
        public responseWrapper<Vegnett> GetRoadNetwork(double lat_min, double lat_maks, double lon_min, double lon_maks, string start = "")
        {
            var request = new RestRequest();
            request.Resource = m_VegnettLenkerUri;
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("srid", "4326",ParameterType.GetOrPost);
            request.AddParameter("kartutsnitt", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", lon_min, lat_min, lon_maks, lat_maks), ParameterType.GetOrPost);

            // start is sent only when non-empty, so the default omits it.
            if (!string.IsNullOrEmpty(start))
                request.AddParameter("start", start, ParameterType.GetOrPost);

            return Execute<Vegnett>(request);

        }

        /// <summary>
        /// Same request as the bounding-box overload, filtered by kontraktsomrade instead of
        /// kartutsnitt.
        /// </summary>
        public responseWrapper<Vegnett> GetRoadNetwork(string ContractArea, string start = "")
        {
            var request = new RestRequest();
            request.Resource = m_VegnettLenkerUri;
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("srid", "4326", ParameterType.GetOrPost);
            request.AddParameter("kontraktsomrade", ContractArea, ParameterType.GetOrPost);

            if (!string.IsNullOrEmpty(start))
                request.AddParameter("start", start, ParameterType.GetOrPost);

            return Execute<Vegnett>(request);

        }

        /// <summary>
        /// The object type number fills the {vegobjekt-id} segment, and inkluder asks for metadata,
        /// properties and geometry in each returned object.
        /// </summary>
        public responseWrapper<VegObjekter> GetRoadObjects(int type, double lat_min, double lat_maks, double lon_min, double lon_maks, string start = "")
        {
            var request = new RestRequest();
            request.Resource = m_VegobjekterUri;
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("vegobjekt-id", type, ParameterType.UrlSegment);
            request.AddParameter("srid", "4326", ParameterType.GetOrPost);
            request.AddParameter("kartutsnitt", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", lon_min, lat_min, lon_maks, lat_maks), ParameterType.GetOrPost);
            // AddParameter without a type defaults to GetOrPost, which RestSharp sends in the
            // query string for this GET request.
            request.AddParameter("inkluder", "metadata,egenskaper,geometri");

            if (!string.IsNullOrEmpty(start))
                request.AddParameter("start", start, ParameterType.GetOrPost);

            return Execute<VegObjekter>(request);

        }

        public responseWrapper<VegObjekter> GetRoadObjects(int type, string ContractArea, string start = "")
        {
            var request = new RestRequest();
            request.Resource = m_VegobjekterUri;
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("vegobjekt-id", type, ParameterType.UrlSegment);
            request.AddParameter("srid", "4326", ParameterType.GetOrPost);
            request.AddParameter("kontraktsomrade", ContractArea, ParameterType.GetOrPost);
            request.AddParameter("inkluder", "metadata,egenskaper,geometri");

            if (!string.IsNullOrEmpty(start))
                request.AddParameter("start", start, ParameterType.GetOrPost);

            return Execute<VegObjekter>(request);

        }

        public responseWrapper<List<VegObjektType>> GetVegObjektTyper()
        {
            var request = new RestRequest();
            request.Resource = m_VegObjektTyperUri;
            request.RequestFormat = DataFormat.Json;

            return Execute<List<VegObjektType>>(request);
        }

        public responseWrapper<List<Kontraktsområde>> GetContractarea()
        {        
            var request = new RestRequest();
  
            request.Resource = m_KontraktsomraderUri;
            request.RequestFormat = DataFormat.Json;
           
            return Execute<List<Kontraktsområde>>(request);
            
        }

        /// <summary>
        /// Requests the type definition with its egenskapstyper and returns that list alone, so the
        /// status code is not passed back.
        /// </summary>
        public List<EgenskapsType> GetEgenskapsTyper(int ObjektID)
        {
            var request = new RestRequest();
            request.Resource = m_VegObjektTypeDefinisjonUri;
            request.RequestFormat = DataFormat.Json;
            request.AddParameter("vegobjekt-type-id", ObjektID, ParameterType.UrlSegment);
            request.AddParameter("inkluder", "egenskapstyper", ParameterType.GetOrPost);

            var response = Execute<VegObjektType>(request);
            return response.data.egenskapstyper;

        }

        public responseWrapper<List<Kategori>> GetKategorier()
        {
            var request = new RestRequest();
            request.Resource = m_VegObjektTypeKategorier;
            request.RequestFormat = DataFormat.Json;
           
            return Execute <List<Kategori>>(request);
        }

        public responseWrapper<Versjon> GetVersjon()
        {           
            var request = new RestRequest();
            // GetVersjon uses a fixed path instead of one of the fields above.
            request.Resource = "/datakatalog/api/v1/versjon";
            request.RequestFormat = DataFormat.Json;
            return Execute<Versjon>(request);
        }

        public responseWrapper<FeatureCollectionStatus> GetFeatureCollectionStatus(string StatusUri)
        {
            // StatusUri is a full URL; ReplaceServerInUrl swaps its scheme and host for m_BaseUrl
            // before it becomes the resource.
            var request = new RestRequest() { RequestFormat = DataFormat.Json, Resource = ReplaceServerInUrl(StatusUri) };
            return Execute<FeatureCollectionStatus>(request);  
        }

        public responseWrapper<SubmissionResult> NewFeatureCollection(GeoJsonFeatureCollection featureCollection, string ContractId)
        {
            // POST with featureCollection serialized as the JSON body; the server's answer is read
            // as SubmissionResult.
            var request = new RestRequest(Method.POST) { RequestFormat = DataFormat.Json, Resource = m_PostFeatureCollection };
            request.AddUrlSegment("contractid", ContractId);
            request.AddJsonBody(featureCollection);
            return Execute<SubmissionResult>(request);
        }

        /// <summary>
        /// PUTs property as JSON to the object's egenskaper path with content-type
        /// application/geo+json. UpdateObjectGeometry and UpdateObjectOperation follow the same
        /// pattern with their own path and body.
        /// </summary>
        public responseWrapper<SubmissionResult> UpdateObjectProperties(GeoJsonEgenskap property, string ContractId ,string ObjectId)
        {
            var request = new RestRequest(Method.PUT) { RequestFormat = DataFormat.Json, Resource = m_OppdaterVegobjektEgenskap };
            request.AddUrlSegment("contractid", ContractId);
            request.AddUrlSegment("objectid", ObjectId);
            request.AddJsonBody(property);
            request.AddHeader("content-type", "application/geo+json");
            return Execute<SubmissionResult>(request);
        }
        public responseWrapper<SubmissionResult> UpdateObjectGeometry(GeoJsonGeometry geometry, string ContractId, string ObjectId)
        {
            var request = new RestRequest(Method.PUT) { RequestFormat = DataFormat.Json, Resource = m_OppdaterVegobjektGeometri };
            request.AddUrlSegment("contractid", ContractId);
            request.AddUrlSegment("objectid", ObjectId);
            request.AddJsonBody(geometry);
            request.AddHeader("content-type", "application/geo+json");
            return Execute<SubmissionResult>(request);
        }
        public responseWrapper<SubmissionResult> UpdateObjectOperation(string op, string ContractId, string ObjectId)
        {
            var request = new RestRequest(Method.PUT) { RequestFormat = DataFormat.Json, Resource = m_PutOperasjon };
            request.AddUrlSegment("contractid", ContractId);
            request.AddUrlSegment("objectid", ObjectId);
            request.AddJsonBody(new GeoJsonOperasjon() { operasjon = op });
            request.AddHeader("content-type","application/geo+json");
            return Execute<SubmissionResult>(request);
        }

        public responseWrapper<GeoJsonFeatureCollection> GetFeatureCollection(string ContractId)
        {
            // Uses the same path as NewFeatureCollection, but with GET to read the collection
            // back.
            var request = new RestRequest(Method.GET) { RequestFormat = DataFormat.Json, Resource = m_PostFeatureCollection };
            request.AddUrlSegment("contractid", ContractId);
            request.AddHeader("content-type", "application/geo+json");
            return Execute<GeoJsonFeatureCollection>(request);
        }


        /// <summary>
        /// Metoden henter objektliste for kontrakten
        /// </summary>
        /// <param name="ContractId">Id til kontrakt som er satt opp mot NVDB Api skriv</param>
        /// <returns></returns>
        public responseWrapper<ObjectList> GetObjectList(string ContractId)
        {
            // ReplaceServerInUrl leaves this relative path as it is, because its pattern only
            // matches text starting with a scheme and ://.
            var request = new RestRequest(Method.GET) { RequestFormat = DataFormat.Json, Resource = ReplaceServerInUrl( m_ObjectListUri ) };
            request.AddUrlSegment("contractid", ContractId);
            request.AddHeader("content-type", "application/geo+json");
            return Execute<ObjectList>(request);
        }

        public responseWrapper<Token> GetToken(string username, string password)
        {
            // Username and password travel as request headers; the answer is deserialized as
            // Token.
            var request = new RestRequest(Method.POST) { RequestFormat = DataFormat.Json, Resource = m_GetToken };
            request.AddHeader("X-OpenAM-Username", username);
            request.AddHeader("X-OpenAM-Password", password);
            return Execute<Token>(request);
        }

        /// <summary>
        /// Serializes request and response to Trace. Header parameter values are replaced by *** so
        /// the bearer token and credential headers do not reach the log. Query values and the
        /// response content are written in full.
        /// </summary>
        private void LogRequest(IRestRequest request, IRestResponse response, IRestClient client, long durationMs)
        {
            var requestToLog = new
            {
                resource = request.Resource,
                // Parameters are custom anonymous objects in order to have the parameter type as a nice string
                // otherwise it will just show the enum value

                parameters = request.Parameters.Select(parameter => new
                {
                    name = parameter.Name,
                    value = parameter.Type == ParameterType.HttpHeader ? (object)"***" : parameter.Value,
                    type = parameter.Type.ToString()
                }),
                // ToString() here to have the method as a nice string otherwise it will just show the enum value
                method = request.Method.ToString(),
                // This will generate the actual Uri used in the request
                uri = client.BuildUri(request),
            };
            var responseToLog = new
            {                

                    statusCode = response.StatusCode,
                    content = response.Content,
                    headers = response.Headers,                 
                    responseUri = response.ResponseUri,
                    errorMessage = response.ErrorMessage
             

            };
            Trace.Write(string.Format("Request completed in {0} ms, Request: {1}, Response: {2}",
                       durationMs, JsonConvert.SerializeObject(requestToLog), JsonConvert.SerializeObject(responseToLog)));
        }

        private string ReplaceServerInUrl(string url)
        {
            String NewUri = null;
            try
            {
               NewUri = Regex.Replace(url, @"^[a-z][a-z0-9+\-.]*://([a-z0-9\-._~%!$&'()*+,;=]+@)?(?<host>[a-z0-9\-._~%]+|\[[a-z0-9\-._~%!$&'()*+,;=:]+\])", m_BaseUrl,
                RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            }
            catch (ArgumentException)
            {
                // Regex.Replace throws ArgumentNullException, an ArgumentException, for a null
                // url, so a null url comes back as null.
                NewUri = url;
            }
            return NewUri;
        }
    }
}
