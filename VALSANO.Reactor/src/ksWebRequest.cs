/*
 * Sends one HTTP request asynchronously and reports its outcome through a ksWebResponse.
 * Construction starts the work at once. The JSON constructor goes through Send, and for any method
 * other than GET the body is written in OnGetRequestStream; the file constructor posts a
 * multipart/form-data body built in OnGetFileRequestStream. Both paths end in OnGetResponse, which
 * records reply time, status, headers and body, sets IsDone and calls the handler. Any failure
 * along the way instead stores the exception message in Response.Error, sets IsDone and calls the
 * handler, and the request object itself travels through each asynchronous step as its AsyncState.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace VALSANO.Reactor
{
	public class ksWebRequest : ksIWebRequest
	{
		/// <summary>
		/// In milliseconds, so 30 seconds; it is applied only to requests built through Send.
		/// </summary>
		const int TIMEOUT = 30 * 1000;

		string m_method = "GET";
		string m_url;
		ksJSON m_json;
		bool m_isDone = false;
		/// <summary>
		/// Filled in during the request and handed to the completion handler.
		/// </summary>
		ksWebResponse m_response = new ksWebResponse();
		ksWebResponse.Handler m_onComplete;
		/// <summary>
		/// UTC ticks taken at the start; OnGetResponse subtracts them to get ReplyTime.
		/// </summary>
		long m_sendTime;
		HttpWebRequest m_httpWebRequest;
		/// <summary>
		/// The boundary and file list are used only by the multipart path.
		/// </summary>
		string m_mpBoundary;
		FileInfo[] m_mpFiles;

		public delegate void OnCompleteCallback(ksWebResponse response);

		public string Method { get { return m_method; } }
		public string URL { get { return m_url; } }
		public ksJSON JSON { get { return m_json; } }
		public WebHeaderCollection Headers { get { return (m_httpWebRequest == null) ? null : m_httpWebRequest.Headers; } }
		public bool IsDone { get { return m_isDone; } private set { m_isDone = value; } }
		public ksWebResponse Response { get { return m_response; } }
		internal ksWebResponse.Handler OnComplete { get { return m_onComplete; } }

		private long SendTime { get { return m_sendTime; } }
		private HttpWebRequest HttpWebRequest { get { return m_httpWebRequest; } }
		private string MultiPartBoundary { get { return m_mpBoundary; } }
		private FileInfo[] MultiPartFiles { get { return m_mpFiles; } }

		/// <summary>
		/// Starts the request immediately. stateObject comes back to the handler on
		/// Response.AsyncState.
		/// </summary>
		public ksWebRequest(string url, WebHeaderCollection headers = null, string method = "GET", ksJSON jsonRequest = null, ksWebResponse.Handler onComplete = null, object stateObject = null)
		{
			Send(url, headers, method, jsonRequest, onComplete, stateObject);
		}

		void Send(string url, WebHeaderCollection headers = null, string method = "GET", ksJSON jsonRequest = null, ksWebResponse.Handler onComplete = null, object stateObject = null)
		{
			m_url = url;
			m_method = method;
			m_json = jsonRequest;
			m_onComplete = onComplete;
			m_response.AsyncState = stateObject;
			m_sendTime = DateTime.UtcNow.Ticks;

			try
			{
				m_httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
				m_httpWebRequest.Method = m_method;
				m_httpWebRequest.ContentType = "application/json";
				m_httpWebRequest.Timeout = TIMEOUT;

				if (headers != null && headers.Count > 0)
				{
					// Set up the headers
					for (int i=0;i<headers.Count;i++)
					{
						try
						{
							// Only the first value of each key is copied. HttpWebRequest throws on
							// restricted headers such as Content-Type when they are added this
							// way; those are logged and skipped while the remaining headers still
							// apply.
							m_httpWebRequest.Headers.Add(headers.GetKey(i), headers.GetValues(i)[0]);
						}
						catch (Exception ex)
						{
							ksLog.Warning(this, "ksWebRequest invalid header: " + ex.Message);
						}
					}
				}

				// Validate server certificates, tolerating an unknown revocation status
				m_httpWebRequest.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CertValidation);

				// The comparison is case-sensitive, so "get" takes the request-body path; that
				// path writes an empty body when there is no JSON.
				if (method != "GET")
				{
					IAsyncResult result = m_httpWebRequest.BeginGetRequestStream(OnGetRequestStream, this);
					ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, OnTimeout, m_httpWebRequest, TIMEOUT, true);
				}
				else
				{
					IAsyncResult result = m_httpWebRequest.BeginGetResponse(OnGetResponse, this);
					ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, OnTimeout, m_httpWebRequest, TIMEOUT, true);
				}
			}
			catch (Exception ex)
			{
				m_response.Error = ex.Message;
				m_isDone = true;
				if (m_onComplete != null)
				{
					m_onComplete(m_response);
				}
			}
		}

		public ksWebRequest(string url, FileInfo[] files, ksJSON jsonRequest, ksWebResponse.Handler onComplete = null)
		{
			m_url = url;
			m_mpBoundary = "----ksReactorFormBoundary" + DateTime.Now.Ticks.ToString("x");
			m_mpFiles = files;
			m_json = jsonRequest;
			m_onComplete = onComplete;
			m_sendTime = DateTime.UtcNow.Ticks;

			try
			{
				m_httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
				// Always POST, and no Timeout is set on this path.
				m_httpWebRequest.Method = "POST";
				m_httpWebRequest.ContentType = "multipart/form-data; boundary=" + m_mpBoundary;

				// Validate server certificates, tolerating an unknown revocation status
				m_httpWebRequest.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CertValidation);

				m_httpWebRequest.BeginGetRequestStream(OnGetFileRequestStream, this);
			}
			catch (Exception ex)
			{
				m_response.Error = ex.Message;
				m_isDone = true;
				if (m_onComplete != null)
				{
					m_onComplete(m_response);
				}
			}
		}

		/// <summary>
		/// Rejects any policy error other than chain errors, such as a name mismatch or a missing
		/// certificate. When only chain errors remain, each status entry other than
		/// RevocationStatusUnknown triggers a rebuild of the chain with online revocation checking
		/// across the entire chain and unknown revocation ignored, with a one-minute retrieval
		/// limit. If every entry is RevocationStatusUnknown, nothing is rebuilt and the certificate
		/// is accepted.
		/// </summary>
		private bool CertValidation(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			if ((sslPolicyErrors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != System.Net.Security.SslPolicyErrors.None)
			{
				m_response.Error = "Error authenticating X509Chain";
				return false;
			}

			if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
			{
				for (int i=0;i<chain.ChainStatus.Length;i++)
				{
					if (chain.ChainStatus[i].Status != X509ChainStatusFlags.RevocationStatusUnknown)
					{
						chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
						chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
						chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
						chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown |
							X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
							X509VerificationFlags.IgnoreRootRevocationUnknown |
							X509VerificationFlags.IgnoreCtlSignerRevocationUnknown;

						bool chainIsValid = chain.Build((X509Certificate2)certificate);
						if (chainIsValid == false)
						{
							m_response.Error = "Error authenticating X509Chain";
							return false;
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Writes the JSON part first and then one part per file. A null JSON, a null file list or
		/// an unreadable file throws and is reported through the catch below.
		/// </summary>
		static private void OnGetFileRequestStream(IAsyncResult asyncResult)
		{
			ksWebRequest webRequest = (ksWebRequest)asyncResult.AsyncState;
			Stream postStream = null;

			try
			{
				postStream = webRequest.HttpWebRequest.EndGetRequestStream(asyncResult);

				const string crlf = "\r\n";
				// Each delimiter is CRLF, then "--" and the boundary, then CRLF; a leading CRLF
				// before the first delimiter is allowed by the multipart format as preamble.
				string boundary = crlf + "--" + webRequest.MultiPartBoundary + crlf;
				WriteToStream(boundary, postStream);
				WriteToStream("Content-Disposition: form-data; name=\"json\"" + crlf, postStream);
				WriteToStream("Content-Type: application/json" + crlf + crlf, postStream);
				WriteToStream(webRequest.JSON.Print(false, true), postStream);
				foreach (FileInfo file in webRequest.MultiPartFiles)
				{
					WriteToStream(boundary, postStream);
					WriteToStream("Content-Disposition: form-data; name=\"file\"; filename=\"" + file.Name + "\"" + crlf, postStream);
					WriteToStream("Content-Type: application/octet-stream" + crlf + crlf, postStream);
					// Each file is read fully into memory before it is written.
					byte[] fileBytes = File.ReadAllBytes(file.FullName);
					postStream.Write(fileBytes, 0, fileBytes.Length);
				}
				// The closing delimiter adds a trailing "--" after the boundary.
				WriteToStream(crlf + "--" + webRequest.MultiPartBoundary + "--" + crlf, postStream);
				postStream.Close();

				// The response is only requested after the body stream is closed.
				webRequest.HttpWebRequest.BeginGetResponse(OnGetResponse, webRequest);
			}
			catch (Exception e)
			{
				if (postStream != null) { webRequest.HttpWebRequest.Abort(); }
				webRequest.Response.Error = e.Message;
				webRequest.IsDone = true;
				if (webRequest.OnComplete != null) { webRequest.OnComplete(webRequest.Response); }
				return;
			}
		}

		static private void OnTimeout(object state, bool timedOut)
		{
			if (timedOut)
			{
				((HttpWebRequest)state).Abort();
			}
		}

		static private void WriteToStream(string stringData, Stream stream)
		{
			byte[] stringBytes = Encoding.UTF8.GetBytes(stringData);
			stream.Write(stringBytes, 0, stringBytes.Length);
		}

		/// <summary>
		/// A StreamWriter built this way writes UTF-8 without a byte order mark.
		/// </summary>
		static private void OnGetRequestStream(IAsyncResult asyncResult)
		{
			ksWebRequest webRequest = (ksWebRequest)asyncResult.AsyncState;

			try
			{
				using (StreamWriter postStream = new StreamWriter(webRequest.HttpWebRequest.EndGetRequestStream(asyncResult)))
				{
					if (webRequest.JSON != null)
					{
						postStream.Write(webRequest.JSON.Print(false, true));
						postStream.Flush();
					}
					postStream.Close();
				}

				IAsyncResult result = webRequest.HttpWebRequest.BeginGetResponse(OnGetResponse, webRequest);
				ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, OnTimeout, webRequest.HttpWebRequest, TIMEOUT, true);
			}
			catch (Exception e)
			{
				webRequest.Response.Error = e.Message;
				webRequest.IsDone = true;
				if (webRequest.OnComplete != null) { webRequest.OnComplete(webRequest.Response); }
				return;
			}
		}

		/// <summary>
		/// Runs for every request that reached the network, including the multipart path.
		/// </summary>
		static private void OnGetResponse(IAsyncResult asyncResult)
		{
			ksWebRequest webRequest = (ksWebRequest)asyncResult.AsyncState;
			// Ticks are 100 ns, so a gap of 2,500,000 ticks becomes 250 ms.
			webRequest.Response.ReplyTime = (int)((DateTime.UtcNow.Ticks - webRequest.SendTime) / TimeSpan.TicksPerMillisecond);

			HttpWebResponse httpWebResponse = null;
			try
			{
				httpWebResponse = (HttpWebResponse)webRequest.HttpWebRequest.EndGetResponse(asyncResult);
			}
			catch (WebException e)
			{
				if (e.Response is HttpWebResponse)
				{
					httpWebResponse = (HttpWebResponse)e.Response;
				}
				webRequest.Response.Error = e.Message;
			}

			if (httpWebResponse != null)
			{
				webRequest.Response.StatusCode = (int)httpWebResponse.StatusCode;
				webRequest.Response.StatusMessage = httpWebResponse.StatusDescription;
				webRequest.Response.Headers = httpWebResponse.Headers;

				string contentLengthString = webRequest.Response.Headers.Get("Content-Length");
				// -1 marks a missing Content-Length header.
				int contentLength = string.IsNullOrEmpty(contentLengthString) ? -1 : int.Parse(contentLengthString);

				if (webRequest.Response.StatusCode != 0)
				{
					try
					{
						using (Stream stream = httpWebResponse.GetResponseStream())
						{
							using (BinaryReader reader = new BinaryReader(stream))
							{
								// With an unknown length the stream is read to its end. A declared
								// length of zero leaves Data untouched.
								if (contentLength == -1)
								{
									using (MemoryStream memoryStream = new MemoryStream())
									{
										stream.CopyTo(memoryStream);
										if (memoryStream.Length > 0)
										{
											webRequest.Response.Data = memoryStream.ToArray();
										}
									}
								}
								else if (contentLength > 0)
								{
									webRequest.Response.Data = reader.ReadBytes(contentLength);
								}

								reader.Close();
							}
						}
					}
					catch (Exception e)
					{
						webRequest.Response.Error = e.Message;
					}
				}

				httpWebResponse.Close();
			}

			webRequest.IsDone = true;
			if (webRequest.OnComplete != null) { webRequest.OnComplete(webRequest.Response); }
			return;
		}

		/// <summary>
		/// Replaces every //" with ", so a//"b becomes a"b; null and empty input both return "".
		/// </summary>
		static private string CleanJson(string json)
		{
			if (json == "" || json == null)
				return "";
			json = json.Replace(@"//""", @"""");
			return json;
		}
	}
}
