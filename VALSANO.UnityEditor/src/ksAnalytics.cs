using System;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEditor;
using UnityEngine;

namespace VALSANO.Unity.Editor
{
    /// <summary>
    /// Handles asynchronously logging analytics events via the web
    /// </summary>
    public class ksAnalytics
    {
        /// <summary>
        /// List of standard event names
        /// </summary>
        public class Events
        {
            public static readonly string INSTALL = "install";
            public static readonly string UPGRADE = "upgrade";
            public static readonly string LOCAL_SERVER_START = "local_server_start";
            public static readonly string LOCAL_CLUSTER_START = "local_cluster_start";
        }

        /// <summary>
        /// Gets a singleton instance
        /// </summary>
        public static ksAnalytics Get()
        {
            return m_instance;
        }

        private ksAnalytics()
        {
            // When disabled at construction, no update hook is installed and m_pendingEvents stays
            // null; the disabled flag guards every public entry point against that.
            m_disabled = EditorPrefs.GetBool(DISABLE_ANALYTICS, false);

            if (m_disabled)
            {
                return;
            }

            EditorApplication.update += Update;

            string pendingEventsStr = EditorPrefs.GetString(PENDING_EVENTS, null);
            if (!string.IsNullOrEmpty(pendingEventsStr))
            {
                try
                {
                    m_pendingEvents = ksJSON.Parse(pendingEventsStr);
                }
                catch (Exception e)
                {
                    ksLog.Error(this, "Error parsing JSON", e);
                }

                // Persisted events are only resumed if they parsed into a non-empty array;
                // anything else is discarded and replaced by an empty queue.
                if (m_pendingEvents != null && m_pendingEvents.IsArray && m_pendingEvents.Count > 0)
                {
                    // Pending events stored from last run -- resume sending in the background
                    m_coroutine = m_coroutineManager.Start(SendEventsAsync());
                    return;
                }
            }

            // No events to send
            m_pendingEvents = new ksJSON(ksJSON.Types.ARRAY);
        }

        /// <summary>
        /// Send an analytics event
        /// </summary>
        /// <param name="eventName">The name of the event</param>
        public void TrackEvent(string eventName)
        {
            if (m_disabled)
            {
                return;
            }

            ksJSON json = new ksJSON();
            json["event"] = eventName;

            ksJSON properties = new ksJSON();
            json["properties"] = properties;

            properties["token"] = TOKEN;
            // Time is milliseconds since 0001-01-01 UTC, derived from ticks; SendEventsAsync
            // compares against the same scale when dropping old events.
            properties["time"] = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            properties["$insert_id"] = Guid.NewGuid().ToString();
            properties["distinct_id"] = SystemInfo.deviceUniqueIdentifier;
            properties["$os"] = SystemInfo.operatingSystem;

            if (!string.IsNullOrEmpty(m_ip))
            {
                properties["ip"] = m_ip;
            }

            properties["version"] = ksVersion.Current.ToString();

            m_pendingEvents.Add(json);
            // The queue is persisted before sending starts so an editor shutdown mid-send does not
            // lose the event.
            BackUpPendingEvents();

            // Only one send coroutine runs at a time; a running one picks up the new event on its
            // next pass.
            if (m_coroutine == null || m_coroutine.IsComplete)
            {
                m_coroutine = m_coroutineManager.Start(SendEventsAsync());
            }
        }

        /// <summary>
        /// Record an event that should only be sent at most once per day
        /// </summary>
        /// <param name="eventName">The name of the event</param>
        public void TrackDailyEvent(string eventName)
        {
            if (m_disabled)
            {
                return;
            }

            DateTime time = DateTime.UtcNow;
            // Encodes the date as year*1000 + day-of-year, e.g. 2024 day 45 gives 2024045, so the
            // value changes once per UTC day.
            int today = time.DayOfYear + (time.Year * 1000);
            if (EditorPrefs.GetInt(EVENT_DATE_PREFIX + eventName, 0) != today)
            {
                EditorPrefs.SetInt(EVENT_DATE_PREFIX + eventName, today);
                TrackEvent(eventName);
            }
        }

        /// <summary>
        /// Advances the coroutines by the time elapsed since the last update
        /// </summary>
        private void Update()
        {
            long now = DateTime.Now.Ticks;
            // Converts ticks to seconds (10,000,000 ticks per second). The first update measures
            // from m_lastUpdate = 0, producing one very large delta.
            float deltaTime = (now - m_lastUpdate) / 10000000f;
            m_lastUpdate = now;
            m_coroutineManager.UpdateCoroutines(deltaTime, deltaTime);
        }

        /// <summary>
        /// Implements retrying sending events if requests fail
        /// </summary>
        /// <returns>An IEnumerator for the coroutine</returns>
        private System.Collections.IEnumerator SendEventsAsync()
        {
            int retryCount = 0;

            while (true)
            {
                if (string.IsNullOrEmpty(m_ip))
                {
                    // The IP lookup is attempted before each send while unknown; a failed lookup
                    // leaves it empty and sending continues without it.
                    yield return GetIPAsync();
                }

                long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                // Drops events older than five days from the front of the queue, which assumes
                // events are queued in time order. A malformed event that throws here is logged
                // but not removed.
                while (m_pendingEvents.Count > 0)
                {
                    try
                    {
                        long time = (long)m_pendingEvents[0]["properties"]["time"];
                        if (now - time < OLDEST_EVENT_TIME_MS)
                        {
                            break;
                        }

                        m_pendingEvents.RemoveAt(0);
                    }
                    catch (Exception e)
                    {
                        ksLog.LogException(this, e);
                    }
                }

                if (m_pendingEvents.Count == 0)
                {
                    EditorPrefs.DeleteKey(PENDING_EVENTS);
                    yield break;
                }

                // Remembers how many events went into this request, since TrackEvent can append
                // more while it is in flight.
                int pendingCount = m_pendingEvents.Count;
                ksWebRequest request = new ksWebRequest(URL, null, "POST", m_pendingEvents);
                yield return WaitForWebRequest(request);
                if (HandleResponse(request.Response))
                {
                    // If nothing was added during the request, the whole queue was sent and is
                    // cleared.
                    if (m_pendingEvents.Count == pendingCount)
                    {
                        m_pendingEvents.Clear();
                        EditorPrefs.DeleteKey(PENDING_EVENTS);
                        yield break;
                    }

                    // Only the events that were sent are removed; the remainder are persisted and
                    // sent by a fresh pass, which also resets the retry count.
                    for (int i = 0; i < pendingCount; ++i)
                    {
                        m_pendingEvents.RemoveAt(0);
                    }

                    BackUpPendingEvents();
                    yield return SendEventsAsync();
                    yield break;
                }
                else
                {
                    // Back-off goes 30, 30, 60, 180, 300 seconds, then stays at 600 seconds for
                    // all further attempts.
                    float wait = RETRY_INTERVALS[Math.Min(retryCount++, RETRY_INTERVALS.Length - 1)];
                    yield return m_coroutineManager.Sleep(wait, false);
                }
            }
        }

        /// <summary>
        /// Gets the public ip if necessary before sending analytics
        /// </summary>
        private System.Collections.IEnumerator GetIPAsync()
        {
            ksWebRequest request = new ksWebRequest(IP_URL, null, "GET");
            yield return WaitForWebRequest(request);

            if (string.IsNullOrEmpty(request.Response.Error) && request.Response.String != null)
            {
                m_ip = request.Response.String.Trim();

                // Events queued before the IP was known are filled in with the IP now; events that
                // already carry one keep it.
                foreach (ksJSON json in m_pendingEvents.Array)
                {
                    try
                    {
                        ksJSON properties = json["properties"];
                        if (!properties.HasField("ip"))
                        {
                            properties["ip"] = m_ip;
                        }
                    }
                    catch (Exception e)
                    {
                        ksLog.LogException(this, e);
                    }
                }
            }
        }

        /// <summary>
        /// Yields until a ksWebRequest is done
        /// </summary>
        /// <param name="request">The request</param>
        private System.Collections.IEnumerator WaitForWebRequest(ksWebRequest request)
        {
            while (!request.IsDone)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Handles a server response returned via HTTP POST
        /// </summary>
        /// <param name="response">The response from the analytics server</param>
        /// <returns>True if the server successfully processed the request</returns>
        private bool HandleResponse(ksWebResponse response)
        {
            if (!string.IsNullOrEmpty(response.Error))
            {
                return false;
            }

            if (response.StatusCode != 200)
            {
                return false;
            }

            // A 200 response without the body "1" is logged but still counts as success, so those
            // events are not resent.
            if (response.String != "1")
            {
                ksLog.Error(this, "Unknown analytics error. Response: " + response.String);
            }

            return true;
        }

        /// <summary>
        /// Save pending events to disk, in case Unity closes before they send
        /// </summary>
        private void BackUpPendingEvents()
        {
            // Printed compactly and stored in EditorPrefs; the constructor reloads this on the
            // next editor start.
            EditorPrefs.SetString(PENDING_EVENTS, m_pendingEvents.Print(false, true));
        }

        private const string TOKEN = "YOUR_MIXPANEL_TOKEN";
        // Each address can be pointed elsewhere through an environment variable.
        private static string URL
        {
            get { return System.Environment.GetEnvironmentVariable("VALSANO_ANALYTICS_URL") ?? "http://api.mixpanel.com/track"; }
        }
        private static string IP_URL
        {
            get { return System.Environment.GetEnvironmentVariable("VALSANO_IP_URL") ?? "http://ipv4.icanhazip.com/"; }
        }
        private const string PREF_PREFIX = "com.prisato.reactor.analytics.";
        private const string EVENT_DATE_PREFIX = "com.prisato.reactor.analytics.event_date_";
        private const string DISABLE_ANALYTICS = "com.prisato.reactor.analytics.disabled";
        private const string PENDING_EVENTS = "com.prisato.reactor.analytics.pending_events";

        private const long OLDEST_EVENT_TIME_MS = 432000000; // 5 days in ms

        private static readonly int[] RETRY_INTERVALS = new[] { 30, 30, 60, 180, 300, 600 }; // How long to wait in seconds between retry attempts

        private static ksAnalytics m_instance = new ksAnalytics();

        private string m_ip;                                // The public IP of the local machine
        private bool m_disabled;                            // True if analytics are disabled
        private long m_lastUpdate;                          // The time of the last Update, in ticks
        private ksJSON m_pendingEvents;                     // Events waiting to be sent
        private ksCoroutine m_coroutine;                    // The coroutine used to send events while Unity is in focus
        private ksCoroutineManager m_coroutineManager = new ksCoroutineManager(); // Runs the coroutines
    }
}
