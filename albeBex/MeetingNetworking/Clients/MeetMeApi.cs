using System;
using System.Collections.Generic;
using albeBex.MeetingNetworking.Models;
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking.Clients
{
	/// <summary>
	/// Thin wrappers over the meet me endpoints; each forwards the model and callback to
	/// RequestApiCall and adds no local checks.
	/// </summary>
	public static class MeetMeApi
	{
		/// <summary>
		/// Get our own meet me rooms.
		/// </summary>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void GetMyRooms(System.Action<GetMyMeetMeRoomsResult> callback, object customData = null)
		{
			// No request body, so null is passed as the model.
			albeBexHttp.RequestApiCall("api/v1.3/meetme/getmyrooms", HttpMethod.GET, HttpContextType.NONE, HttpAuthType.BEARER, null, callback, customData);
		}

		/// <summary>
		/// Create a new meeting room
		/// </summary>
		/// <param name="model">model request.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void CreateRoom(CreateMeetMeRoomRequest model, System.Action<CreateMeetMeRoomResult> callback, object customData = null)
		{
			albeBexHttp.RequestApiCall("api/v1.3/meetme/createroom", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, customData);
		}

		/// <summary>
		/// Delete a meet me meeting room.
		/// </summary>
		/// <param name="model">model reequest</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void DeleteRoom(DeleteMeetMeRoomRequest model, System.Action<DeleteMeetMeRoomResult> callback, object customData = null)
		{
			albeBexHttp.RequestApiCall("api/v1.3/meetme/deleteroom", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, customData);
		}

		/// <summary>
		/// Rename a meeting room.
		/// </summary>
		/// <param name="model">model request.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void RenameRoom(RenameMeetMeRoomRequest model, System.Action<RenameMeetMeRoomResult> callback, object customData = null)
		{
			albeBexHttp.RequestApiCall("api/v1.3/meetme/renameroom", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, customData);
		}

		/// <summary>
		/// Join a meeting room.
		/// </summary>
		/// <param name="model">model request.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void JoinRoom(JoinMeetMeRoomRequest model, System.Action<JoinMeetMeRoomResult> callback, object customData = null)
		{
			albeBexHttp.RequestApiCall("api/v1.3/meetme/joinroom", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, customData);
		}

		/// <summary>
		/// Join a room with url conversation id and url access token.
		/// The conversation and the access token are parsed from the url.
		/// </summary>
		/// <param name="model">model request.</param>
		/// <param name="callback">callback function.</param>
		/// <param name="customData">custom data.</param>
		public static void UnregisteredUserJoinRoom(JoinMeetMeRoomRequest model, System.Action<JoinMeetMeRoomResult> callback, object customData = null)
		{
			// Id and token travel in the query string of a GET rather than in a JSON body; model
			// must not be null here.
			var parameters = new Dictionary<string, string>();
			parameters.Add("id", model.id.ToString());
			parameters.Add("token", model.token);

			var query_values = RequestApiModel.ToFormUrlEncoded(parameters);

			// The model is still passed along with the query so the result handling receives it.
			albeBexHttp.RequestApiCall("api/v1.3/meetme/j?" + query_values, HttpMethod.GET, HttpContextType.NONE, HttpAuthType.BEARER, model, callback, customData);
		}
	}
}
