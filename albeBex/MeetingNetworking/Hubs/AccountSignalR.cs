/*
 * Turns two directory push messages from the server hub into typed models and raises them on
 * process-wide notify singletons. The static constructor registers each handler with the SignalR
 * subscription once, wrapped by the hub's receive adapter, and InitClass exists so callers can
 * force that to happen. Each handler parses the first message argument as JSON with the shared
 * serializer settings. It drops a null result and logs any failure instead of rethrowing it.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using albeBex.Net.Http;
using albeBex.MeetingNetworking.ServiceBus;
using albeBex.MeetingNetworking.Hubs;

namespace albeBex.MeetingNetworking.Hubs
{
    /// <summary>
    /// Account Signal-R methods.
    /// </summary>
    public class AccountSignalR : SignalRMethod
    {
        /// <summary>
        /// Both Subscribe calls share one try block. If the first throws, the second is never
        /// attempted, and nothing is reported.
        /// </summary>
        static AccountSignalR()
        {
            try
            {
                albeBexHttp.SignalR.Subscribe("DirectoryContactNotify", albeBexHttp.ServerHub.RxHubMessage(OnDirectoryContactNotify()), 1);
                albeBexHttp.SignalR.Subscribe("DirectoryOwnerNotify", albeBexHttp.ServerHub.RxHubMessage(OnDirectoryOwnerNotify()), 1);
            }
            catch (Exception) { }
        }
        public static void InitClass()
        {
            // Calling this makes sure the static constructor above has run.
        }
        public static Action<object[]> OnDirectoryContactNotify()
        {
            return (objectArray) =>
            {
                try
                {
                    // An empty array or a null first argument also throws here and lands in the
                    // catch, logged under the same deserialize message.
                    var model = JsonConvert.DeserializeObject<DirectoryContactModel>(objectArray[0].ToString(), albeBexHttp._jsonSettings);

                    if (model != null)
                        SingletonObject<DirectoryContactNotify>.Instance.Raise(model);
                }
                catch (Exception ex)
                {
                    VsLogger.LogError(albeBexWebRequest.kLogTag, $"OnDirectoryContactNotify JSON Deserialize Exception: {ex.ToString()}");
                }
            };
        }
        public static Action<object[]> OnDirectoryOwnerNotify()
        {
            return (objectArray) =>
            {
                try
                {
                    var model = JsonConvert.DeserializeObject<DirectoryOwnerModel>(objectArray[0].ToString(), albeBexHttp._jsonSettings);

                    if (model != null)
                        SingletonObject<DirectoryOwnerNotify>.Instance.Raise(model);
                }
                catch (Exception ex)
                {
                    VsLogger.LogError(albeBexWebRequest.kLogTag, $"OnDirectoryOwnerNotify JSON Deserialize Exception: {ex.ToString()}");
                }
            };
        }
    }
}
