/*
 * Holds client settings that Newtonsoft.Json writes under one-letter property names, so renaming a
 * C# member leaves the stored JSON unchanged but changing a letter breaks reading saved data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace albeBex
{
	public class OldManagerAuthenticationPersistentData
	{
		public string Email;
		public string Guid;
		public string DeviceName;
		public const int kDefaultInternalPort = 9999;
		/// <summary>
		/// Starts at kDefaultInternalPort (9999) unless a value is assigned.
		/// </summary>
		public int internalPort = kDefaultInternalPort;
		public bool useExternalAddress = false;
		public int externalPort;
		public string externalIP;
	}

	public class ClientDatabaseSettings
	{
		/// <summary>
		/// Ignore leaves this key out of the JSON while the field is null.
		/// </summary>
		[JsonProperty( "f", DefaultValueHandling = DefaultValueHandling.Ignore )]
		public string Wolf3DAvatarUrl;

		[JsonProperty( "d" )]
		public List<ConnectionInfoForDatabase> RemoteConnections { get; set; } = new List<ConnectionInfoForDatabase>();

		/// <summary>
		/// Keyed by setting id; each value is kept as a string beside its valueType and _revision.
		/// </summary>
		[JsonProperty( "e" )]
		public Dictionary<int, STypedSetting> settingIdToTypedValueMap = new Dictionary<int, STypedSetting>();

		[JsonProperty( "g", DefaultValueHandling = DefaultValueHandling.Ignore )]
		public string TeamSpaceToAutomaticallyJoin;

		/// <summary>
		/// Ignore skips only null here, so an empty list is still written.
		/// </summary>
		[JsonProperty( "w", DefaultValueHandling = DefaultValueHandling.Ignore )]
		public List<SWebBrowserBookmark> webBrowserBookmarks = new List<SWebBrowserBookmark>();

		public struct STypedSetting
		{
			public int valueType;
			public string value;
			public int _revision;
		}

		public struct SWebBrowserBookmark
		{
			public string url;
			public string pageTitle;
			public string faviconUrl;
			public string folderPath;
			public string tags;
		}
	}
}
