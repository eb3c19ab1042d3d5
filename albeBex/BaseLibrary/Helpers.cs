using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using static albeBex.ClientDataTypes;

namespace albeBex.BaseLibrary
{
    /// <summary>
    /// JSON to and from objects and files, downloads, the program's version, and images between
    /// raw pixels and PNG.
    /// </summary>
    public static class Helpers
    {
        private const string LOGTAG = "Helpers";

        /// <summary>
        /// False (and obj default) if json is empty or cannot be read as a T.
        /// </summary>
        public static bool JsonToObject<T>(string json, out T obj)
        {
            obj = default(T);
            if (string.IsNullOrEmpty(json))
                return false;
            try
            {
                obj = JsonConvert.DeserializeObject<T>(json);
                return obj != null;
            }
            catch (Exception e)
            {
                VsLogger.LogError(LOGTAG, $"JsonToObject<{typeof(T).Name}> failed: {e.Message}");
                return false;
            }
        }

        public static bool ObjectToJson(object obj, out string json)
        {
            try
            {
                json = JsonConvert.SerializeObject(obj);
                return true;
            }
            catch (Exception e)
            {
                VsLogger.LogError(LOGTAG, $"ObjectToJson({obj?.GetType().Name}) failed: {e.Message}");
                json = null;
                return false;
            }
        }

        /// <summary>
        /// Leaves obj as it is unless the file exists and holds a T.
        /// </summary>
        public static bool ReadAndParseJSONFile<T>(string logTag, string fileName, ref T obj)
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    VsLogger.LogDebug(logTag, $"JSON file not found: {fileName}");
                    return false;
                }
                if (!JsonToObject(File.ReadAllText(fileName), out T fromFile))
                {
                    VsLogger.LogError(logTag, $"JSON file could not be parsed: {fileName}");
                    return false;
                }
                obj = fromFile;
                return true;
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(logTag, $"Reading JSON file failed: {fileName}", e);
                return false;
            }
        }

        /// <summary>
        /// Writes obj as indented JSON, creating the file's directory if needed.
        /// </summary>
        public static bool WriteObjectToJSONFile(string logTag, string fileName, object obj)
        {
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
                Directory.CreateDirectory(directory);
                File.WriteAllText(fileName, JsonConvert.SerializeObject(obj, Formatting.Indented));
                return true;
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(logTag, $"Writing JSON file failed: {fileName}", e);
                return false;
            }
        }

        /// <summary>
        /// HTTP GET of url as UTF-8 text. timeoutMs bounds the wait for the response and for each
        /// read. See Download for the error codes.
        /// </summary>
        public static EErrorCode DownloadToString(string url, int timeoutMs, out string result, HttpProgressDelegate progress)
        {
            result = null;
            using (MemoryStream memory = new MemoryStream())
            {
                EErrorCode errorCode = Download(url, timeoutMs, memory, progress);
                if (errorCode == EErrorCode.Success)
                    result = Encoding.UTF8.GetString(memory.ToArray());
                return errorCode;
            }
        }

        /// <summary>
        /// HTTP GET of url into localFileName (replaced; deleted again if the download fails).
        /// </summary>
        public static EErrorCode DownloadToFile(string url, int timeoutMs, string localFileName, HttpProgressDelegate progress)
        {
            EErrorCode errorCode;
            try
            {
                using (FileStream file = File.Create(localFileName))
                {
                    errorCode = Download(url, timeoutMs, file, progress);
                }
                if (errorCode != EErrorCode.Success)
                    File.Delete(localFileName);
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(LOGTAG, $"Download to file failed - file: {localFileName}", e);
                return EErrorCode.FileError;
            }
            return errorCode;
        }

        /// <summary>
        /// Success; UpdaterTimeoutDownloadingFile when timeoutMs passes without a response or
        /// data; UpdaterHttpFileDownloadFailed for an HTTP error status; UpdaterServerUnreachable
        /// when no connection could be made; UpdaterExceptionDownloadingFile otherwise.
        /// progress gets (bytes so far, total or -1 if unknown) after each read.
        /// </summary>
        private static EErrorCode Download(string url, int timeoutMs, Stream destination, HttpProgressDelegate progress)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream body = response.GetResponseStream())
                {
                    long total = response.ContentLength;
                    long done = 0;
                    byte[] buffer = new byte[81920];
                    int count;
                    while ((count = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        destination.Write(buffer, 0, count);
                        done += count;
                        progress?.Invoke(done, total);
                    }
                }
                return EErrorCode.Success;
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.Timeout)
            {
                VsLogger.LogError(LOGTAG, $"Download timed out - url: {url}, timeout: {timeoutMs} ms");
                return EErrorCode.UpdaterTimeoutDownloadingFile;
            }
            catch (WebException e) when (e.Response is HttpWebResponse httpResponse)
            {
                VsLogger.LogError(LOGTAG, $"Download failed - url: {url}, status: {(int)httpResponse.StatusCode} {httpResponse.StatusDescription}");
                return EErrorCode.UpdaterHttpFileDownloadFailed;
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ConnectFailure || e.Status == WebExceptionStatus.NameResolutionFailure)
            {
                VsLogger.LogError(LOGTAG, $"Download server unreachable - url: {url}: {e.Message}");
                return EErrorCode.UpdaterServerUnreachable;
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(LOGTAG, $"Download failed - url: {url}", e);
                return EErrorCode.UpdaterExceptionDownloadingFile;
            }
        }

        /// <summary>
        /// Version of the program's assembly and, as its build date, the time the file was written.
        /// </summary>
        public static void GetAssemblyVersionAndBuildDate(ref string version, ref DateTime buildDate)
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            version = assembly.GetName().Version.ToString();
            buildDate = File.GetLastWriteTime(assembly.Location);
        }

        /// <summary>
        /// Encodes width x height 32-bit pixels (top row first, bytes B G R A, as the native icon
        /// buffer holds them) into format, e.g. PNG. Null if the buffer is too small or encoding fails.
        /// </summary>
        public static byte[] FormatRawImageData(int width, int height, int allocatedBytes, IntPtr pixels, ImageFormat format)
        {
            int stride = width * 4;
            if (width <= 0 || height <= 0 || pixels == IntPtr.Zero || allocatedBytes < stride * height)
            {
                VsLogger.LogError(LOGTAG, $"FormatRawImageData: bad image - width: {width}, height: {height}, allocatedBytes: {allocatedBytes}");
                return null;
            }
            try
            {
                using (Bitmap bitmap = new Bitmap(width, height, stride, PixelFormat.Format32bppArgb, pixels))
                using (MemoryStream encoded = new MemoryStream())
                {
                    bitmap.Save(encoded, format);
                    return encoded.ToArray();
                }
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(LOGTAG, "FormatRawImageData failed", e);
                return null;
            }
        }

        /// <summary>
        /// Decodes an image (PNG) to raw A8B8G8R8 pixels: 4 bytes R G B A per pixel, top row first,
        /// no padding. Null if the bytes are not an image.
        /// </summary>
        public static byte[] ConvertByteStreamToRaw(ArraySegment<byte> imageBytes)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(imageBytes.Array, imageBytes.Offset, imageBytes.Count))
                using (Bitmap bitmap = new Bitmap(stream))
                {
                    Rectangle all = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                    BitmapData data = bitmap.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        int rowBytes = bitmap.Width * 4;
                        byte[] raw = new byte[rowBytes * bitmap.Height];
                        for (int y = 0; y < bitmap.Height; y++)
                            Marshal.Copy(data.Scan0 + y * data.Stride, raw, y * rowBytes, rowBytes);
                        // B G R A -> R G B A
                        for (int i = 0; i < raw.Length; i += 4)
                        {
                            byte blue = raw[i];
                            raw[i] = raw[i + 2];
                            raw[i + 2] = blue;
                        }
                        return raw;
                    }
                    finally
                    {
                        bitmap.UnlockBits(data);
                    }
                }
            }
            catch (Exception e)
            {
                VsLogger.LogError(LOGTAG, $"ConvertByteStreamToRaw: not an image ({e.Message})");
                return null;
            }
        }
    }

    /// <summary>
    /// The extension form, message.JsonToObject(out T obj). It cannot sit in Helpers beside the
    /// plain method of the same signature, which `using static Helpers` callers need.
    /// </summary>
    public static class HelpersExtensions
    {
        public static bool JsonToObject<T>(this string json, out T obj)
        {
            return Helpers.JsonToObject(json, out obj);
        }
    }
}
