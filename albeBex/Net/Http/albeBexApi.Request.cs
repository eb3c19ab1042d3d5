/*
 * Holds the state one HTTP call carries through its life: the URL, method, auth and payload, the
 * HttpWebRequest and HttpWebResponse, streams for reading the body or writing a download file,
 * progress counters and the typed API result. Each instance takes a number from a shared static
 * counter, and the logging methods put that number, the method and the URL into every line.
 * Dispose closes each stream only when its close flag is set, and always closes a present
 * response. CreateApiResultInstance builds the typed result by reflection and fills error details
 * from the response on failure.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using albeBex.MeetingNetworking;
using albeBex.MeetingNetworking.Models;

namespace albeBex.Net.Http
{
  public class WebRequestContainer : IDisposable
  {
    protected static long _requestSequenceNumber;

    public HttpContextType _contextType = HttpContextType.APP_JSON;
    public HttpRequestState _httpState;
    public HttpWebRequest _webRequest;
    public HttpWebResponse _webResponse;

    public string _fullUrl;
    public HttpMethod _method;
    public HttpAuthType _authType;
    public string _token;
    public byte[] _payload;

    public string _jsonResponse;

    public RequestApiModel _apiRequest;
    public ResultApiModel _apiResult;
    public Type _apiResultType;

    public Action _callback;
    public Action _deserializeResultJson;
    public object _state;

    // READ METHOD: if you get data back from server along with http response.
    public Stream _readStream;
    /// <summary>
    /// Defaults to true, so Dispose closes a read stream unless the flag is cleared.
    /// </summary>
    public bool _closeReadStream = true;

    // USED FOR NET.WEBCLIENT
    public long _contentLength;
    public int _bytesRead;
    public double _precentageComplete;
    public double _downloadRateKBPerSecond;

    // WRITE METHOD: non-webclient approach...
    public string _downloadFilePath;
    /// <summary>
    /// Defaults to false, so Dispose and DeleteDownloadFile close the write stream only when this
    /// flag is set.
    /// </summary>
    public bool _closeWriteStream;
    public Stream _writeStream;

    // retry logging
    public long _writeLength;
    public byte[] _lastWriteData;
    public long _transactionSeqNumber;
    public int _loop;

    public DateTime _requestTimeUtc;
    public DateTime _expiresUtc; // time when request expires if bounded by time (e.g. long poll)

    public WebRequestContainer()
    {
      // Takes the current counter value and then increments it, so the first container gets 0.
      _transactionSeqNumber = _requestSequenceNumber++;
      _loop = 0;
    }
    /// <summary>
    /// A container whose _expiresUtc was never set holds DateTime.MinValue and so reads as expired.
    /// </summary>
    public bool IsExpired() { return _expiresUtc <= DateTime.UtcNow; }

    #region Dispose
    public void Dispose()
    {
      if (_closeWriteStream && _writeStream != null)
      {
        _writeStream.Close();
        _writeStream = null;
        _closeWriteStream = false;
      }

      if (_closeReadStream && _readStream != null)
      {
        _readStream.Close();
        _readStream = null;
        _closeReadStream = false;
      }

      // The response is closed whenever one is present, regardless of the stream flags.
      if (_webResponse != null)
      {
        _webResponse.Close();
        _webResponse = null;
      }
    }

    /// <summary>
    /// Deletes the file only when this container owns an open write stream. A failed delete is
    /// printed to the console rather than thrown.
    /// </summary>
    public void DeleteDownloadFile()
    {
      if (_closeWriteStream && _writeStream != null)
      {
        _writeStream.Close();
        _writeStream = null;
        _closeWriteStream = false;
        try
        {
          if (!string.IsNullOrEmpty(_downloadFilePath))
            File.Delete(_downloadFilePath);
        }
        catch (Exception e)
        {
          Console.WriteLine("Failed to delete tmp file {0}: {1}", _downloadFilePath, e.Message);
        }
      }
    }
    #endregion // Dispose

    #region ApiResult
    /**
     * Constructs ResultApiModel instance.
     */
    public void CreateApiResultInstance(bool success = true, string message = null, int error = 0)
    {
      // Parameters map success to ok, message to error and error to errno. _apiResultType must be
      // set, because CreateInstance throws on null.
      _apiResult = CreateApiResultInstance(_apiResultType, _webResponse, success, message, error);
    }

    /**
     * Constructs ResultApiModel instance.
     */
    public static ResultApiModel CreateApiResultInstance(Type apiResultType, HttpWebResponse httpResponse = null, bool ok = true, string error = null, int errno = 0)
    {
      // apiResultType must be a ResultApiModel subtype with a public parameterless constructor;
      // otherwise CreateInstance or the cast throws.
      var result = (ResultApiModel)Activator.CreateInstance(apiResultType);

      result.ok = ok;
      if (!ok)
      {
        // An explicit error message takes precedence; only when none is given are the status
        // description and code taken from the response.
        if (error == null && httpResponse != null)
        {
          error = httpResponse.StatusDescription;
          errno = (int)httpResponse.StatusCode;
          if (errno == 429) // Too Many Requests
          { // https://tools.ietf.org/html/rfc6585#section-4
            // A numeric Retry-After is truncated to whole seconds, so "2.5" gives 2. An HTTP-date
            // value fails to parse and leaves retry_after untouched.
            string retryAfter = httpResponse.GetResponseHeader("Retry-After");
            if (retryAfter != null)
            { // it can be in seconds or a date
              double retry;
              if (double.TryParse(retryAfter, out retry))
                result.retry_after = (int)retry;
            }
          }
        }
        // A failure with neither a message nor a response leaves error null and errno at the value
        // passed in.
        result.error = error;
        result.errno = errno;
      }

      return result;
    }
    #endregion // ApiResult

    #region LOGGING
    public void LogDebug(string tag, string label, string message)
    {
      // StackFrame(2) skips LogDebug and its direct caller, so the logged name is the method one
      // level above that caller.
      StackTrace stackTrace = new StackTrace(new StackFrame(2));
      string callerName = stackTrace.GetFrame(0).GetMethod().Name;
      Log(ClientDataTypes.LOG_SEVERITY.DEBUG, tag, label, message, callerName);
    }

    public void LogError(string tag, string label, string message)
    {
      StackTrace stackTrace = new StackTrace(new StackFrame(2));
      string callerName = stackTrace.GetFrame(0).GetMethod().Name;
      Log(ClientDataTypes.LOG_SEVERITY.ERROR, tag, label, message, callerName);
    }

    public void Log(ClientDataTypes.LOG_SEVERITY severity, string tag, string label, string message, string callerName)
    {
      // Lines read label:seq N:METHOD url:message. METHOD indexes HttpMethodString by the enum's
      // integer value, so the array order must match HttpMethod.
      VsLogger.LogEvent(severity, tag, $"{label}:seq {_transactionSeqNumber}:{albeBexWebRequest.HttpMethodString[(int)_method]} {_fullUrl}:{message}", callerName, 0, null, null, false, null);
    }
    #endregion // LOGGING
  }
}
