// Stand-in for UnityEngine.WWW (not Unity's code): a download through UnityWebRequest that a
// coroutine waits on.
using System.Collections.Generic;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction
    {
        readonly UnityWebRequest m_Request;
        readonly UnityWebRequestAsyncOperation m_Operation;
        internal readonly DownloadHandlerBuffer m_Download = new DownloadHandlerBuffer();

        /// <summary>GET, or POST when there is postData.</summary>
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            m_Request = new UnityWebRequest(url, postData == null ? "GET" : "POST", m_Download, postData == null ? null : new UploadHandlerRaw(postData));
            if (headers != null)
                foreach (var h in headers) m_Request.SetRequestHeader(h.Key, h.Value);
            m_Operation = m_Request.SendWebRequest();
        }

        public override bool keepWaiting { get { return !m_Operation.isDone; } }
        /// <summary>Null on success; the network or HTTP error otherwise.</summary>
        public string error { get { return m_Operation.isDone ? m_Request.error : null; } }
        /// <summary>Nothing draws here, so the image is not decoded: a blank texture stands for it.</summary>
        public Texture2D texture { get { return new Texture2D(8, 8); } }
    }
}
