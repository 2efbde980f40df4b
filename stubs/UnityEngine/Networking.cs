// Stand-in for Unity's UnityEngine.Networking (not Unity): a real HTTP GET on a background
// thread, awaited by a coroutine through its AsyncOperation.
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : System.IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        readonly string url;

        UnityWebRequest(string url) => this.url = url;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public Result result { get; private set; } = Result.InProgress;

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(() =>
            {
                try
                {
                    using (var client = new WebClient { Encoding = Encoding.UTF8 })
                        downloadHandler.text = client.DownloadString(url);
                    result = Result.Success;
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    result = Result.ProtocolError;
                }
                catch (System.Exception)
                {
                    result = Result.ConnectionError;
                }
                operation.isDone = true;
            });
            return operation;
        }

        // The connection is released when the request ends, so nothing is left to free here.
        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }
}
