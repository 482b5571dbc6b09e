// Stands in for the engine's web requests: a GET sent with a shared HttpClient.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking {
    public class DownloadHandler {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation {
        private readonly Task task;

        internal UnityWebRequestAsyncOperation(Task task) { this.task = task; }

        public override bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest {
        private static readonly HttpClient client = new HttpClient();
        private string url;
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError => responseCode >= 400;

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest { url = uri }; }

        public UnityWebRequestAsyncOperation SendWebRequest() {
            return new UnityWebRequestAsyncOperation(Task.Run(async () => {
                try {
                    HttpResponseMessage res = await client.GetAsync(url);
                    responseCode = (long)res.StatusCode;
                    downloadHandler.text = await res.Content.ReadAsStringAsync();
                    if (isHttpError) error = "HTTP/1.1 " + responseCode + " " + res.ReasonPhrase;
                } catch (Exception e) {
                    error = e.Message;
                    isNetworkError = true;
                }
            }));
        }
    }
}
