/*
 * Wraps a LiveSwitch client info, reading Id, raw tag and user id live from it, and parses the tag
 * JSON once at construction into a typed tag.
 */
using static albeBex.ClientDataTypes;
using FM.LiveSwitch;
using albeBex;
using albeBex.BaseLibrary;

namespace albeBex.LiveSwitch
{
    /// <summary>
    /// Client info wrapper that checks fmClientInfo parameter.
    /// </summary>
    public class ClientInfoWrapper
	{
		private const string kLogTag = "ClientInfoWrapper";

		// Public Members
		public ClientInfo FMClientInfo { get; private set; }

		/// <summary>
		/// ChannelWrapper matches leave events by this Id, since each event builds a new wrapper.
		/// </summary>
		public string Id
		{
			get { return FMClientInfo.Id; }
		}

		public string TagString
		{
			get { return FMClientInfo.Tag; }
		}

		public LiveSwitchClientTagData Tag
		{
			get { return tag; }
		}

		public string UserId
		{
			get { return FMClientInfo.UserId; }
		}

		// Private Members
		private readonly LiveSwitchClientTagData tag;

		// Constructor
		public ClientInfoWrapper(ClientInfo fmClientInfo)
		{
			FMClientInfo = fmClientInfo;
			// An empty tag skips parsing and leaves Tag null; either failure is only logged, so
			// construction still succeeds.
			if (string.IsNullOrEmpty(fmClientInfo.Tag) || !Helpers.JsonToObject(fmClientInfo.Tag, out tag))
			{
				VsLogger.LogError(kLogTag, $"Invalid tag: {fmClientInfo.Tag}");
			}
		}
	}
}
