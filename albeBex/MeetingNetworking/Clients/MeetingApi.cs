using System.Collections.Generic;
using System.IO;
using System.Linq;
using albeBex.MeetingNetworking.Hubs;
using albeBex.MeetingNetworking.Models;
using albeBex.MeetingNetworking.ServiceBus;
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking.Clients
{
	using Newtonsoft.Json;
	using System;
	using System.Collections.Generic;
	using System.Threading;

	/// <summary>
	/// Helper class to access the meeting webservice.
	/// </summary>
	public static class MeetingApi
	{
		/// <summary>
		/// Log tag.
		/// </summary>
		const string kLogTag = "MeetingApi";

		/// <summary>
		/// Contains the date when we joined the meeting.
		/// </summary>
		private static DateTimeOffset _dateJoin = DateTimeOffset.Now;

		/// <summary>
		/// Returns the total milliseconds since we join the meeting. 
		/// </summary>
		/// <returns></returns>
		public static double TotalMillisecondsSinceJoin { get { return (DateTimeOffset.Now - _dateJoin).TotalMilliseconds; } }

		/// <summary>
		/// Keep the current session id set at join.
		/// </summary>
		private static string _sessionId = string.Empty;

		/// <summary>
		/// Keep the sessionid once joined.
		/// </summary>
		public static string SessionId { get { return _sessionId; } }

		/// <summary>
		/// Upload counter of this class, independent of the one in FileApi, so ids from the two
		/// classes can repeat.
		/// </summary>
		private static long _uploadId = 0;

		private static string _uploadPath = Path.Combine(albeBexSignalR.DownloadsPath, "meeting/upload");

		private static string _downloadPath = Path.Combine(albeBexSignalR.DownloadsPath, "meeting/download");

		/// <summary>
		/// Return the upload path.
		/// </summary>
		public static string UploadPath { get { return _uploadPath; } }
		/// <summary>
		/// Returns the download path.
		/// </summary>
		public static string DownloadPath { get { return _downloadPath; } }

		/// <summary>
		/// The uploading path for the session.
		/// </summary>
		private static string _uploadSessionPath = null;

		/// <summary>
		/// The Downloading path for the session.
		/// </summary>
		private static string _downloadSessionPath = null;

		/// <summary>
		/// Returns the session uploading path.
		/// </summary>
		public static string UploadSessionPath { get { return _uploadSessionPath; } }

		/// <summary>
		/// Returns the session downloading path.
		/// </summary>
		public static string DownloadSessionPath { get { return _downloadSessionPath; } }

		/// <summary>
		/// Init the meeting api class.
		/// </summary>
		static MeetingApi()
		{
			// register event handler 
			albeBexHttp.SignalR.Subscribe("UpdateSharedFile", albeBexHttp.ServerHub.RxHubMessage(UpdateSharedFile()), 1);
		}

		/// <summary>
		/// Update meeting upload path.
		/// </summary>
		private static string UpdateMeetingUploadPath()
		{
			// set 
			_uploadSessionPath = Path.Combine(_uploadPath, _sessionId);
			// With an empty session id Path.Combine yields _uploadPath itself, which is the state
			// before any join and after Exit.
			return _uploadSessionPath;
		}

		/// <summary>
		/// Update meeting downloading path.
		/// </summary>
		private static string UpdateMeetingDownloadPath()
		{
			_downloadSessionPath = Path.Combine(_downloadPath, _sessionId);
			return _downloadSessionPath;
		}

		/// <summary>
		/// This function is raised whenever the server receive a new shared file update.
		/// </summary>
		public static Action<object[]> UpdateSharedFile()
		{
			// Handler for the "UpdateSharedFile" hub message; the first argument is a JSON array
			// of urls and only its first url is downloaded.
			return (object[] objectArray) =>
			{
				// get the messade, value is the first argument
				string[] id = objectArray.Select(o => o.ToString()).ToArray();
				// Throws on an empty argument array, a null or non-array payload; an empty url
				// array fails at urls[0] below.
				var urls = JsonConvert.DeserializeObject<string[]>(id[0]);

				// download file from url 
				DownloadSharedFileByUrl(new DownloadFileByUrlPathRequest() { url = urls[0] },
					(DownloadFileResult result) =>
					{
						// The outcome is only logged; no caller is told about the shared file.
						if (result.ok)
						{
							VsLogger.LogDebug(kLogTag, $"Download share file was successful");
						}
						else
						{
							VsLogger.LogWarning(kLogTag, $"Failed to download share file: {result.error}");
						}
					});
			};
		}

		/// <summary>
		/// Create a new meeting.
		/// </summary>
		/// <param name="model">request model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void Create(MeetingCreateRequest model, System.Action<MeetingCreateResult> callback, object customData = null)
		{
			albeBexHttp.RequestApiCall("api/v1.3/meeting/create", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, customData);
		}

		/// <summary>
		/// Join a meeting
		/// </summary>
		/// <param name="model">request model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void Join(MeetingJoinRequest model, System.Action<MeetingJoinResult> callback, object customData = null)
		{
			// Internal handler that records the joined session before any caller code sees the
			// result.
			System.Action<MeetingJoinResult> actionResult = (result) =>
			{
				if (result.ok)
				{
					// Reset on every successful join so TotalMillisecondsSinceJoin measures from
					// the latest join.
					_dateJoin = DateTimeOffset.Now;
					_sessionId = result.session_id;
					// Session paths must be set before the state is raised, so listeners already
					// find the new folders.
					UpdateMeetingUploadPath();
					UpdateMeetingDownloadPath();

					// notify other services that we join
					MeetingStateModel state = new MeetingStateModel()
					{
						email = null,
						sessionId = _sessionId,
						state = MeetingStateNotify.JOIN
					};

					// Raised only on success; a failed join leaves the previous session state
					// untouched.
					SingletonObject<MeetingStateNotify>.Instance.Raise(state);

				}
			};

			// this allows the user to override the resuly
			if (callback != null) actionResult += callback;

			// call to endpoint
			albeBexHttp.RequestApiCall("api/v1.3/meeting/join", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, actionResult, customData);
		}

		/// <summary>
		/// Join a meeting channel.
		/// </summary>
		/// <param name="model">request model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void JoinChannel(MeetingJoinChannelRequest model, System.Action<MeetingJoinChannelResult> callback, object customData = null)
		{
			System.Action<MeetingJoinChannelResult> actionResult = (result) =>
			{
				if (result.ok)
				{
					// Unlike Join, the join date is not reset here, so TotalMillisecondsSinceJoin
					// keeps counting from the last meeting join.
					_sessionId = result.session_id;

					// update the session paths
					UpdateMeetingUploadPath();
					UpdateMeetingDownloadPath();

					// notify other services that we join
					MeetingStateModel state = new MeetingStateModel()
					{
						email = null,
						sessionId = _sessionId,
						state = MeetingStateNotify.JOIN
					};

					SingletonObject<MeetingStateNotify>.Instance.Raise(state);
				}
			};

			// the user callback runs before the internal handler.
			callback += actionResult;

			// call to endpoint
			albeBexHttp.RequestApiCall("api/v1.3/meeting/join.channel", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, customData);
		}

		/// <summary>
		/// Exit the given meeting
		/// </summary>
		/// <param name="model">request model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void Exit(MeetingExitRequest model, System.Action<MeetingExitResult> callback, object customData = null)
		{
			System.Action<MeetingExitResult> actionResult = (result) =>
			{
				if (result.ok)
				{
					// remove the session id.
					_sessionId = string.Empty;

					// notify other services that we exit
					MeetingStateModel state = new MeetingStateModel()
					{
						email = null,
						sessionId = model.session_id,
						state = MeetingStateNotify.EXIT
					};

					SingletonObject<MeetingStateNotify>.Instance.Raise(state);
				}
			};

			// the user callback runs before the internal handler.
			callback += actionResult;

			// call to endpoint
			albeBexHttp.RequestApiCall("api/v1.3/meeting/exit", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, customData);
		}

		/// <summary>
		/// Post a shared file to the server.
		/// </summary>
		/// <param name="model">reques model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void UploadSharedFile(UploadFile model, System.Action<UploadFileResult> callback, object customData = null)
		{
			string logmessage;
			int error;

			try
			{
				long upload_id;

				// process from stream
				string upload_filename = null;

				if (model.upload_from_stream)
				{
					if (model.read_stream == null || model.read_stream.CanRead == false || model.read_length < 1 || model.read_length > ServerHub.MAX_FILE_SZE_ALLOWED)
					{
						logmessage = "no read stream or stream not readable";
						error = Error.NoReadPermission;
						goto EXIT;
					}

					upload_id = Interlocked.Increment(ref _uploadId);

					// automatically set file to unique name
					if (string.IsNullOrEmpty(model.filename))
						model.filename = albeBexHttp.CreateFileName(null, OauthToken.Instance.LoginSessionId.ToString(), upload_id.ToString());

					upload_filename = model.filename;
				}

				// process from file
				else
				{
					if (model.file_pathname == null || !System.IO.File.Exists(model.file_pathname))
					{
						logmessage = "file not found";
						error = Error.FileNotFound;
						goto EXIT;
					}

					var fileInfo = new System.IO.FileInfo(model.file_pathname);

					if (!fileInfo.Exists)
					{
						logmessage = "file not found";
						error = Error.FileNotFound;
						goto EXIT;
					}

					if (fileInfo.Length > ServerHub.MAX_FILE_SZE_ALLOWED)
					{
						logmessage = "file too large";
						error = Error.FileTooLarge;
						goto EXIT;
					}

					// get the upload id
					upload_id = Interlocked.Increment(ref _uploadId);

					// set unique name for the file
					upload_filename = Path.GetFileName(model.file_pathname);
					// The copy gets a name built from session, login session and upload id, so
					// repeated uploads of one file do not collide in the session folder.
					var unique_upload_filename = albeBexHttp.CreateFileName(upload_filename, _sessionId, OauthToken.Instance.LoginSessionId.ToString(), upload_id.ToString());

					// create a new unique file in out upload path
					var unique_upload_path = albeBexHttp.CreateFilePath(_uploadSessionPath, unique_upload_filename, true);

					if (unique_upload_path == null)
					{
						logmessage = "cannot create temporary file";
						error = Error.NoWritePermission;
						goto EXIT;
					}

					// copy the file to the upload path, a failure exits with an error
					File.Copy(model.file_pathname, unique_upload_path, true);
					model.file_pathname = unique_upload_path;
					// The server receives the plain file name, not the unique local copy name.
					model.filename = upload_filename;
				}

				if (upload_filename != null)
				{
					// set the proper mime type.
					if (model.file_mime_type == null)
					{
						model.file_mime_type = MimeType.GetMimeType(upload_filename);
					}

					// set the file discription
					if (model.file_discription == null)
					{
						model.file_discription = upload_filename;
					}
				}

				// create new form data
				if (model.file_data == null)
				{
					model.file_data = new Dictionary<string, string>();
				}

				// always append session id
				model.file_data.Add("session_id", _sessionId);
				// Add throws if the caller already supplied any of these keys; that ends as an
				// UnhandledException result.
				model.file_data.Add("upload_id", upload_id.ToString());
				model.file_data.Add("state", model.state.ToString());

				// call the api
				albeBexHttp.RequestApiCall("api/v1.3/meeting/uploadsharedfile", HttpMethod.POST, HttpContextType.MULTIPART_FORM_DATA, HttpAuthType.BEARER, model, callback, customData);
				return;
			}
			catch (System.Exception e)
			{
				logmessage = e.ToString();
				error = Error.UnhandledException;
				goto EXIT;
			}

		EXIT:

			if (callback != null)
			{
				var result = WebRequestContainer.CreateApiResultInstance(typeof(UploadFileResult), null, false, logmessage, error) as UploadFileResult;
				callback?.Invoke(result);
			}

			return;
		}

		/// <summary>
		/// This function is downloading a shared file from an url and save it to the shared file download path.
		/// </summary>
		/// <param name="model">request model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="state">state object.</param>
		/// <remarks>the url must be local with no authentication required.</remarks>
		public static void DownloadSharedFileByUrl(DownloadFileByUrlPathRequest model, System.Action<DownloadFileResult> callback, object state = null)
		{
			string logmessage;
			int error;

			// verify invalid input
			if (model == null || string.IsNullOrEmpty(model.url))
			{
				logmessage = "missing url";
				error = Error.InvalidOrMissingInput;
				goto EXIT;
			}

			try
			{
				if (model.download_to_stream)
				{
					if (model.write_stream == null || model.write_stream.CanWrite == false)
					{
						logmessage = "no write stream or stream not writable";
						error = Error.NoWritePermission;
						goto EXIT;
					}
				}
				else
				{
					// Only the last url segment is used as the local name, keeping the file inside
					// the session download folder.
					var filename = Path.GetFileName(model.url);
					// The session download folder is set only by a successful Join or JoinChannel;
					// before that _downloadSessionPath is null.
					var file_pathname = albeBexHttp.CreateFilePath(_downloadSessionPath, filename, true);

					if (file_pathname == null)
					{
						logmessage = "no write permission to file";
						error = Error.NoWritePermission;
						goto EXIT;
					}

					model.file_pathname = file_pathname;
				}

				// fetch file data from url 
				albeBexHttp.RequestUrlCall(model.url, HttpMethod.GET_ASYNC, HttpContextType.NONE, HttpAuthType.NONE, model, callback, state);
				return;
			}
			catch (Exception e)
			{
				logmessage = e.ToString();
				error = Error.UnhandledException;
				goto EXIT;
			}

		EXIT:

			if (callback != null)
			{
				var result = WebRequestContainer.CreateApiResultInstance(typeof(DownloadFileResult), null, false, logmessage, error) as DownloadFileResult;
				callback?.Invoke(result);
			}

			return;
		}
	}
}
