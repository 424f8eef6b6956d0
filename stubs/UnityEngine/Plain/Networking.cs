// Stand-in for UnityEngine.Networking (UnityWebRequest and multipart form sections). A request is sent for real
// with System.Net.Http.HttpClient (a Post as multipart/form-data of its sections); its async operation is done
// when the answer has come, and a coroutine that yields it waits frame by frame until then. A request that
// reaches no server ends with a connection error, an answer other than 2xx with a protocol error.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data) { sectionName = name; sectionData = Encoding.UTF8.GetBytes(data); }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => "text/plain; encoding=utf-8";
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name; sectionData = data; this.fileName = fileName; this.contentType = contentType;
        }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }

    public class UnityWebRequestAsyncOperation : YieldInstruction, IEnumerator
    {
        internal System.Threading.Tasks.Task m_task;
        public bool isDone => m_task.IsCompleted;

        // The stand-in's coroutines run a yielded IEnumerator: it waits one frame at a time until the request is done.
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !isDone;
        void IEnumerator.Reset() { }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public string method { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        private static readonly HttpClient s_client = new HttpClient();
        private HttpContent m_content;

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var form = new MultipartFormDataContent();
            foreach (var section in multipartFormSections)
            {
                var content = new ByteArrayContent(section.sectionData);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(section.contentType);
                if (section.fileName != null)
                {
                    form.Add(content, section.sectionName, section.fileName);
                }
                else
                {
                    form.Add(content, section.sectionName);
                }
            }
            return new UnityWebRequest { url = uri, method = "POST", m_content = form };
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { m_task = Send() };
        }

        private async System.Threading.Tasks.Task Send()
        {
            try
            {
                using (var response = await s_client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url) { Content = m_content }))
                {
                    error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
        }

        public void Dispose() { }
    }
}
