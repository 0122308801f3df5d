/*
 * Keeps an editor account session (id, email, token, username) and sends JSON POST requests to a
 * web server with those credentials attached, including login and logout. UseStoredCredentials
 * decides where the credentials live: in EditorPrefs, which outlive the session, or in this
 * singleton's serialized fields. Requests run as coroutines on a shared ksCoroutineManager. That
 * manager is pumped from EditorApplication.update, which the static constructor hooks through
 * Init. Every response passes through ErrorCheck, which may clear credentials; a 401 forces a
 * logout and raises OnLogout, and every login response raises OnLogin.
 */
using UnityEngine;
using UnityEditor;
using System;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using System.Diagnostics;
using System.IO;

namespace VALSANO.Unity.Editor
{
	[InitializeOnLoad]
	public class ksEditorWebService : ksSingleton<ksEditorWebService>
	{
        public delegate void RequestCallback(ksJSON response, string error);
        public static event RequestCallback OnLogin, OnLogout;
        /// <summary>
        /// Tri-state cache for UseStoredCredentials: -1 means undecided, 0 means use the serialized
        /// fields, 1 means use EditorPrefs.
        /// </summary>
        [SerializeField] private int m_useStoredSessionCreds = -1;

		private const string KS_USER_ID_KEY = "com.prisato.user_id";
		private const string KS_USER_EMAIL_KEY = "com.prisato.user_email";
		private const string KS_USER_TOKEN_KEY = "com.prisato.user_token";
		/// <summary>
		/// EditorPrefs key holding the process id of the editor that owns the stored credentials.
		/// </summary>
		private const string KS_UNITY_PID = "com.prisato.unity_pid";
		private static ksCoroutineManager m_coroutines = new ksCoroutineManager();
		/// <summary>
		/// Blocks a second Login until HandleLogin clears it.
		/// </summary>
		private static bool m_loggingIn = false;
		[SerializeField] private uint m_accountId;
		[SerializeField] private string m_username;
		[SerializeField] private string m_email;
		[SerializeField] private string m_token;

        public static string Token { get { return Get().IToken; } set { Get().IToken = value; } }

        public string IToken
        {
            get
            {
                if (UseStoredCredentials)
                    return EditorPrefs.HasKey(KS_USER_TOKEN_KEY) ? EditorPrefs.GetString(KS_USER_TOKEN_KEY) : null;
                else
                    return string.IsNullOrEmpty(m_token) ? null : m_token;
            }
            set
            {
                // Whitespace-only input counts as empty, so "  " deletes the stored token instead
                // of saving it.
                bool empty = value == null || value.Trim().Length == 0;
                if (UseStoredCredentials)
                {
                    if (empty)
                        EditorPrefs.DeleteKey(KS_USER_TOKEN_KEY);
                    else
                        EditorPrefs.SetString(KS_USER_TOKEN_KEY, value);
                }
                else
                    m_token = empty ? null : value;
            }
        }

        public static string Email { get { return Get().IEmail; } set { Get().IEmail = value; } }

        public string IEmail
        {
            get
            {
                if (UseStoredCredentials)
                    return EditorPrefs.HasKey(KS_USER_EMAIL_KEY) ? EditorPrefs.GetString(KS_USER_EMAIL_KEY) : null;
                else
                    return m_email;
            }
            set
            {
                bool empty = value == null || value.Trim().Length == 0;
                if (UseStoredCredentials)
                {
                    if (empty)
                    {
                        // In stored mode, clearing the email also deletes the token and id keys,
                        // which ends the session; field mode clears only the email.
                        EditorPrefs.DeleteKey(KS_USER_EMAIL_KEY);
                        EditorPrefs.DeleteKey(KS_USER_TOKEN_KEY);
                        EditorPrefs.DeleteKey(KS_USER_ID_KEY);
                    }
                    else
                        EditorPrefs.SetString(KS_USER_EMAIL_KEY, value);
                }
                else
                    m_email = empty ? null : value;
            }
        }

        public bool UseStoredCredentials
        {
            get
            {
                if (m_useStoredSessionCreds == 0)
                    return false;
                if (m_useStoredSessionCreds == 1)
                    return true;
                // Claims EditorPrefs for the first editor process to ask. For example, editor A
                // (pid 100) claims the key; editor B (pid 200) finds pid 100 alive with the same
                // process name and falls back to its own fields, so the two editors don't share
                // one session.
                Process currentProcess = Process.GetCurrentProcess();
                if (EditorPrefs.HasKey(KS_UNITY_PID))
                {
                    int pid = EditorPrefs.GetInt(KS_UNITY_PID);
                    if (pid == currentProcess.Id)
                    {
                        m_useStoredSessionCreds = 1;
                        return true;
                    }
                    try
                    {
                        // GetProcessById throws when no process has that id, so a dead owner's key
                        // is deleted and this process takes it over. A reused pid with a different
                        // process name also ends up claimed.
                        if (Process.GetProcessById(pid).ProcessName == currentProcess.ProcessName)
                        {
                            m_useStoredSessionCreds = 0;
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        EditorPrefs.DeleteKey(KS_UNITY_PID);
                    }
                }
                m_useStoredSessionCreds = 1;
                EditorPrefs.SetInt(KS_UNITY_PID, currentProcess.Id);
                return true;
            }
        }

        public static string Username { get { return Get().IUsername; } set { Get().IUsername = value; } }
        public string IUsername { get { return m_username;  } set { m_username = value; } }
        public static uint AccountId { get { return Get().IAccountId; } set { Get().IAccountId = value; } }

        public uint IAccountId
        {
            get
            {
                if (UseStoredCredentials)
                    return EditorPrefs.HasKey(KS_USER_ID_KEY) ? uint.Parse(EditorPrefs.GetString(KS_USER_ID_KEY)) : 0;
                else
                    return m_accountId;
            }
            set
            {
                if (UseStoredCredentials)
                {
                    // Because the value is a uint, only 0 passes this test, and it deletes the
                    // key.
                    if (value <= 0)
                        EditorPrefs.DeleteKey(KS_USER_ID_KEY);
                    else
                        EditorPrefs.SetString(KS_USER_ID_KEY, value.ToString());
                }
                else
                    m_accountId = value <= 0 ? 0 : value;
            }
        }

        /// <summary>
        /// Only email and token are checked; id and username don't affect this.
        /// </summary>
        public static bool IsLoggedIn { get { return Email != null && Token != null; } }
        public static bool IsLoggingIn { get { return m_loggingIn; } }

        static ksEditorWebService()
		{
			// [InitializeOnLoad] runs this constructor when the editor loads; the real hook-up
			// waits for the first update tick.
			EditorApplication.update += Init;
		}

		public static void Init()
		{
			// Init unsubscribes itself, so Update is added exactly once.
			EditorApplication.update -= Init;
			EditorApplication.update += Update;
		}

		public static void Update()
		{
			if (m_coroutines != null)
				m_coroutines.UpdateCoroutines(Time.unscaledDeltaTime, Time.unscaledDeltaTime);
		}

		public static void Send(ksJSON request, string url, RequestCallback requestCallback)
		{
			// Overwrites any same-named keys the caller put in the request.
			request["accountId"] = AccountId;
			request["email"] = Email;
			request["token"] = Token;
			request["application"] = "Unity " + Application.unityVersion;

			m_coroutines.Start(WebServerAPI.AsyncRequest(url, null, "POST", request, (response) =>
			{
				ksJSON result;
				string error = response.Error;

				// Intercept special errors
				bool forceLogout = ErrorCheck(response, out result, out error) && response.StatusCode == 401; // Unauthorized

				// Handle Request
				if (requestCallback != null)
					requestCallback(result, error);

				if (forceLogout)
					ForceLogout(error);
			}));
		}

		public static void Upload(ksJSON request, FileInfo[] files, string url, RequestCallback requestCallback)
		{
			request["accountId"] = AccountId;
			request["email"] = Email;
			request["token"] = Token;
			request["application"] = "Unity " + Application.unityVersion;

			m_coroutines.Start(WebServerAPI.AsyncUploadRequest(url, files, request, (response) =>
			{
				ksJSON result;
				string error = response.Error;
				// Unlike Send, a 401 here skips requestCallback entirely.
				if (ErrorCheck(response, out result, out error) && response.StatusCode == 401) // Unauthorized
				{
					ForceLogout(error);
					return;
				}

				// Handle Request
				if (requestCallback != null)
					requestCallback(result, error);
			}));
		}

		public static void Login(string url, string email, string password)
		{
			if (m_loggingIn)
				return;

			m_loggingIn = true;
			// Email is set before the reply arrives and HandleLogin never resets it. A failed
			// login keeps the email, but the null token leaves IsLoggedIn false.
			Email = email;

			ksJSON request = new ksJSON();
			request["email"] = email;
			request["password"] = password;
			request["application"] = "Unity " + Application.unityVersion;

			m_coroutines.Start(WebServerAPI.AsyncRequest(url, null, "POST", request, HandleLogin));
		}

		public static void Logout(string url)
		{
			if (!IsLoggedIn)
				return;

			ksJSON request = new ksJSON();
			request["accountId"] = AccountId;
			request["email"] = Email;
			request["token"] = Token;
			request["application"] = "Unity " + Application.unityVersion;

			// Local credentials are cleared first, but the request already holds the old id and
			// token for the server. An empty url gives a local-only logout, and the server reply
			// is ignored.
			ForceLogout();
			if (!string.IsNullOrEmpty(url))
				m_coroutines.Start(WebServerAPI.AsyncRequest(url, null, "POST", request));
		}

		private static void HandleLogin(ksWebResponse response)
		{
			m_loggingIn = false;
			ksJSON result;
			string error;
			if (!ErrorCheck(response, out result, out error))
			{
				// Missing fields fall back to id 0 and a null token and name.
				AccountId = result.GetField("id", (ksJSON)0).UInt;
				Token = result.GetField("token", (ksJSON)null).String;
				Username = result.GetField("name", (ksJSON)null).String;
			}
			else
			{
				// Failure clears id, token and username. OnLogin still fires, with a null result
				// and the error text.
				AccountId = 0;
				Token = null;
				Username = null;
			}

			// Fire event
			if (OnLogin != null)
				OnLogin(result, error);
		}

		/// <summary> Parses a server response and looks for common errors </summary>
		private static bool ErrorCheck(ksWebResponse response, out ksJSON result, out string error)
		{
			// Returns true on any error; result is non-null only on success.
			result = null;
			error = null;

			// Handle Network Error
			if ((response.StatusCode == 0 || response.StatusCode == 502) && !string.IsNullOrEmpty(response.Error))
			{
				// A status of 0, or 502 with error text, is a network failure. A 502 without text
				// falls through to the generic non-200 branch.
				error = response.Error;
				return true;
			}

			// Handle transmission error
			if (response.StatusCode != 200)
			{
				// 400 Bad Request (wrong data/endpoint)
				// 401 Unauthorized (user's account doesn't have access)
				// 402 Payment Required
				// 403 Forbidden (Token revoked or expired)
				// 404 Not Found
				error = response.String;
				// The response body is preferred over the HTTP status message as the error text.
				if (string.IsNullOrEmpty(error))
					error = response.StatusMessage;
				return true;
			}

			// We should have a JSON result without an HTTP error by this point
			result = response.JSON;
			// An "err" field in the JSON marks failure even on HTTP 200.
			if (result.GetField("err", ref error)) // Check for an error reported in the JSON result
			{
				// Special case: Token is no longer valid, remove it and ask to login again.
				if (error != null && error == "Invalid session token")
				{
					// Only this exact message clears id and token; username and email stay, and
					// OnLogout is not raised here.
					AccountId = 0;
					Token = null;
				}

				result = null;
				return true;
			}

			// Cleanup
			if (result.HasField("msg")) // If we have an msg key, then we're sending that along instead.
				result = result["msg"];

			// Success; result is either the whole JSON or its "msg" member when present.
			return false;
		}

		private static void ForceLogout(string reason = null)
		{
			// Email is kept so it remains available after logout; reason reaches OnLogout as the
			// error with a null response.
			AccountId = 0;
			Token = null;
			Username = null;

			// Fire event
			if (OnLogout != null)
				OnLogout(null, reason);
		}
	}
}
