// Stand-in for the Json.Net library (namespace Json.Net), which no registry serves here.
// It declares only what this program calls and hands the work on to Newtonsoft.Json.
namespace Json.Net
{
    public static class JsonNet
    {
        public static T Deserialize<T>(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
        }
    }
}
