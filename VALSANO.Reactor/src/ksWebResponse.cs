/*
 * Plain container for the outcome of a web request: status, headers, error text, raw body bytes,
 * caller state and reply time, each set through a public setter. The String and JSON properties
 * decode the body on every read rather than caching it. Both return null when there is no body.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace VALSANO.Reactor
{
    /// <summary>
    /// Provides information about a web response in non-thread-specific cross-platform way.
    /// </summary>
    public class ksWebResponse
    {
        /// <summary>
        /// Signature for callbacks that receive a completed ksWebResponse.
        /// </summary>
        public delegate void Handler(ksWebResponse response);

        private long m_statusCode;
        private string m_statusMessage;
        private WebHeaderCollection m_headers;
        private string m_error;
        private byte[] m_data;
        /// <summary>
        /// Carried through unchanged, so a caller can match a response to its request.
        /// </summary>
        private object m_asyncState;
        private int m_replyTime;

        /// <summary>
        /// The result status code from an HTTP request.
        /// </summary>
        public long StatusCode
        {
            get { return m_statusCode; }
            set { m_statusCode = value; }
        }

        /// <summary>
        /// The result status text from an HTTP request.
        /// </summary>
        public string StatusMessage
        {
            get { return m_statusMessage; }
            set { m_statusMessage = value; }
        }

        /// <summary>
        /// The response headers.
        /// </summary>
        public WebHeaderCollection Headers
        {
            get { return m_headers; }
            set { m_headers = value; }
        }

        /// <summary>
        /// The response error.
        /// </summary>
        public string Error
        {
            get { return m_error; }
            set { m_error = value; }
        }

        /// <summary>
        /// The response data.
        /// </summary>
        public byte[] Data
        {
            get { return m_data; }
            set { m_data = value; }
        }

        /// <summary>
        /// The data as a string.
        /// </summary>
        public string String
        {
            get
            {
                // Decodes the whole body as UTF-8 on every read; a null body gives null, and an
                // empty one gives an empty string.
                if (m_data != null)
                    return Encoding.UTF8.GetString(m_data, 0, m_data.Length);
                else
                    return null;
            }
        }

        /// <summary>
        /// The data as a JSON object.
        /// </summary>
        public ksJSON JSON
        {
            get
            {
                // Decodes and parses the body again on every read, so callers that need it more
                // than once should keep the result.
                if (m_data != null)
                    return ksJSON.Parse(String);
                else
                    return null;
            }
        }

        /// <summary>
        /// Async state variable if this response was the result of an asynchronous request.
        /// </summary>
        public object AsyncState
        {
            get { return m_asyncState; }
            set { m_asyncState = value; }
        }

        /// <summary>
        /// Time it took to get this reply.
        /// </summary>
        public int ReplyTime
        {
            get { return m_replyTime; }
            set { m_replyTime = value; }
        }        
    }
}
