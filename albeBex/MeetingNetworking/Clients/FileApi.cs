/*
 * Sends file uploads and downloads to the server through albeBexHttp, with each call reporting its
 * result to a callback. An upload first checks its source: either a readable stream of allowed
 * length, or an existing file within the size limit. It then takes a process-wide upload id, fills
 * in a missing mime type and description, adds upload_id and state to the form fields, and posts
 * multipart data. A download checks that a stream is writable, or reserves a target file under
 * DownloadPath, then issues an asynchronous GET. When a check fails, control jumps to EXIT, which
 * passes a failed result to the callback before the method returns.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using albeBex.MeetingNetworking.Hubs;
using albeBex.MeetingNetworking.Models;
using albeBex.Net.Http;

// File api namespace. 
namespace albeBex.MeetingNetworking.Clients
{
	public static class FileApi
	{
		public static readonly string EMAIL = "Email";
		public static readonly string CATEGORY = "Category";
		/// <summary>
		/// DownloadFile looks up this key in query_string to name the saved file.
		/// </summary>
		public static readonly string FILENAME = "Filename";

		public static string UploadPath { get { return _uploadPath; } }
		public static string DownloadPath { get { return _downloadPath; } }

		/// <summary>
		/// Shared by all uploads and incremented with Interlocked, so concurrent calls get distinct
		/// ids; the first id is 1.
		/// </summary>
		private static long _uploadId = 0;
		/// <summary>
		/// Both paths are fixed once, at type initialization, under albeBexSignalR.DownloadsPath.
		/// </summary>
		private static string _uploadPath = Path.Combine(albeBexSignalR.DownloadsPath, "file/upload");
		private static string _downloadPath = Path.Combine(albeBexSignalR.DownloadsPath, "file/download");

		/// <summary>
		/// This function upload a profile image to the server.
		/// </summary>
		/// <param name="model">request model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="state">custom data.</param>
		public static void UploadProfileImage(UploadFile model, System.Action<UploadFileResult> callback, object state = null)
		{
			// Goes through UploadFile, so the same checks and form fields apply; only the endpoint
			// differs.
			UploadFile(model, callback, "api/v1.3/file/upload/profile", state);
		}

		/// <summary>
		/// Post a file to the server.
		/// </summary>
		/// <param name="model">reques model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="apiEndpoint">api endpoint.</param>
		/// <param name="state">custom data.</param>
		public static void UploadFile(UploadFile model, System.Action<UploadFileResult> callback, string apiEndpoint = null, object state = null)
		{
			string logmessage;
			int error;

			try
			{
				long upload_id;
				string upload_filename = null;

				// process from stream
				if (model.upload_from_stream)
				{
					// read_length must lie between 1 and MAX_FILE_SZE_ALLOWED; a length of 0 also
					// ends here with NoReadPermission.
					if (model.read_stream == null || model.read_stream.CanRead == false || model.read_length < 1 || model.read_length > ServerHub.MAX_FILE_SZE_ALLOWED)
					{
						logmessage = "no read stream or stream not readable";
						error = Error.NoReadPermission;
						goto EXIT;
					}

					// The id is drawn only after the checks pass, so rejected requests use up no
					// id.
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

					// The size limit is checked against the file's length on disk.
					if (fileInfo.Length > ServerHub.MAX_FILE_SZE_ALLOWED)
					{
						logmessage = "file too large";
						error = Error.FileTooLarge;
						goto EXIT;
					}

					upload_id = Interlocked.Increment(ref _uploadId);
					// Only the file name part is used, so the directory does not reach the server.
					upload_filename = Path.GetFileName(model.file_pathname);
				}

				if (upload_filename != null)
				{
					// Defaults fill only null fields, so values the caller set are kept.
					if (model.file_mime_type == null)
					{
						model.file_mime_type = MimeType.GetMimeType(upload_filename);
					}

					if (model.file_discription == null)
					{
						model.file_discription = upload_filename;
					}
				}

				if (model.file_data == null)
				{
					model.file_data = new Dictionary<string, string>();
				}

				// always append upload id
				model.file_data.Add("upload_id", upload_id.ToString());
				// Dictionary.Add throws if the caller already put "upload_id" or "state" in
				// file_data; the catch then reports UnhandledException.
				model.file_data.Add("state", model.state.ToString());

				// set default endpoint 
				if (string.IsNullOrEmpty(apiEndpoint))
				{
					// Used when apiEndpoint is null or empty.
					apiEndpoint = "api/v1.3/meeting/upload";
				}

				// call the api
				albeBexHttp.RequestApiCall<UploadFileResult>(apiEndpoint, HttpMethod.POST, HttpContextType.MULTIPART_FORM_DATA, HttpAuthType.BEARER, model, callback, state);
				// From here the HTTP layer owns the callback; returning skips EXIT so the callback
				// is not invoked a second time.
				return;
			}
			catch (System.Exception e)
			{
				// Any exception, including a null model failing on its first field access, becomes
				// UnhandledException with the full exception text.
				logmessage = e.ToString();
				error = Error.UnhandledException;
				goto EXIT;
			}

		EXIT:

			if (callback != null)
			{
				// The failed result is delivered on the caller's thread; with a null callback the
				// failure is not reported anywhere.
				var result = WebRequestContainer.CreateApiResultInstance(typeof(UploadFileResult), null, false, logmessage, error) as UploadFileResult;
				callback?.Invoke(result);
			}

			return;
			}

		/// <summary>
		/// This function download a file from an url and save it to the file download path.
		/// </summary>
		/// <param name="model">request model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="state">state object.</param>
		/// <remarks>the url must be local with no authentication required.</remarks>
		public static void DownloadFileByUrl(DownloadFileByUrlPathRequest model, System.Action<DownloadFileResult> callback, object state = null)
		{
			string logmessage;
			int error;

			// verify invalid input
			if (model == null || string.IsNullOrEmpty(model.url))
			{
				// A null model or an empty url is rejected before any file work.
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
					var filename = Path.GetFileName(model.url);
					var file_pathname = albeBexHttp.CreateFilePath(_downloadPath, filename, true);

					// A null path from CreateFilePath is reported as missing write permission.
					if (file_pathname == null)
					{
						logmessage = "no write permission to file";
						error = Error.NoWritePermission;
						goto EXIT;
					}

					// The HTTP layer is handed this path as the place to write the downloaded
					// data.
					model.file_pathname = file_pathname;
				}

				// fetch file data from url 
				albeBexHttp.RequestUrlCall<DownloadFileResult>(model.url, HttpMethod.GET_ASYNC, HttpContextType.NONE, HttpAuthType.NONE, model, callback, state);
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
				var result = WebRequestContainer.CreateApiResultInstance(typeof(DownloadFileResult), null, false, logmessage, error) as DownloadFileResult;
				callback?.Invoke(result);
			}

			return;
		}

		/// <summary>
		/// Download file from the file api library.
		/// </summary>
		/// <param name="model">request model.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="state">state object.</param>
		public static void DownloadFile(DownloadFileByQueryStringRequest model, System.Action<DownloadFileResult> callback, object state = null)
		{
			string logmessage;
			int error;

			// verify invalid input
			if (model == null || model.query_string == null)
			{
				logmessage = "missing query string";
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
					// Only file mode needs the FILENAME entry; stream mode can omit it.
					if (model.query_string.TryGetValue(FILENAME, out string filename) == false)
					{
						logmessage = "file name is empty";
						error = Error.InvalidOrMissingInput;
						goto EXIT;
					}

					// Strips any directories, so "a/b/c.txt" is saved as "c.txt" under
					// DownloadPath.
					filename = Path.GetFileName(filename);
					var file_pathname = albeBexHttp.CreateFilePath(_downloadPath, filename, true);

					if (file_pathname == null)
					{
						logmessage = "no write permission to file";
						error = Error.NoWritePermission;
						goto EXIT;
					}

					model.file_pathname = file_pathname;
				}
				// The whole query_string, FILENAME included, is form-url-encoded into the request
				// URL.
				var formdata = RequestApiModel.ToFormUrlEncoded(model.query_string);

				// deliver the request to endpoint
				albeBexHttp.RequestApiCall<DownloadFileResult>("api/v1.3/file/download?"+ formdata, HttpMethod.GET_ASYNC, HttpContextType.NONE, HttpAuthType.BEARER, model, callback, state);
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
				// This uses the same failure path as the uploads, with the result typed as
				// DownloadFileResult.
				var result = WebRequestContainer.CreateApiResultInstance(typeof(DownloadFileResult), null, false, logmessage, error) as DownloadFileResult;
				callback?.Invoke(result);
			}

			return;
		}
	}
}
