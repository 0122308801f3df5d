/*
 * Sends a player's id and session token to a backend web service to authenticate the player, and
 * reports the outcome through an optional callback. Initialize must run first, because it stores
 * the base URL, key and secret that every request uses. AuthenticatePlayer builds a JSON body and
 * fresh Basic authorization headers, then passes them to the request handler. It also wraps the
 * caller's callback and state so OnAuthenticate can find them again when the response arrives. The
 * handler can be replaced at construction, for example to change how outgoing requests are made.
 */
using System;
using System.Text;
using System.Net;


namespace VALSANO.Reactor
{
	public class ksServerAPI
	{
		/// <summary>
		/// Credentials filled in by the caller. AuthenticatePlayer reads both fields, so the
		/// Session passed to it must not be null.
		/// </summary>
		public class Session
		{
			public string PlayerId;
			public string Token;
			public Session() { }
		}

		public delegate void GenericCallback(string error, object asyncState);
		public delegate ksIWebRequest RequestHandler(string url, WebHeaderCollection headers, string method, ksJSON data, ksWebResponse.Handler onComplete, object stateObject);


		private string m_APIURL;
		private string m_APIKey;
		private string m_APISecret;
		private RequestHandler m_requestHandler;


		/// <param name="requestFactory">This is only required in special circumstances when you need
		/// to override how outgoing requests are performed due to SSL, proxies, etc.</param>
		public ksServerAPI(RequestHandler requestFactory = null)
		{
			// A null factory falls back to DefaultRequestHandler, which creates a ksWebRequest.
			m_requestHandler = requestFactory != null ? requestFactory : DefaultRequestHandler;
		}


		private ksIWebRequest DefaultRequestHandler(string url, WebHeaderCollection headers,
			string method, ksJSON data, ksWebResponse.Handler onComplete, object stateObject)
		{
			return new ksWebRequest(url, headers, method, data, onComplete, stateObject);
		}


		/// <summary>
		/// The checks run in the order URL, key, secret, so only the first empty value is reported.
		/// Nothing is stored unless all three pass.
		/// </summary>
		public void Initialize(string APIURL, string APIKey, string APISecret)
		{
			if (string.IsNullOrEmpty(APIURL))
			{
				throw new ArgumentNullException("Argument APIURL cannot be null or empty.");
			}
			else if (string.IsNullOrEmpty(APIKey))
			{
				throw new ArgumentNullException("Argument APIKey cannot be null or empty.");
			}
			else if (string.IsNullOrEmpty(APISecret))
			{
				throw new ArgumentNullException("Argument APISecret cannot be null or empty.");
			}

			m_APIURL = APIURL;
			m_APIKey = APIKey;
			m_APISecret = APISecret;
		}


		public ksIWebRequest AuthenticatePlayer(Session session, GenericCallback callback = null,
			object asyncState = null)
		{
			ksJSON data = new ksJSON();
			data["playerId"] = session.PlayerId;
			data["session"] = session.Token;

			// The ResponseState passed as the state object comes back on the response as
			// AsyncState, which is how OnAuthenticate finds the caller's callback.
			return m_requestHandler(
				m_APIURL + "/v1/server/authenticatePlayer", GenerateHeaders(), "POST",
				data, OnAuthenticate, new ResponseState<GenericCallback>(callback, asyncState)
			);
		}


		// Response Handlers --------------------------------------------------------------------------


		private void OnAuthenticate(ksWebResponse response)
		{
			ResponseState<GenericCallback> state = response.AsyncState as ResponseState<GenericCallback>;

			// Without a callback the response is ignored. Otherwise the callback gets the error
			// text, or null on success, together with the caller's state.
			if (state.Callback != null)
			{
				if (!string.IsNullOrEmpty(response.Error))
				{
					state.Callback(response.Error, state.AsyncState);
				}
				else
				{
					state.Callback(null, state.AsyncState);
				}
			}
		}


		// Headers ------------------------------------------------------------------------------------


		private WebHeaderCollection GenerateHeaders()
		{
			WebHeaderCollection headers = new WebHeaderCollection();
			// Standard HTTP Basic form: key and secret are joined with a colon, UTF-8 encoded and
			// Base64 encoded. The headers are rebuilt for each request, so a later Initialize
			// takes effect on the next call.
			string apiKeySecret = m_APIKey + ":" + m_APISecret;
			headers.Set(HttpRequestHeader.Authorization, "Basic " +
				Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKeySecret)));

			return headers;
		}


		// State --------------------------------------------------------------------------------------------


		private class ResponseState<T>
		{
			public T Callback;
			public object AsyncState;
			public ResponseState(T callback, object asyncState)
			{
				Callback = callback;
				AsyncState = asyncState;
			}
		}


	}
}
