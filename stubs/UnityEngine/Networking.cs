// Stand-in for Unity's UnityWebRequest, which is not rebuilt: a real HTTP GET through HttpClient.
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : System.IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static HttpClient client = new HttpClient();
        string uri;
        public Result result;
        public DownloadHandler downloadHandler = new DownloadHandler();

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest { uri = uri }; }

        public AsyncOperation SendWebRequest() { return new AsyncOperation { task = Fetch() }; }

        async Task Fetch()
        {
            try
            {
                HttpResponseMessage answer = await client.GetAsync(uri);
                downloadHandler.data = await answer.Content.ReadAsByteArrayAsync();
                result = answer.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (System.Exception)
            {
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Releases nothing in this stub, unlike Unity, whose Dispose frees the request's native
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class DownloadHandler
    {
        public byte[] data;

        public string text { get { return System.Text.Encoding.UTF8.GetString(data); } }
    }
}
