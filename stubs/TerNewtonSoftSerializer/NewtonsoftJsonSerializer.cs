// Stand-in for the maker's serializer library TerNewtonSoftSerializer, which no registry serves. It
// holds only what JalmeVan calls: a RestSharp deserializer that hands the response content to
// Newtonsoft.Json.
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;

namespace TerNewtonSoftSerializer
{
    public class NewtonsoftJsonSerializer : IDeserializer
    {
        public static NewtonsoftJsonSerializer Default { get; } = new NewtonsoftJsonSerializer();

        public T Deserialize<T>(IRestResponse response)
        {
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
    }
}
