/*
 * Feeds member presence pushes from the server hub into typed models raised on singleton
 * notifiers: connection state, headset state and the team members snapshot. It also listens on the
 * in-process service bus for changes in the SignalR connection itself. The static constructor does
 * all the registration once, triggered by InitClass. The three hub handlers share one pattern:
 * parse the first argument as JSON with the shared settings, skip null and log failures. The
 * service-bus handler receives event args rather than a raw argument array.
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
    /// Presence Signal-R methods.
    /// </summary>
    public class PresenceSignalR : SignalRMethod
    {
        static PresenceSignalR()
        {
            try
            {
                albeBexHttp.SignalR.Subscribe("ConnectionStateChanged", albeBexHttp.ServerHub.RxHubMessage(OnConnectionStateChanged()), 1);
                albeBexHttp.SignalR.Subscribe("HeadsetStateChanged", albeBexHttp.ServerHub.RxHubMessage(OnHeadsetStateChanged()), 1);
                albeBexHttp.SignalR.Subscribe("TeamMembersState", albeBexHttp.ServerHub.RxHubMessage(OnTeamMembersState()), 1);
                // This subscription is on the in-process bus, not the hub. It sits in the same try
                // block, so a throw from any earlier Subscribe call leaves it unregistered.
                ServiceBusNotify<SignalRConnectedStateNotify>.Subscribe(OnSignalRConnectedStateChanged());
            }
            catch (Exception) { }
        }
        public static void InitClass()
        {
            // Calling this makes sure the static constructor above has run.
        }
        public static EventHandler<ServiceBusEventArgs> OnSignalRConnectedStateChanged()
        {
            return (sender, model) => {
                // Event args arrive as the ServiceBusEventArgs base type and are cast down to the
                // connected-state model.
                var localModel = model as SignalRConnectedStateModel;
                var connected = localModel.connected;
            };
        }
        public static Action<object[]> OnConnectionStateChanged()
        {
            return (objectArray) =>
            {
                try
                {
                    // Index 0 is the only hub argument read, and any further arguments are
                    // ignored.
                    var model = JsonConvert.DeserializeObject<MemberConnectionStateModel>(objectArray[0].ToString(), albeBexHttp._jsonSettings);

                    if (model != null)
                        SingletonObject<ConnectionStateNotify>.Instance.Raise(model);
                }
                catch (Exception ex)
                {
                    VsLogger.LogError(albeBexWebRequest.kLogTag, $"OnConnectionStateChanged JSON Deserialize Exception: {ex.ToString()}");
                }
            };
        }
        public static Action<object[]> OnHeadsetStateChanged()
        {
            return (objectArray) =>
            {
                try
                {
                    var model = JsonConvert.DeserializeObject<MemberHeadsetStateModel>(objectArray[0].ToString(), albeBexHttp._jsonSettings);

                    if (model != null)
                        SingletonObject<HeadsetStateNotify>.Instance.Raise(model);
                }
                catch (Exception ex)
                {
                    VsLogger.LogError(albeBexWebRequest.kLogTag, $"OnHeadsetStateChanged JSON Deserialize Exception: {ex.ToString()}");
                }
            };
        }
        public static Action<object[]> OnTeamMembersState()
        {
            return (objectArray) =>
            {
                try
                {
                    var model = JsonConvert.DeserializeObject<TeamMembersStateModel>(objectArray[0].ToString(), albeBexHttp._jsonSettings);

                    if (model != null)
                        SingletonObject<TeamMembersStateNotify>.Instance.Raise(model);
                }
                catch (Exception ex)
                {
                    VsLogger.LogError(albeBexWebRequest.kLogTag, $"OnTeamMembersState JSON Deserialize Exception: {ex.ToString()}");
                }
            };
        }
    }
}
