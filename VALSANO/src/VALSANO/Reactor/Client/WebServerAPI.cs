using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace VALSANO.Reactor.Client
{
  // ============================================================================
  // The public server API allows clients to fetch a list of valid hosts and
  // direct game clients to connect to a specific room on a valid host:
  // ============================================================================
  internal static class WebServerAPI
  {
    private const string LOG_CHANNEL = "VALSANO.Reactor.Client.WebServerAPI";
    private static ksIWebRequestFactory m_factory = null;

    public static ksIWebRequestFactory WebRequestFactory
    {
      get { return m_factory; }
      set { m_factory = value; }
    }
    
    // ========================================================================
    // METHOD: GetServers
    // ========================================================================
    public static IEnumerator GetServers(string url, string binding, ksService.RoomListCallback callback)
    {
      if (callback == null)
      {
        ksLog.Warning(LOG_CHANNEL, "Requests for servers must provide a non-null callback.");
        yield break;
      }

      // A binding must have exactly three dot-separated parts; the third is appended to the url.
      string[] bindings = binding.Split('.');
      if (bindings.Length != 3)
      {
        ksLog.Error(LOG_CHANNEL, "Invalid image binding. Use the publish menu to bind this client to a published image.");
        yield break;
      }

      // encode the id of the game into the url:
      url = url + "/" + bindings[2];

      // check for a custom request factory and build the request appropriately:
      ksIWebRequest www = m_factory != null ?
          m_factory.Invoke(url, null, null, null, null) : new ksWebRequest(url, null, "GET");
      
      // wait until finished:
      while (!www.IsDone)
      {
        // Yielding the request lets the calling coroutine wait frame by frame until it is done.
        yield return www;
      }

      // process the reponse:
      ksWebResponse response = www.Response;
      List<ksRoomInfo> rooms = new List<ksRoomInfo>();
      string error = null;
      // A 404 counts as an empty list with no error; any other non-200 status passes its status
      // message as the error.
      if (response.StatusCode != 200 && response.StatusCode != 404)
      {
        error = response.StatusMessage;
      }
      
      if (response.StatusCode == 200)
      {
        ksJSON data = null;
        try
        {
          data = response.JSON;
        }
        catch (System.Exception e)
        {
          // A parse failure passes an empty list and the exception message to the callback.
          ksLog.Error(LOG_CHANNEL, "Exception caught parsing server list. Please contact support.", e);
          error = e.Message;
        }

        // A body that is not an array still yields an empty list and no error.
        if (data != null && data.IsArray)
        {
          foreach (ksJSON room in data.Array)
          {
            rooms.Add(ksRoomInfo.FromJSON(room["summary"]));
          }
        }
      }
      
      try
      {
        // The callback is protected so an exception in game code is routed to the exception
        // handler instead of ending the coroutine.
        callback(rooms, error);
      }
      catch (System.Exception e)
      {
        ksExceptionHandler.Handle("Exception caught in ksReactor.GetServers callback", e);
      }
    }

    // ========================================================================
    // METHOD: AsyncRequest
    // ========================================================================
    public static IEnumerator AsyncRequest(
        string url,
        WebHeaderCollection headers = null,
        string method = null,
        ksJSON data = null,
        ksWebResponse.Handler requestCallback = null,
        object asyncState = null)
    {
      ksIWebRequest www = m_factory != null ?
          m_factory.Invoke(url, headers, method, data, asyncState) :
          new ksWebRequest(url, headers, method, data, null, asyncState);

      while(!www.IsDone)
      {
        yield return www;
      }

      // The callback runs without a try block, so its exceptions reach the coroutine runner.
      if(requestCallback != null)
      {
        requestCallback(www.Response);
      }
    }

    // ========================================================================
    // METHOD: SyncRequest
    // ========================================================================
    public static void SyncRequest(
        string url,
        WebHeaderCollection headers = null,
        string method = null,
        ksJSON data = null,
        ksWebResponse.Handler requestCallback = null,
        object asyncState = null)
    {
      ksIWebRequest www = m_factory != null ?
          m_factory.Invoke(url, headers, method, data, asyncState) :
          new ksWebRequest(url, headers, method, data, null, asyncState);

      // Note: The request is still in-progress because in Unity, these web requests are based
      // on a yielded WWW call. Unity still yields on a call like this although it really should
      // return a new class that implements IEnumerator with IsDone set to true:
      while(!www.IsDone)
        ;

      // and handle the response:
      if(requestCallback != null)
      {
        requestCallback(www.Response);
      }
    }

    // ========================================================================
    // METHOD: AsyncUploadRequest
    // ========================================================================
    public static IEnumerator AsyncUploadRequest(
        string url,
        FileInfo[] files,
        ksJSON request,
        ksWebResponse.Handler requestCallback = null)
    {
      // check for a custom request factory:
      if(m_factory == null)
      {
        // the request supports file uploads only when no custom factory is defined (for now since the custom factory
        // would override this method)
        ksWebRequest www = new ksWebRequest(url, files, request);
        while(!www.IsDone)
        {
          yield return www;
        }

        if(requestCallback != null)
        {
          requestCallback(www.Response);
        }
      }
      else
      {
        // With a custom factory no request is sent; the callback still gets a response, carrying
        // only this error.
        ksWebResponse response = new ksWebResponse();
        response.Error = "ksIWebRequest objects do not implement file upload constructors.";
        
        if(requestCallback != null)
        {
          requestCallback(response);
        }
      }
    }
  }
}
