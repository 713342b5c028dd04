// Stand-in for UnityEngine.Networking's download handlers: they receive the body of a UnityWebRequest as it arrives.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        readonly object m_Lock = new object();
        bool m_Disposed;
        volatile bool m_Done;
        string m_Error;

        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData() => null;

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            if (bytes == null) return null;
            int start = bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
        }

        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void CompleteContent() { }

        // Sets the handler's error; the request then ends with DataProcessingError.
        protected void SetError(string message) { m_Error = message; }

        public virtual void Dispose()
        {
            lock (m_Lock) m_Disposed = true;
        }

        // ---- called by UnityWebRequest from its worker ----
        internal virtual void Begin() { }

        internal void Receive(byte[] buffer, int length)
        {
            lock (m_Lock)
            {
                if (m_Disposed) return;
                if (!ReceiveData(buffer, length)) m_Error ??= "Download handler refused the data";
            }
        }

        // Returns an error text when the content cannot be used.
        internal string Complete()
        {
            lock (m_Lock)
            {
                if (!m_Disposed && m_Error == null)
                {
                    try { CompleteContent(); }
                    catch (Exception e) { m_Error = e.Message; }
                }
                m_Done = true;
                return m_Error;
            }
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream m_Stream = new MemoryStream();

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            lock (m_Stream) m_Stream.Write(data, 0, dataLength);
            return true;
        }

        protected override byte[] GetData()
        {
            lock (m_Stream) return m_Stream.ToArray();
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly MemoryStream m_Stream = new MemoryStream();
        readonly string m_Url;
        float[] m_Samples;
        int m_Channels, m_Frequency;
        AudioClip m_Clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_Url = url;
            this.audioType = audioType;
        }

        public AudioType audioType { get; }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            m_Stream.Write(data, 0, dataLength);
            return true;
        }

        protected override byte[] GetData() => m_Stream.ToArray();

        // Only WAV data can be decoded here (whatever audioType says); other formats end in DataProcessingError.
        protected override void CompleteContent()
        {
            byte[] bytes = m_Stream.ToArray();
            if (!WavCodec.IsWav(bytes))
            {
                SetError(audioType == AudioType.MPEG
                    ? "MP3 decoding is not available in this build; only WAV data can be loaded"
                    : "Unsupported audio data (" + audioType + "); only WAV data can be loaded");
                return;
            }
            m_Samples = WavCodec.Decode(bytes, out m_Channels, out m_Frequency);
        }

        public AudioClip audioClip
        {
            get
            {
                if (m_Clip == null && m_Samples != null)
                {
                    string clipName = "";
                    try { clipName = Path.GetFileNameWithoutExtension(m_Url ?? ""); } catch (ArgumentException) { }
                    m_Clip = AudioClip.FromSamples(clipName, m_Samples, m_Channels, m_Frequency);
                }
                return m_Clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is DownloadHandlerAudioClip handler))
                throw new InvalidOperationException("Cannot get content from an unsupported DownloadHandler");
            return handler.audioClip;
        }
    }
}
