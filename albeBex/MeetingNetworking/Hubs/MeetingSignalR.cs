/*
 * Converts meeting state and shared-file state pushes from the server hub into typed models and
 * publishes them through singleton notifiers. Registration happens in the static constructor,
 * which the runtime runs once, before any static member is first used, so calling the empty
 * InitClass at startup is what makes the handlers live. Each handler reads only the first hub
 * argument and deserializes its string form with the shared JSON settings. It raises the model
 * when it is not null and logs any exception under the handler's name.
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
    /// Meeting Signal-R methods.
    /// </summary>
    public class MeetingSignalR : SignalRMethod
    {
        static MeetingSignalR()
        {
            try
            {
                albeBexHttp.SignalR.Subscribe("MeetingStateChanged", albeBexHttp.ServerHub.RxHubMessage(OnMeetingStateChanged()), 1);
                albeBexHttp.SignalR.Subscribe("MeetingSharedFileStateChanged", albeBexHttp.ServerHub.RxHubMessage(OnMeetingSharedFileStateChanged()), 1);
            }
            catch (Exception) { }
        }
        public static void InitClass()
        {
            // Calling this makes sure the static constructor above has run.
        }
        public static Action<object[]> OnMeetingStateChanged()
        {
            return (objectArray) =>
            {
                try
                {
                    var model = JsonConvert.DeserializeObject<MeetingStateModel>(objectArray[0].ToString(), albeBexHttp._jsonSettings);

                    // A JSON literal null deserializes to null, so such a message is skipped
                    // without raising anything.
                    if (model != null)
                        SingletonObject<MeetingStateNotify>.Instance.Raise(model);
                }
                catch (Exception ex)
                {
                    VsLogger.LogError(albeBexWebRequest.kLogTag, $"OnMeetingStateChanged JSON Deserialize Exception: {ex.ToString()}");
                }
            };
        }
        public static Action<object[]> OnMeetingSharedFileStateChanged()
        {
            return (objectArray) =>
            {
                try
                {
                    // These are the same steps as the meeting state handler, with the shared-file
                    // model and notifier. A payload Json.NET cannot convert throws here and is
                    // logged, not raised.
                    var model = JsonConvert.DeserializeObject<MeetingSharedFileStateModel>(objectArray[0].ToString(), albeBexHttp._jsonSettings);

                    if (model != null)
                        SingletonObject<MeetingSharedFileStateNotify>.Instance.Raise(model);
                }
                catch (Exception ex)
                {
                    VsLogger.LogError(albeBexWebRequest.kLogTag, $"OnMeetingSharedFileStateChanged JSON Deserialize Exception: {ex.ToString()}");
                }
            };
        }
    }
}
