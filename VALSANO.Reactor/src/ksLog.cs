/*
 * Static logging front end: each level method turns its channel argument into a name and passes
 * the message to Log. Log offers the message to the handlers registered on that channel, then on
 * each parent channel formed by dropping the last dot-separated segment, ending at Root. A handler
 * runs only if its level mask shares a bit with the message level, and a matching handler that
 * disallows bubbling stops the climb after its channel. The only state is the static table from
 * channel name to handlers. The static constructor registers LogToUnity on Root, so by default
 * messages reach the Unity console, and messages over MAX_LENGTH are split into numbered parts, at
 * line breaks where possible.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace VALSANO.Reactor {

// ====================================================================================================================
public class ksLog {
  /// <summary>
  /// The values are bit flags tested with &amp; against handler masks. ALL sets every bit, and
  /// PRODUCTION (254) sets every bit except DEBUG's, so a PRODUCTION mask passes INFO through FATAL
  /// but not DEBUG.
  /// </summary>
  public enum Level : byte {
    ALL         = 255,
    PRODUCTION  = 254,
    DEBUG       = 1,
    INFO        = 2,
    WARNING     = 4,
    ERROR       = 8,
    FATAL       = 16
  };

  /// <summary>
  /// channel is the channel the message was logged to, not the one the handler is registered on, so
  /// a parent handler can tell where a bubbled message came from; message or exception may be null.
  /// </summary>
  public delegate void LogHandler(
    Level         level,
    string        channel,
    string        message,
    Exception     exception,
    object        context
  );

  /// <summary>
  /// The top channel every message finally reaches unless bubbling stops first; a null channel
  /// argument also maps here.
  /// </summary>
  public const string ROOT_CHANNEL = "Root";

  private ksLog() {}

// === DEBUG LOGS =====================================================================================================
  public static void Debug<T>(
          T channel,
    string message) where T : class {

    // The generic overloads take any reference-type channel: a string is used as the name, any
    // other value is named after its compile-time type T, and null means Root.
    Log(
      channel:     channel,
      message:     message,
      exception:   null,
      level:       Level.DEBUG,
      context:     null
    );
  }

  public static void Debug(string message) {
    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   null,
      level:       Level.DEBUG,
      context:     null
    );
  }

  public static void Debug<T>(
          T channel,
    string message,
    object context) where T : class {

    Log(
      channel:     channel,
      message:     message,
      exception:   null,
      level:       Level.DEBUG,
      context:     context
    );
  }

  /// <summary>
  /// Overload resolution picks the generic form when both arguments are strings. Debug("Net", "hi")
  /// logs "hi" on channel Net, while Debug("hi", someObject) lands here and logs on Root with that
  /// context. Info, Warning and Error pair up the same way.
  /// </summary>
  public static void Debug(
    string message,
    object context) {

    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   null,
      level:       Level.DEBUG,
      context:     context
    );
  }

// === INFO LOGS ======================================================================================================

  public static void Info<T>(
          T channel,
    string message) where T : class {

    Log(
      channel:     channel,
      message:     message,
      exception:   null,
      level:       Level.INFO,
      context:     null
    );
  }

  public static void Info(string message) {
    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   null,
      level:       Level.INFO,
      context:     null
    );
  }

  public static void Info<T>(
          T channel,
    string message,
    object context) where T : class {

    Log(
      channel:     channel,
      message:     message,
      exception:   null,
      level:       Level.INFO,
      context:     context
    );
  }

  public static void Info(
    string message,
    object context) {

    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   null,
      level:       Level.INFO,
      context:     context
    );
  }

// === WARNING LOGS ===================================================================================================

  public static void Warning<T>(
          T channel,
    string message) where T : class {

    Log(
      channel:     channel,
      message:     message,
      exception:   null,
      level:       Level.WARNING,
      context:     null
    );
  }

  public static void Warning(string message) {
    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   null,
      level:       Level.WARNING,
      context:     null
    );
  }

  public static void Warning<T>(
          T channel,
    string message,
    object context) where T : class {

    Log(
      channel:     channel,
      message:     message,
      exception:   null,
      level:       Level.WARNING,
      context:     context
    );
  }

  public static void Warning(
    string message,
    object context) {

    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   null,
      level:       Level.WARNING,
      context:     context
    );
  }

// === ERROR LOGS =====================================================================================================

  public static void Error<T>(
          T channel,
    string message) where T : class {

    Log(
      channel:     channel,
      message:     message,
      exception:   null,
      level:       Level.ERROR,
      context:     null
    );
  }

  public static void Error<T>(
          T channel,
    string message,
    Exception exception) where T : class {
    
    Log(
      channel:     channel,
      message:     message,
      exception:   exception,
      level:       Level.ERROR,
      context:     null
    );
  }

  public static void Error(string message) {
    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   null,
      level:       Level.ERROR,
      context:     null
    );
  }

  public static void Error(
    string    message,
    Exception exception) {
    
    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   exception,
      level:       Level.ERROR,
      context:     null
    );
  }

  public static void Error<T>(
          T channel,
    string message,
    object context) where T : class {
    
    Log(
      channel:     channel,
      message:     message,
      exception:   null,
      level:       Level.ERROR,
      context:     context
    );
  }

  public static void Error<T>(
          T channel,
    string message,
    Exception exception,
    object context) where T : class {

      Log(
        channel:     channel,
        message:     message,
        exception:   exception,
        level:       Level.ERROR,
        context:     context
      );
  }

  public static void Error(
    string message,
    object context) {

    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   null,
      level:       Level.ERROR,
      context:     context
    );
  }

  public static void Error(
    string    message,
    Exception exception,
    object    context) {

    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   exception,
      level:       Level.ERROR,
      context:     context
    );
  }

  public static void LogException<T>(
          T         channel,
    Exception       exception) where T : class {

    Log(
      channel:     channel,
      message:     null,
      exception:   exception,
      level:       Level.ERROR,
      context:     null
    );
  }

  /// <summary>
  /// Passes a null message, so the Unity sink writes only the exception and no prefixed text line.
  /// </summary>
  public static void LogException(Exception exception) {
    Log(
      channel:     ROOT_CHANNEL,
      message:     null,
      exception:   exception,
      level:       Level.ERROR,
      context:     null
    );
  }

  public static void LogException<T>(
          T channel,
    Exception exception,
    object context) where T : class {
    
    Log(
      channel:     channel,
      message:     null,
      exception:   exception,
      level:       Level.ERROR,
      context:     context
    );
  }

  public static void LogException(
    Exception exception,
    object context) {
    
    Log(
      channel:     ROOT_CHANNEL,
      message:     null,
      exception:   exception,
      level:       Level.ERROR,
      context:     context
    );
  }

// === FATAL LOGS =====================================================================================================

  public static void Fatal<T>(
          T channel,
    string message,
    Exception exception = null) where T : class {
    
    Log(
      channel:     channel,
      message:     message,
      exception:   exception,
      level:       Level.FATAL,
      context:     null
    );
  }

  /// <summary>
  /// Routed like Error but at Level.FATAL; the Unity sink writes both as console errors.
  /// </summary>
  public static void Fatal(
    string message,
    Exception exception = null) {
    
    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   exception,
      level:       Level.FATAL,
      context:     null
    );
  }

  public static void Fatal<T>(
          T channel,
    string message,
    object context,
    Exception exception = null) where T : class {
    
    Log(
      channel:     channel,
      message:     message,
      exception:   exception,
      level:       Level.FATAL,
      context:     context
    );
  }

  public static void Fatal(
    string message,
    object context,
    Exception exception = null) {
    
    Log(
      channel:     ROOT_CHANNEL,
      message:     message,
      exception:   exception,
      level:       Level.FATAL,
      context:     context
    );
  }

  public static void FatalException<T>(
          T         channel,
    Exception       exception) where T : class {
    
    Log(
      channel:     channel,
      message:     null,
      exception:   exception,
      level:       Level.FATAL,
      context:     null
    );
  }

  public static void FatalException(Exception exception) {
    Log(
      channel:     ROOT_CHANNEL,
      message:     null,
      exception:   exception,
      level:       Level.FATAL,
      context:     null
    );
  }

  public static void FatalException<T>(
          T channel,
    Exception exception,
    object context) where T : class {

    Log(
      channel:     channel,
      message:     null,
      exception:   exception,
      level:       Level.FATAL,
      context:     context
    );
  }

  public static void FatalException(
    Exception exception,
    object context) {

    Log(
      channel:     ROOT_CHANNEL,
      message:     null,
      exception:   exception,
      level:       Level.FATAL,
      context:     context
    );
  }

// === HANDLER MANAGEMENT =============================================================================================

  public static void RegisterHandler<T>(
    T          channel,
    LogHandler handler,
    Level      levelMask = Level.ALL,
    bool       allowBubbling = true) where T : class {
      
    // Resolves the channel the same way logging does, so a handler registered with a type or
    // string receives messages logged with that same type or string.
    var channelName = GetChannelName(channel);

    // When GetOrAddValue returns true, entries for this same handler are removed from the
    // channel's list before the new one is added. The channel then holds a single entry for it,
    // with the new mask and flag.
    if (m_loggers.GetOrAddValue(channelName,
          () => new ksAtomicList<Logger>(),
       out var logs)) {
      UnregisterHandler<string>(
        channel:     channelName,
        handler:     handler
      );
    }

    logs.Add(
      new Logger {
        Handler       = handler,
        LevelMask     = levelMask,
        AllowBubbling = allowBubbling
      });
  }

  public static void RegisterHandler(
    LogHandler handler,
    Level      levelMask = Level.ALL,
    bool       allowBubbling = true) {
      
    RegisterHandler(
      channel:          ROOT_CHANNEL,
      handler:          handler,
      levelMask:        levelMask
    );
  }

  public static bool UnregisterHandler<T>(
    T          channel,
    LogHandler handler) where T : class {

    var channelName = GetChannelName(channel);
    // Returns false when the channel has no list; otherwise it returns true only if at least one
    // entry with this handler was removed.
    if (!m_loggers.TryGetValue(channelName, out var logs)) {
      return false;
    }

    // Delegate equality matches entries made from the same method and target, so
    // UnregisterHandler(ksLog.LogToUnity) detaches the default console sink from Root.
    return logs.RemoveAll(
      logger => logger.Handler == handler
    ) > 0;
  }

  public static bool UnregisterHandler(
    LogHandler handler) {
      
    return UnregisterHandler(
      channel: ROOT_CHANNEL,
      handler: handler
    );
  }

  /// <summary>
  /// typeof(T) is the static type at the call site, not the runtime type of channel. The generic
  /// arity suffix is cut at the backtick, so a List&lt;int&gt; channel gives
  /// "System.Collections.Generic.List".
  /// </summary>
  private static string GetChannelName<T>(T channel)
          where T : class {

    if (channel == null) {
      return ROOT_CHANNEL;
    }

    if (channel is string stringChannel) {
      return stringChannel;
    }

    var channelName = typeof(T).ToString();
    var index = channelName.IndexOf('`');
    if (index > 0) {
      channelName = channelName.Substring(0, index);
    }
    return channelName;
  }

#region LOG_HANDLING
  /// <summary>
  /// One registration: the handler, the level bits it accepts, and whether a matching message may
  /// continue to parent channels.
  /// </summary>
  private struct Logger {
    public LogHandler Handler;
    public Level      LevelMask;
    public bool       AllowBubbling;
  }

  /// <summary>
  /// Maps each channel name to its handlers; RegisterHandler and UnregisterHandler change it and
  /// HandleLog reads it.
  /// </summary>
  private static ksAtomicDictionary<string, ksAtomicList<Logger>> m_loggers
    = new ksAtomicDictionary<string, ksAtomicList<Logger>>();

  /// <summary>
  /// Runs before the class is first used, so the console sink is in place before any message is
  /// logged or any other handler is registered.
  /// </summary>
  static ksLog() {
    RegisterHandler(LogToUnity, Level.ALL);
  }

  internal static void Log<T>(
          T         channel,
    string          message,
    Exception       exception,
    Level           level,
    object          context) where T : class {

    var channelName = GetChannelName(channel);

    // Root has no parents, so only Root's handlers are consulted.
    if (channelName == null || channelName == ROOT_CHANNEL) {
      HandleLog(
        channel:          channelName,
        handlerChannel:   ROOT_CHANNEL,
        message:          message,
        exception:        exception,
        level:            level,
        context:          context
      );
      return;
    }

    // Stacks every dot-prefix of the name above Root so they pop most specific first. For example,
    // "Game.Net.Socket" pushes Root, Game, Game.Net and Game.Net.Socket, and is then handled on
    // Game.Net.Socket, Game.Net, Game and finally Root.
    var processChannels = new Stack<string>();
    processChannels.Push(ROOT_CHANNEL);

    var splits = channelName.Split('.');
    string channelSoFar = null;

    foreach (var split in splits) {
      if (channelSoFar == null) {
        channelSoFar = split;
      }
      else {
        channelSoFar += "." + split;
      }
      processChannels.Push(channelSoFar);
    }

    while (processChannels.Count > 0) {
      var processChannel = processChannels.Pop();
      if (!HandleLog(
          channel:        channelName,
          handlerChannel: processChannel,
          message:        message,
          exception:      exception,
          level:          level,
          context:        context)) {
        // A false result means a matching handler on that channel disallowed bubbling, so no
        // parent channel, Root included, sees the message.
        break;
      }
    }
  }

  /// <summary>
  /// Runs every handler on handlerChannel whose mask matches level, passes each the original
  /// channel name, and returns whether the message may continue upward.
  /// </summary>
  private static bool HandleLog(
          string    channel,
          string    handlerChannel,
          string    message,
          Exception exception,
          Level     level,
          object    context) {

    if (channel == null) {
      channel = ROOT_CHANNEL;
    }

    // A channel with no registrations neither handles nor blocks the message.
    if (!m_loggers.TryGetValue(handlerChannel, out var listeners)) {
      return true;
    }

    var bubbling = true;

    var iterator = listeners.Iterate();
    while (iterator.Next()) {
      var logger = iterator.Value;
      // For example, a PRODUCTION mask (254) with DEBUG (1) gives 0, so the handler is skipped;
      // with WARNING (4) it gives 4, so the handler runs.
      if ((logger.LevelMask & level) != 0) {
        logger.Handler(level, channel, message, exception, context);
        // Handlers whose mask does not match leave bubbling unchanged, and later handlers on the
        // same channel still run after one disallows it.
        bubbling = bubbling && logger.AllowBubbling;
      }
    }

    return bubbling;
  }

  // ==================================================================================================================
  // UNITY

  public const int MAX_LENGTH = 15000; // Unity can't log strings longer than 16382

  /// <summary>
  /// The default Root sink. The message text is written first, as several console entries when it
  /// exceeds MAX_LENGTH, and then the exception, if any, is logged separately without the context
  /// object.
  /// </summary>
  public static void LogToUnity(
    Level      level,
    string     channel,
    string     message,
    Exception  e,
    object     context) {

    if (message != null) {
      if (message.Length > MAX_LENGTH) {
        SplitLog(level, channel, message, context);
      }
      else {
        LogToUnity(level, channel, message, context, 0, 1);
      }
    }

    if (e != null) {
      UnityEngine.Debug.LogException(e);
    }
  }

  /// <summary>
  /// Builds one console line. A single part reads "[WARNING; Game.Net] text". Split parts get an
  /// "(i/n) " counter, carry the level and channel on the first part only, and use "..." where the
  /// text continues before or after, as in "(2/3) ...text...".
  /// </summary>
  private static void LogToUnity(
          Level     level,
          string    channel,
          string    message,
          object    context,
          int       part,
          int       totalParts) {

    var logMessage = "";

    if (totalParts > 1)
      logMessage = "(" + (part + 1) + "/" + totalParts + ") ";

    if (part == 0) {
      logMessage += "[" + level + "; " + channel + "] ";
    }
    else {
      logMessage += "...";
    }

    logMessage += message;

    if (totalParts > (part + 1))
      logMessage += "...";

    // context must be null or a UnityEngine.Object because it is cast for the console's object
    // link; a level with no case here, such as ALL or PRODUCTION, writes nothing.
    switch (level) {
      case Level.DEBUG:
      case Level.INFO: {
        UnityEngine.Debug.Log(logMessage, (UnityEngine.Object) context);
        break;
      }

      case Level.WARNING: {
        UnityEngine.Debug.LogWarning(logMessage, (UnityEngine.Object) context);
        break;
      }

      case Level.ERROR:
      case Level.FATAL:{
        UnityEngine.Debug.LogError(logMessage, (UnityEngine.Object) context);
        break;
      }
    }
  }

  /// <summary>
  /// Cuts the message into pieces of at most MAX_LENGTH characters, ending each piece at the last
  /// line break within the limit when there is one and dropping that break, then logs the pieces as
  /// numbered parts.
  /// </summary>
  private static void SplitLog(
    Level     level,
    string    channel,
    string    message,
    object    context) {

    var startIndex = 0;
    var splitIndex = 0;
    var searchIndex = 0;
    var splits  = new List<string>();

    while (startIndex + MAX_LENGTH < message.Length) {
      // Steps from one line break to the next until the next one would pass the limit, leaving
      // splitIndex on the last break within it; the first pass sets splitIndex to startIndex. For
      // example, with breaks at 12000 and 20000 and startIndex 0, splitIndex ends at 12000.
      while (searchIndex < (startIndex + MAX_LENGTH) && searchIndex >= 0) {
        splitIndex = searchIndex;
        searchIndex = message.IndexOf('\n', splitIndex + 1);
      }
      // There is no break within the limit, so the cut falls at exactly MAX_LENGTH; a
      // 40000-character message without breaks becomes parts of 15000, 15000 and 10000.
      if (splitIndex <= startIndex)
        splitIndex = startIndex + MAX_LENGTH;

      splits.Add(message.Substring(startIndex, splitIndex - startIndex));
      startIndex = splitIndex;
      // A piece that ended at a break skips it, so that newline begins neither piece.
      if (message[startIndex] == '\n')
        startIndex++;
      searchIndex = startIndex;
    }
    // The remainder fits within MAX_LENGTH and becomes the last part.
    splits.Add(message.Substring(startIndex));

    for (int i = 0; i < splits.Count; ++i) {
      LogToUnity(level, channel, splits[i], context, i, splits.Count);
    }
  }
#endregion
}
}
