/*
 * Wraps the player web service. Each public call builds a JSON body and an Authorization header,
 * passes them to a pluggable request handler together with a completion method, and returns
 * without waiting. The completion method recovers a ResponseState from the response's async state
 * and calls the caller's callback with the error string and, for logins, a Session. Each Session
 * keeps a reference to the ksPlayerAPI that made it, so its methods route into the session-checked
 * internal methods here. Initialize must set the service URL, key and secret before any request is
 * sent, because every URL and header is built from them.
 */
using System;
using System.Text;
using System.Net;

namespace VALSANO.Reactor
{
    public class ksPlayerAPI
    {
        /// <summary>
        /// Factory for outgoing requests. The constructor falls back to DefaultRequestHandler when
        /// none is given, and every caller here ignores the returned request object.
        /// </summary>
        public delegate ksIWebRequest RequestHandler(string url, WebHeaderCollection headers, string method, ksJSON data, ksWebResponse.Handler onComplete, object stateObject);
        /// <summary>
        /// On success the error is null or empty and the session is set. On any failure the session
        /// argument is null.
        /// </summary>
        public delegate void LoginCallback(string error, Session session, object asyncState);
        public delegate void GenericCallback(string error, object asyncState);

        #region Enums
        public enum DeviceTypes
        {
            Android,
            IOS,
            OSX,
            Windows,
            Linux,
            WebGL,
            Other
        }
        #endregion

        #region Session
        /// <summary>
        /// Pairs a player id and session token with the ksPlayerAPI instance that sends its
        /// requests. ToBase64 and CreateSession let it be saved as a string and restored.
        /// </summary>
        public class Session
        {
            #region Properties
            /// <summary>
            /// True only when the owning API, the player id and the token are all present. The
            /// internal API methods reject a session that fails this check without sending a
            /// request.
            /// </summary>
            public bool IsValid { get { return m_playerAPI != null && String.IsNullOrEmpty(m_playerId) == false && String.IsNullOrEmpty(m_token) == false; } }
            public string PlayerId { get { return m_playerId; } }

            internal string Token { get { return m_token; } }
            #endregion

            #region Fields
            private ksPlayerAPI m_playerAPI;
            private string m_playerId;
            private string m_token;
            #endregion

            #region Constructors
            internal Session(ksPlayerAPI playerAPI, string playerId, string token)
            {
                m_playerAPI = playerAPI;
                m_playerId = playerId;
                m_token = token;
            }

            /// <summary>
            /// Rebuilds a session from the string ToBase64 produces: base64 decoding gives UTF-8
            /// text of the form playerId:token. Malformed base64 makes Convert throw
            /// FormatException, and CreateSession catches this and the throws below.
            /// </summary>
            internal Session(ksPlayerAPI playerAPI, string encodedSession)
            {
                if (String.IsNullOrEmpty(encodedSession))
                    throw new ArgumentNullException("encodedSession cannot be null");

                m_playerAPI = playerAPI;

                // Token/Playerid
                string[] tokenComps = Encoding.UTF8.GetString(Convert.FromBase64String(encodedSession)).Split(':');
                // Exactly two parts are required, so a player id or token that itself contains a
                // colon cannot be restored. For example, player id "p1" and token "abc" encode
                // "p1:abc", which splits back into those two values.
                if (tokenComps.Length != 2)
                    throw new ArgumentException("Invalid encodedSession string");

                m_playerId = tokenComps[0];
                m_token = tokenComps[1];
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Each session method passes this session to the owning API, which checks IsValid
            /// before anything is sent.
            /// </summary>
            public void Authenticate(LoginCallback callback = null, object asyncState = null)
            {
                m_playerAPI.Authenticate(this, callback, asyncState);
            }

            public void Logout(GenericCallback callback = null, object asyncState = null)
            {
                m_playerAPI.Logout(this, callback, asyncState);
            }

            public void LinkDeviceID(string deviceId, DeviceTypes deviceType, GenericCallback callback = null, object asyncState = null)
            {
                m_playerAPI.LinkDeviceID(this, deviceId, deviceType, callback, asyncState);
            }

            public void LinkPassword(string email, string username, string password, GenericCallback callback = null, object asyncState = null)
            {
                m_playerAPI.LinkPassword(this, email, username, password, callback, asyncState);
            }

            public void UnlinkDeviceID(string deviceId, DeviceTypes deviceType, GenericCallback callback = null, object asyncState = null)
            {
                m_playerAPI.UnlinkDeviceID(this, deviceId, deviceType, callback, asyncState);
            }

            public void UnlinkPassword(GenericCallback callback = null, object asyncState = null)
            {
                m_playerAPI.UnlinkPassword(this, callback, asyncState);
            }

            /// <summary>
            /// Encodes playerId:token as UTF-8 and then as base64. The API reference is not
            /// included, so the string must go through CreateSession on a ksPlayerAPI to become
            /// usable again.
            /// </summary>
            public string ToBase64()
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(m_playerId + ":" + m_token));
            }
            #endregion
        }
        #endregion


        #region Public Variables
        /// <summary>
        /// Sent as the expiry field in every login request. The default is 24, and the value is not
        /// range-checked here.
        /// </summary>
        public int SessionExpiry { get { return m_expiry; } set { m_expiry = value; } }
        #endregion

        #region Private/Protected Variables
        private string m_APIURL;
        private string m_APIKey;
        private string m_APISecret;
        private RequestHandler m_requestHandler;
        private int m_expiry = 24;
        #endregion

        #region Public Methods
        /// <summary>
        /// A null factory selects DefaultRequestHandler, which builds a ksWebRequest from the same
        /// arguments.
        /// </summary>
        public ksPlayerAPI(RequestHandler requestFactory = null)
        {
            m_requestHandler = (requestFactory != null) ? requestFactory : DefaultRequestHandler;
        }

        ksIWebRequest DefaultRequestHandler(string url, WebHeaderCollection headers, string method, ksJSON data, ksWebResponse.Handler onComplete, object stateObject)
        {
            return new ksWebRequest(url, headers, method, data, onComplete, stateObject);
        }

        /// <summary>
        /// Every request URL is APIURL followed by a /v1/player path, and the key and secret begin
        /// each Authorization header, so this must run first. A null or empty argument throws
        /// before any field is assigned, which leaves earlier values in place.
        /// </summary>
        public void Initialize(string APIURL, string APIKey, string APISecret)
        {
            if (String.IsNullOrEmpty(APIURL))
                throw new ArgumentNullException("Argument APIURL cannot be null or empty.");

            if (String.IsNullOrEmpty(APIKey))
                throw new ArgumentNullException("Argument APIKey cannot be null or empty.");

            if (String.IsNullOrEmpty(APISecret))
                throw new ArgumentNullException("Argument APISecret cannot be null or empty.");

            m_APIURL = APIURL;
            m_APIKey = APIKey;
            m_APISecret = APISecret;
        }

        public void Register(string email, string username, string password, GenericCallback callback = null, object asyncState = null)
        {
            ksJSON data = new ksJSON();
            data["email"] = email;
            data["username"] = username;
            data["password"] = password;

            // Registration sends no session and no expiry. OnRegister only relays the response
            // error, so a new player must still log in to obtain a Session.
            m_requestHandler(m_APIURL + "/v1/player/register", GenerateHeaders(), "POST", data, OnRegister, new ResponseState<GenericCallback>(callback, asyncState));
        }

        /// <summary>
        /// The cast expects the ResponseState&lt;GenericCallback&gt; created by Register. The
        /// callback is optional and is skipped when null.
        /// </summary>
        void OnRegister(ksWebResponse response)
        {
            var state = response.AsyncState as ResponseState<GenericCallback>;

            // Invoke handler
            if (state.Callback != null)
                state.Callback(response.Error, state.AsyncState);
        }

        /// <summary>
        /// The device type is sent as the enum member's name; for example, DeviceTypes.IOS becomes
        /// "IOS".
        /// </summary>
        public void LoginWithDeviceID(string deviceId, DeviceTypes deviceType, bool register, LoginCallback callback = null, object asyncState = null)
        {
            ksJSON data = new ksJSON();
            data["deviceId"] = deviceId;
            data["deviceType"] = deviceType.ToString();
            data["register"] = register;
            data["expiry"] = m_expiry;

            m_requestHandler(m_APIURL + "/v1/player/loginWithDeviceID", GenerateHeaders(), "POST", data, OnLogin, new ResponseState<LoginCallback>(callback, asyncState));
        }

        public void LoginWithEmail(string email, string password, LoginCallback callback = null, object asyncState = null)
        {
            ksJSON data = new ksJSON();
            data["email"] = email;
            data["password"] = password;
            data["expiry"] = m_expiry;

            m_requestHandler(m_APIURL + "/v1/player/loginWithEmail", GenerateHeaders(), "POST", data, OnLogin, new ResponseState<LoginCallback>(callback, asyncState));
        }

        public void LoginWithUsername(string username, string password, LoginCallback callback = null, object asyncState = null)
        {
            ksJSON data = new ksJSON();
            data["username"] = username;
            data["password"] = password;
            data["expiry"] = m_expiry;

            m_requestHandler(m_APIURL + "/v1/player/loginWithUsername", GenerateHeaders(), "POST", data, OnLogin, new ResponseState<LoginCallback>(callback, asyncState));
        }

        /// <summary>
        /// Shared completion for all three login methods. A session is built only when the response
        /// error is null or empty, from the playerId and session fields of the response JSON.
        /// Otherwise the callback gets the error and a null session.
        /// </summary>
        void OnLogin(ksWebResponse response)
        {
            var state = response.AsyncState as ResponseState<LoginCallback>;
            string error = response.Error;
            Session session = null;

            if (String.IsNullOrEmpty(error))
            {
                session = new Session(this, (string)response.JSON.GetField("playerId", null), (string)response.JSON.GetField("session", null));
            }

            // Invoke handler
            if (state.Callback != null)
                state.Callback(error, session, state.AsyncState);
        }

        /// <summary>
        /// Returns null instead of throwing when the string is null or empty, is not valid base64,
        /// or does not split into exactly two parts. The exception is logged through ksLog.
        /// </summary>
        public Session CreateSession(string encodedSession)
        {
            try
            {
                return new Session(this, encodedSession);
            }
            catch (Exception e)
            {
                ksLog.Error(this, "Exception caught while attempting to construct a session object.", e);
            }

            return null;
        }

        /// <summary>
        /// Checks an existing session with the service using a GET with no body. The session
        /// travels in the ResponseState so that OnAuthenticate can return the same object.
        /// </summary>
        internal void Authenticate(Session session, LoginCallback callback = null, object asyncState = null)
        {
            // Sanity check session
            if (session == null || session.IsValid == false)
            {
                // A null or invalid session is reported to the callback before this method
                // returns, and no request is made. The same pattern guards every session method
                // below.
                if (callback != null)
                    callback("No active session.", null, asyncState);
                return;
            }

            m_requestHandler(m_APIURL + "/v1/player/authenticate", GenerateHeaders(session), "GET", null, OnAuthenticate, new ResponseState<LoginCallback>(callback, asyncState, session));
        }

        /// <summary>
        /// On success this returns the caller's original Session object rather than a new one. On
        /// any error the session argument is null.
        /// </summary>
        void OnAuthenticate(ksWebResponse response)
        {
            var state = response.AsyncState as ResponseState<LoginCallback>;
            string error = response.Error;
            Session session = null;

            if (String.IsNullOrEmpty(error) == true)
            {
                session = state.Session;
            }

            // Invoke handler
            if (state.Callback != null)
                state.Callback(response.Error, session, state.AsyncState);
        }

        internal void Logout(Session session, GenericCallback callback = null, object asyncState = null)
        {
            // Sanity check session
            if (session == null || session.IsValid == false)
            {
                if (callback != null)
                    callback("No active session.", asyncState);
                return;
            }

            // The session reaches the service only through the headers. OnLogout never reads the
            // session stored in ResponseState.
            m_requestHandler(m_APIURL + "/v1/player/logout", GenerateHeaders(session), "POST", null, OnLogout, new ResponseState<GenericCallback>(callback, asyncState, session));
        }

        void OnLogout(ksWebResponse response)
        {
            var state = response.AsyncState as ResponseState<GenericCallback>;

            // Invoke handler
            if (state.Callback != null)
                state.Callback(null, state.AsyncState);
        }

        /// <summary>
        /// The player is identified only by the session part of the Authorization header. The body
        /// carries just the device details.
        /// </summary>
        internal void LinkDeviceID(Session session, string deviceId, DeviceTypes deviceType, GenericCallback callback = null, object asyncState = null)
        {
            // Sanity check session
            if (session == null || session.IsValid == false)
            {
                if (callback != null)
                    callback("No active session.", asyncState);
                return;
            }

            ksJSON data = new ksJSON();
            data["deviceId"] = deviceId;
            data["deviceType"] = deviceType.ToString();

            m_requestHandler(m_APIURL + "/v1/player/linkDeviceID", GenerateHeaders(session), "POST", data, OnLink, new ResponseState<GenericCallback>(callback, asyncState));
        }

        internal void LinkPassword(Session session, string email, string username, string password, GenericCallback callback = null, object asyncState = null)
        {
            // Sanity check session
            if (session == null || session.IsValid == false)
            {
                if (callback != null)
                    callback("No active session.", asyncState);
                return;
            }

            ksJSON data = new ksJSON();
            data["email"] = email;
            data["username"] = username;
            data["password"] = password;

            m_requestHandler(m_APIURL + "/v1/player/linkPassword", GenerateHeaders(session), "POST", data, OnLink, new ResponseState<GenericCallback>(callback, asyncState));
        }

        /// <summary>
        /// Shared completion for both link methods; it passes the response error straight to the
        /// optional callback.
        /// </summary>
        void OnLink(ksWebResponse response)
        {
            var state = response.AsyncState as ResponseState<GenericCallback>;

            // Invoke handler
            if (state.Callback != null)
                state.Callback(response.Error, state.AsyncState);
        }

        internal void UnlinkDeviceID(Session session, string deviceId, DeviceTypes deviceType, GenericCallback callback = null, object asyncState = null)
        {
            // Sanity check session
            if (session == null || session.IsValid == false)
            {
                if (callback != null)
                    callback("No active session.", asyncState);
                return;
            }

            ksJSON data = new ksJSON();
            data["deviceId"] = deviceId;
            data["deviceType"] = deviceType.ToString();

            m_requestHandler(m_APIURL + "/v1/player/unlinkDeviceID", GenerateHeaders(session), "POST", data, OnUnlink, new ResponseState<GenericCallback>(callback, asyncState));
        }

        internal void UnlinkPassword(Session session, GenericCallback callback = null, object asyncState = null)
        {
            // Sanity check session
            if (session == null || session.IsValid == false)
            {
                if (callback != null)
                    callback("No active session.", asyncState);
                return;
            }

            ksJSON data = new ksJSON();

            m_requestHandler(m_APIURL + "/v1/player/unlinkPassword", GenerateHeaders(session), "POST", data, OnUnlink, new ResponseState<GenericCallback>(callback, asyncState));
        }

        /// <summary>
        /// Shared completion for UnlinkDeviceID and UnlinkPassword; it relays the response error to
        /// the optional callback.
        /// </summary>
        void OnUnlink(ksWebResponse response)
        {
            var state = response.AsyncState as ResponseState<GenericCallback>;

            // Invoke handler
            if (state.Callback != null)
                state.Callback(response.Error, state.AsyncState);
        }
        #endregion

        #region Private/Protected Methods
        /// <summary>
        /// Builds Basic authentication from key:secret, extended to key:secret:playerId:token when
        /// a valid session is given. For example, key "k", secret "s", player "p1" and token "t"
        /// give the text "k:s:p1:t", which is base64-encoded after "Basic ". An invalid session is
        /// silently left out, so the request carries only the key and secret.
        /// </summary>
        WebHeaderCollection GenerateHeaders(Session session = null)
        {
            // Initialize HTTP headers
            WebHeaderCollection headers = new WebHeaderCollection();

            // Create base64 encoded authentication token
            string authToken = m_APIKey + ":" + m_APISecret;

            // Sanity check session argument
            if (session != null && session.IsValid)
            {
                // Add player id and token to authentication
                authToken += ":" + session.PlayerId + ":" + session.Token;
            }

            // Set authentication header
            headers.Set(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authToken)));

            return headers;
        }


        /// <summary>
        /// Passed as the request's state object and read back from ksWebResponse.AsyncState in each
        /// completion method. The generic argument must match the cast there, or the as-cast yields
        /// null.
        /// </summary>
        class ResponseState<T>
        {
            public T Callback;
            public Session Session;
            public object AsyncState;

            public ResponseState(T callback, object asyncState = null, Session session = null)
            {
                Callback = callback;
                AsyncState = asyncState;
                Session = session;
            }
        }
        #endregion
    }
}
