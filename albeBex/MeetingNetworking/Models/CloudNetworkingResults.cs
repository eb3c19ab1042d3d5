namespace albeBex.MeetingNetworking.Models
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using albeBex.MeetingNetworking.Models.TeamSpace;
    using static albeBex.MeetingNetworking.Models.AuthenticationMethods;

    #region Account

    #region Requests

    [Serializable]
    public class GrantPasswordTokenRequest : AccessTokenRequest
    {
        public string username { get; set; }

        public string password { get; set; }

        // For the new albeBex, this is ignored by the server.
        public AuthenticationMethod auth_method { get; set; }

        /// <summary>
        /// Identifies the device that the issued token is bound to. DeviceLogoutRequest acts on the
        /// same device.
        /// </summary>
        public string device_guid { get; set; }

        // See above.
        public string persistent_token { get; set; }

        /// <summary>
        /// Int code for the headset model, shared with GrantAuthorizationCodeTokenRequest and
        /// GrantTokenRequest.
        /// </summary>
        public int headset_type { get; set; }

        public int release_channel { get; set; }
    }

    [Serializable]
    public class GrantAuthorizationCodeTokenRequest : AccessTokenRequest
    {
        public string code { get; set; }

        /// <summary>
        /// Opaque value echoed from the authorization step so the response can be matched to the
        /// request.
        /// </summary>
        public string state { get; set; }

        /// <summary>
        /// Must equal the redirect URI that was used when code was obtained, or the exchange is
        /// rejected under OAuth 2.0.
        /// </summary>
        public string redirect_uri { get; set; }

        public string device_guid { get; set; }

        public int headset_type { get; set; }

        public int release_channel { get; set; }
    }

    [Serializable]
    public class GrantRefreshTokenRequest : AccessTokenRequest
    {
        /// <summary>
        /// Value from AccessTokenResult.refresh_token. The response returns a new pair of tokens.
        /// </summary>
        public string refresh_token { get; set; }
    }

    [Serializable]
    public class UpdateUserPersonaRequest : RequestAccountApiModel
    {
        public string persona_id { get; set; }
    }

    [Serializable]
    public class RecentMeetingListRequest : RequestAccountApiModel
    {
        /// <summary>
        /// Upper bound on the number of meeting_names returned in RecentMeetingListResult.
        /// </summary>
        public int count { get; set; }
    }

    [Serializable]
    public class MeetingNameRequest : RequestAccountApiModel
    {
        public string meeting_name { get; set; }
    }

    [Serializable]
    public class AddOrModifyUserDataRequest : RequestAccountApiModel
    {
        public string group_name { get; set; }
        /// <summary>
        /// Each key is added or overwritten inside group_name. The result splits the counts into
        /// added_count and modified_count.
        /// </summary>
        public Dictionary<string, string> key_value { get; set; }
    }

    [Serializable]
    public class DeleteUserDataRequest : RequestAccountApiModel
    {
        public string group_name { get; set; }
        /// <summary>
        /// Keys that are not present are expected to be left out of
        /// DeleteUserDataResult.deleted_count.
        /// </summary>
        public List<string> keys { get; set; }
    }

    [Serializable]
    public class GetUserDataRequest : RequestAccountApiModel
    {
        /// <summary>
        /// Selects whose data is read. The result echoes it together with user_id.
        /// </summary>
        public string email { get; set; }
        public string group_name { get; set; }
        public List<string> keys { get; set; }
    }

    [Serializable]
    public class AddOrModifyGlobalDataRequest : RequestAccountApiModel
    {
        public Dictionary<string, string> key_value { get; set; }
    }

    [Serializable]
    public class DeleteGlobalDataRequest : RequestAccountApiModel
    {
        public List<string> keys { get; set; }
    }

    [Serializable]
    public class GetGlobalDataRequest : RequestAccountApiModel
    {
        public List<string> keys { get; set; }
    }

    [Serializable]
    public class DeviceLogoutRequest : RequestAccountApiModel
    {
    }

    public class DeleteAccountRequest : RequestAccountApiModel
    {
    }

    [Serializable]
    public class QuitAppRequest : RequestAccountApiModel
    {
    }

    [Serializable]
    public class UpdateUserInfoRequest : RequestAccountApiModel
    {
        /// <summary>
        /// Free key/value map; the key names must match the server's user info field names.
        /// </summary>
        public Dictionary<string, string> key_value { get; set; }
    }

    [Serializable]
    public class ResendEmailForAccountConfirmationRequest : RequestAccountApiModel
    {
        public string email { get; set; }
		public string device_guid { get; set; }
	}

    [Serializable]
    public class EmailForgotPasswordResetCodeRequest : RequestAccountApiModel
    {
        public string email { get; set; }
    }

    [Serializable]
    public class ForgotPasswordResetRequest : RequestAccountApiModel
    {
        public string email { get; set; }
        public string new_password { get; set; }
        public string confirm_password { get; set; }
        public string code { get; set; }
    }

    [Serializable]
    public class ChangeLoginPinOptionRequest : RequestAccountApiModel
    {
        /// <summary>
        /// An int action code whose meaning is defined by the server. current_pin and new_pin are
        /// used as that action requires.
        /// </summary>
        public int pin_action { get; set; }
        public string current_pin { get; set; }
        public string new_pin { get; set; }
    }

    [Serializable]
    public class GetLoginPinStateRequest : RequestAccountApiModel
    {
    }

    [Serializable]
    public class RolesRequest : RequestAccountApiModel
    {
        /// <summary>
        /// Must identify the same user that the call is made as.
        /// </summary>
        public string email { get; set; } // Use same user id in the call
        public List<string> roles { get; set; }
    }

    #endregion

    #region Results

    public class ResultAccountApiModel : ResultApiModel
    {
    }

    [Serializable]
    public class RegisterUserResult : ResultAccountApiModel
    {
        public string customer_id { get; set; }
        public string display_name { get; set; }
    }

    [Serializable]
    public class RegisterUserInfoResult : ResultAccountApiModel
    {
        public string display_name { get; set; }

        public string first_name { get; set; }
        public string last_name { get; set; }

        public string gender { get; set; }

        //Can stay blank on account creation
        public string birth_year { get; set; }
        //Blank on account creation, the UI will call the profile change page
        //to set the image and it goes through and uploads the several types of images to the bucket

        public string language { get; set; }

        public string image_original_url { get; set; }

        /// <summary>
        /// An int privacy level; contacts use the same encoding in ContactPrivacy.
        /// </summary>
        public int searchability_privacy { get; set; }
        public int presence_privacy { get; set; }

        // For the new albeBex, it is possible to have multiple roles, these are all working roles for the user
        // ex. Agent, Admin, Owner, Manager, RemoteAgent or any other value.
        // Anonymous role must be requested individually.
        public List<string> roles { get; set; }

        // Needed for whether or not to display the TOS UI
        // TOS agreement is given at the time of email verification which can be after the
        // email gets stored into the database.
        public bool accepted_tos { get; set; }

        // Added for registration confirm of user account.
        // This lets UI easily intuitively know whether the user can login yet.
        public string email { get; set; }
        
        //added to fix issue of Newtonsoft.Json, JsonSerializationException: Error parsing date string '08/07/2021 00:34:52 +00:00' NIC-1960
        //see reference https://docs.microsoft.com/en-us/dotnet/api/system.datetimeoffset.parseexact?view=net-5.0
        public DateTimeOffset created {  get; set; }
        /// <summary>
        /// Nullable, unlike created, so an account that was never updated or never logged in comes
        /// back as null rather than as a default date.
        /// </summary>
        public DateTimeOffset? updated { get; set; }
        public DateTimeOffset? last_login { get; set; }
    }

    [Serializable]
    public class SearchabilityPrivacyResult : ResultAccountApiModel
    {
    }

    [Serializable]
    public class PresencePrivacyResult : ResultAccountApiModel
    {
    }

    [Serializable]
    public class AccessTokenResult : ResultAccountApiModel
    {
        public string token_type { get; set; }
        public string access_token { get; set; }
        /// <summary>
        /// Lifetime of access_token, sent alongside the absolute expires time. Code that schedules
        /// a refresh should pick one of the two and use it consistently.
        /// </summary>
        public int expires_in { get; set; }
        public string refresh_token { get; set; }

        /// <summary>
        /// Marked obsolete: reading or writing this member raises a compiler warning, but
        /// Newtonsoft.Json still serializes it, so requests and results keep carrying the field.
        /// </summary>
        [Obsolete("As of 7/20/22, server no longer supports persistent_token.")]
        public string persistent_token { get; set; }

        public string login_session_id { get; set; }

        public string username { get; set; }

        // Added for proper time conversion between .NET and Javascript/AngularJS
        // Otherwise the time is not converted to local time correctly.
        [JsonProperty(".issued")]
        public DateTimeOffset issued { get; set; }

        /// <summary>
        /// Bound to the ".expires" key. It is a DateTimeOffset like issued, so the offset the
        /// server sends is kept instead of being converted to a local DateTime.
        /// </summary>
        [JsonProperty(".expires")]
        public DateTimeOffset expires { get; set; }
    }

    [Serializable]
    public class UpdateUserPersonaResult : ResultAccountApiModel
    {
        public string persona_id { get; set; }
    }

    [Serializable]
    public class RecentMeetingListResult : ResultAccountApiModel
    {
        public List<string> meeting_names { get; set; }
    }

    [Serializable]
    public class MeetingName2DisplayNameResult : ResultAccountApiModel
    {
        public string display_name { get; set; }
    }

    [Serializable]
    public class AddOrModifyUserDataResult : ResultAccountApiModel
    {
        public int added_count { get; set; }
        public int modified_count { get; set; }
    }

    [Serializable]
    public class DeleteUserDataResult : ResultAccountApiModel
    {
        public int deleted_count { get; set; }
    }

    [Serializable]
    public class GetUserDataResult : ResultAccountApiModel
    {
        public int user_id { get; set; }
        public string email { get; set; }
        public string group_name { get; set; }
        public Dictionary<string, string> key_value { get; set; }
    }

    [Serializable]
    public class AddOrModifyGlobalDataResult : ResultAccountApiModel
    {
        public int added_count { get; set; }
        public int modified_count { get; set; }
    }

    [Serializable]
    public class DeleteGlobalDataResult : ResultAccountApiModel
    {
        public int deleted_count { get; set; }
    }

    [Serializable]
    public class GetGlobalDataResult : ResultAccountApiModel
    {
        public Dictionary<string, string> key_value { get; set; }
    }

    [Serializable]
    public class DeleteAccountResult : ResultAccountApiModel
    {
    }

    [Serializable]
    public class DeviceLogoutResult : ResultAccountApiModel
    {
    }

    [Serializable]
    public class QuitAppResult : ResultAccountApiModel
    {
    }

    [Serializable]
    public class UpdateUserInfoResult : ResultAccountApiModel
    {
        public int updated_count { get; set; }
    }

    [Serializable]
    public class ResendEmailForAccountConfirmationResult : ResultAccountApiModel
    {
    }

    [Serializable]
    public class EmailForgotPasswordResetCodeResult : ResultAccountApiModel
    {
    }

    [Serializable]
    public class ForgotPasswordResetResult : ResultAccountApiModel
    {
    }

    [Serializable]
    public class ChangeLoginPinOptionResult : ResultAccountApiModel
    {
    }

    [Serializable]
    public class GetLoginPinStateResult : ResultAccountApiModel
    {
        public int pin_state { get; set; }
    }

    //DEPRECATED
    [Serializable]
    public class GetUserRolesResult : ResultAccountApiModel
    {
        public List<string> roles { get; set; }
    }

    [Serializable]
    public class AddRolesResult : ResultAccountApiModel
    {
        public List<string> roles_added { get; set; }
        // All current user's roles
        public List<string> roles { get; set; }
    }

    [Serializable]
    public class RemoveRolesResult : ResultAccountApiModel
    {
        public List<string> roles_removed { get; set; }
        // All current user's roles
        public List<string> roles { get; set; }
    }

    [Serializable]
    public class RolesResult : ResultAccountApiModel
    {
        public List<string> roles { get; set; }
    }

    #endregion
    #endregion

    #region Directory

    #region Requests

    public class RequestDirectoryApiModel : RequestApiModel
    {
    }

    [Serializable]
    public class AddEmailsToDirectoryRequest : RequestDirectoryApiModel
    {
        // Need only and any email addresses to be added to directory
        public List<string> emails { get; set; }
        /// <summary>
        /// Optional contact-list label, sent unchanged.
        /// </summary>
        public string tag { get; set; }
    }

    [Serializable]
    public class DeleteEmailsFromDirectoryRequest : RequestDirectoryApiModel
    {
        // Need only and any email addresses to be deleted from directory
        public List<string> emails { get; set; }
        // Ignore for now, used to introduce contact lists in the future,
        // When set should delete from a particular list only
        public string tag { get; set; }
    }

    [Serializable]
    public class GetDirectoryRequest : RequestDirectoryApiModel
    {
        // When set should return a particular contact list,
        // otherwise default to all contacts.
        public string tag { get; set; }
    }

    [Serializable]
    public class SearchForEmailRequest : RequestDirectoryApiModel
    {
        public string email { get; set; }
    }

    #endregion

    #region Results

    public class ResultDirectoryApiModel : ResultApiModel
    {
    }

    [Serializable]
    public class AddEmailsToDirectoryResult : ResultDirectoryApiModel
    {
        /// <summary>
        /// Can be lower than emails.Count. The client compares the request list against contacts to
        /// see which emails were not added.
        /// </summary>
        public int added_count { get; set; }
        // This will contain the ones actually added,
        // the difference will have be found on the client side
        // and indicator will be shown to user that some did not get added.
        public List<ContactPrivacy> contacts { get; set; }
    }

    [Serializable]
    public class DeleteEmailsFromDirectoryResult : ResultDirectoryApiModel
    {
        public int deleted_count { get; set; }
    }

    public class ContactPrivacy
    {
        // Specific to team space users, from the UserTeamSpaces table
        public string email { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }

        public string image_original_url { get; set; }

        public int searchability_privacy { get; set; }
        public int presence_privacy { get; set; }

        // Specific to team space users
        public bool connected { get; set; }
        /// <summary>
        /// Same int encoding as HeadsetStateRequest.state. Unlike the other members it is
        /// camelCase, so the JSON key is headsetState.
        /// </summary>
        public int headsetState { get; set; }
        /// <summary>
        /// Only filled for team space users, as with connected.
        /// </summary>
        public UserTeamSpaceRole team_space_role { get; set; }
    }

    [Serializable]
    public class GetDirectoryResult : ResultDirectoryApiModel
    {
        public List<ContactPrivacy> contacts { get; set; }
    }

    [Serializable]
    public class SearchForEmailResult : ResultDirectoryApiModel
    {
        public List<ContactPrivacy> contacts { get; set; }
    }

    #endregion
    #endregion

    #region File Upload/Download

    #region Requests

    //Upload a file by either a filename or a pathname string.
    //The UploadService will use the authenticated user id to upload the user files to the users file bucket.
    //PathName can be something as below
    /*
        MyFileBucket/MyFile.mp3
        MyFileBucket/Sounds/MyFile.mp3
        MyFileBucket/Sounds/Rocks/MyFile.mp3
        MyFileBucket/Sounds/Rocks//
        MyFileBucket/Sounds/Rocks/
     */

    public class RequestFileApiModel : RequestApiModel
    {
    }

    [Serializable]
    public class UploadFile : RequestFileApiModel
    {
        //Only the server will set these settings

        //Post message can be set by some on ein the request if they do not want to upload as a stream and just call the absolutepath
        //to find a file and call read the contents of the file. Can also be used from xPerience if the file is already the HLS
        public bool upload_from_stream { get; set; }

        //Upload from a stream by passing a readstream , the contents of the stream are ready for upload
        public System.IO.Stream read_stream { get; set; }

        //The length of the stream
        public long read_length { get; set; }

        //Name of the file without the directory
        public string filename { get; set; }

        //Path of the file with the directory structure 
        public string file_pathname { get; set; }

        //Some custom metdata that may be useful for the file
        public int state { get; set; }

        //Mime type, file extension will be used if blank
        public string file_mime_type { get; set; }

        //Extra discription
        public string file_discription { get; set; }

        //Encodes Data for the http request
        public Dictionary<string, string> file_data { get; set; }
    }

    //This will be a posted message or passed in as the appropriate values in the json packet
    public class DownloadFileRequest : RequestFileApiModel
    {
        public bool download_to_stream { get; set; }

        //Name of stream to download to. Stream should be ready for appending
        public System.IO.Stream write_stream { get; set; }

        //Path of the file with the directory structure , relative to the users bucket password
        public string file_pathname { get; set; }
    }

    [Serializable]
    public class DownloadFileByUrlPathRequest : DownloadFileRequest
    {
        //Path of the file with the directory structure , relative to the users bucket password
        public string url { get; set; }
    }


    [Serializable]
    public class DownloadFileByQueryStringRequest : DownloadFileRequest
    {
        /// <summary>
        /// Each entry becomes one name/value pair of the request query string, for example
        /// {"id":"7"} gives id=7.
        /// </summary>
        public Dictionary<string, string> query_string { get; set; }
    }

    #endregion

    #region Results

    public class ResultFileApiModel : ResultApiModel
    {
    }

    [Serializable]
    public class UploadFileResult : ResultFileApiModel
    {
        //Url of the uploaded file that can be pasted in a browser path and executed. File metadata may need to be passed in
        public string url { get; set; }

    }

    [Serializable]
    public class DownloadFileResult : ResultFileApiModel
    {
        //The path of the file. This may not be readable as the main application is the one that has this path. The contents of the file may will be streamed to
        //the WriteStream in the DownloadFileRequest class if the value is set to true
        public string file_path { get; set; }

        //The file length, if the contents were downloaded to a WriteStream
        public long file_length { get; set; }
        /// <summary>
        /// Measured transfer rate in kilobytes per second, for example 2048 KB in 4 s gives 512.
        /// </summary>
        public double rate_kbper_second { get; set; }
    }
    #endregion
    #endregion

    #region Identity

    #region Requests

    #region Requests Envelopes

    //This class is used when the Cloud apps are called by the
    //the main services,  RESTIOServices.Services.MediaService/AccountService, and do not need the envelope that further wraps this field
    //Strict Json for security of the call. Any other call the message needs to be wrapped in the
    //RESTIOServices.Models.Requests.RequestEnvelope object

    [Serializable]
    public class GrantTokenRequest
    {
        public string email { get; set; }
        public string device_guid { get; set; }

		public string domainName { get; set; }

		/// <summary>
		/// Defaults to true, so a GrantTokenRequest built without setting this field asks for the
		/// MFA email. Set it to false explicitly to suppress the email.
		/// </summary>
		public bool send_mfa_email { get; set; } = true;

        public string persistent_token { get; set; }

        public int headset_type { get; set; }

        public int release_channel { get; set; }
    }
    #endregion

    //Application requests
    public class IdentityClientApiModel : RequestApiModel
    {
    }

	public class DomainProvidersRequest : IdentityClientApiModel
	{
		public string domainName { get; set; }
	}

	#endregion


	#region Results

	//All API Results based on the Json2PocoModel
	public class ResultIdentityClientApiModel : ResultApiModel
    {
    }

    //Results
    public class DomainProvidersResult : ResultIdentityClientApiModel
    {
        public string domainName { get; set; }
        public string authenticationProtocol { get; set; }
        public string identityProviderUrl { get; set; }
        public string resourceProviderUrl { get; set; }
        public string messageUrl { get; set; }
        public string frontEndUrl { get; set; }
        public string mediaGatewayUrl { get; set; }
        /// <summary>
        /// Value to pass as applicationId in LiveSwitchTokenRequest.
        /// </summary>
        public string mediaApplicationId { get; set; }
        /// <summary>
        /// Empty for domains that do not use that provider; check each URL before use.
        /// </summary>
        public string iamProviderUrl { get; set; }
    }

	#endregion
	#endregion

	#region In App Purchases

    #region Models

    public class Item
    {
        public int Id { get; set; }

        public bool IsOwned { get; set; }

        public string FeatureName { get; set; }

        public string Name { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public string AssetUrl { get; set; }

        public string HeaderImageUrl { get; set; }

        public string BodyImageUrl { get; set; }

        public int CategoryId { get; set; }

        public Category Category { get; set; }
    }

    public class Listing
    {
        public int Id { get; set; }

        public string StoreName { get; set; }

        public string StoreId { get; set; }

        public string DurationFormat { get; set; }

        /// <summary>
        /// Count of units that DurationFormat names, for example Duration 3 with a month format
        /// means three months.
        /// </summary>
        public int Duration { get; set; }

        public double Value { get; set; }

        /// <summary>
        /// Price adjusted when switching from an active subscription. Compare it with Value to show
        /// the discount.
        /// </summary>
        public double ProratedValue { get; set; }

        public int ItemId { get; set; }

        public Item Item { get; set; }
    }

    public class Category
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class Purchase
    {
        public int Id { get; set; }

        public bool IsExpired { get; set; }

        public double InitialPurchase { get; set; }

        public DateTimeOffset PurchaseDate { get; set; }

        public int ItemId { get; set; }

        public Item Item { get; set; }

        public int ItemListingId { get; set; }

        public Subscription Subscription { get; set; }
    }

    public class Credit
    {
        public int Id { get; set; }

        public bool IsCampaign { get; set; }

        public string Provider { get; set; }

        public string Item { get; set; }

        public double Price { get; set; }

        public int Value { get; set; }

        public DateTimeOffset? ExpirationDate { get; set; }
    }

    public class Subscription
    {
        public int Id { get; set; }

        public double TotalPurchase { get; set; }

        public bool AutoRenew { get; set; }

        /// <summary>
        /// Null when no expiry is set. CancellationDate is set independently, so a cancelled
        /// subscription can still be unexpired.
        /// </summary>
        public DateTimeOffset? ExpirationDate { get; set; }

        public DateTimeOffset? CancellationDate { get; set; }

        public ICollection<SubscriptionTransaction> SubscriptionTransactions { get; set; }
    }

    public class SubscriptionTransaction
    {
        public int Id { get; set; }

        public DateTimeOffset PurchaseDate { get; set; }

        public int SubscriptionId { get; set; }

        public int ItemListingId { get; set; }

        public string DurationFormat { get; set; }

        public int Duration { get; set; }

        public double Value { get; set; }
    }

    #endregion

	#region Requests

	public class RequestInAppPurchasesApiModel : RequestApiModel { }

    public class DepositCreditRequest : RequestInAppPurchasesApiModel
    {
        public int creditId { get; set; }

        /// <summary>
        /// The int amount to deposit. It shares its unit with WalletBalanceResult.balance and
        /// Credit.Value, which are ints too.
        /// </summary>
        public int value { get; set; }
    }

    public class GetAllPurchasesRequest : RequestInAppPurchasesApiModel
    {
        /// <summary>
        /// Passed in the body as well as in any headers, so this token appears in logged payloads.
        /// </summary>
        public string userAccessToken { get; set; }
    }

    public class PurchaseRequest : RequestInAppPurchasesApiModel
    {
        public int listingId { get; set; }

        public int itemId { get; set; }

        /// <summary>
        /// A double price, so compare it against Listing.Value or ProratedValue with a tolerance
        /// rather than exact equality.
        /// </summary>
        public double purchaseValue { get; set; }
    }

    public class SetSubscriptionAutoRenew : RequestInAppPurchasesApiModel
    {
        // Age of active subscription is based on purchase time.
        public int purchaseId { get; set; }

        public int itemId { get; set; }

        public bool autoRenew { get; set; }
    }

    #endregion

    #region Results

    public class ResultInAppPurchasesApiModel : ResultApiModel { }

    [Serializable]
    public class CreditsResult : ResultInAppPurchasesApiModel
    {
        public List<Credit> credits { get; set; }
    }

    public class ItemCategoriesResult : ResultInAppPurchasesApiModel
    {
        public List<Category> categories { get; set; }
    }

    public class ItemsResult : ResultInAppPurchasesApiModel
    {
        public List<Item> items { get; set; }
    }

    public class ListingsResult : ResultInAppPurchasesApiModel
    {
        public List<Listing> listings { get; set; }
    }

    public class PurchaseResult : ResultInAppPurchasesApiModel
    {
        public Purchase purchase { get; set; }
    }

    public class PurchasesResult : ResultInAppPurchasesApiModel
    {
        public List<Purchase> purchases { get; set; }
    }

    public class WalletBalanceResult : ResultInAppPurchasesApiModel
    {
        public int balance { get; set; }
    }

    public class SetSubscriptionAutoRenewResult : ResultInAppPurchasesApiModel
    {
        /* Auto-Renewal designates whether the subscription
         * will be automatically renewed or not once it expires */
        public bool autoRenew { get; set; }
    }

    #endregion
    #endregion

    #region LiveSwitch

    #region Requests

    public class RequestLiveSwitchApiModel : RequestApiModel
    {
    }

    public class LiveSwitchTokenRequest : RequestLiveSwitchApiModel
    {
        public string applicationId { get; set; }
        public string clientId { get; set; }
    }

    public class GenerateClientRegisterTokenRequest : LiveSwitchTokenRequest
    {        
        /// <summary>
        /// Arrays instead of List, so null and empty are both possible. The register token covers
        /// every channel listed.
        /// </summary>
        public string[] channelIds { get; set; }
        public string[] roles { get; set; }
    }

    public class GenerateClientJoinTokenRequest: LiveSwitchTokenRequest
    {
        public string channelId { get; set; }
    }

    #region Results

    public class ResultLiveSwitchApiModel : ResultApiModel
    {
    }

    public class GenerateClientRegisterTokenResult : ResultLiveSwitchApiModel
    {
        public string token { get; set; }
    }

    public class GenerateClientJoinTokenResult : ResultLiveSwitchApiModel
    {
        public string token { get; set; }
    }

    #endregion
    #endregion
    #endregion

    #region Meeting

    #region Requests

    public class RequestMeetingApiModel : RequestApiModel
    {
    }

    [Serializable]
    public class MeetingCreateRequest: RequestMeetingApiModel
    {
        public string meeting_name { get; set; }
    }

    [Serializable]
    public class MeetingJoinRequest : RequestMeetingApiModel
    {
        public string session_id { get; set; }

        // States HeadsetConnected, ScreenConnected, Disconnected
        public string guid { get; set; }
        public string state { get; set; }
    }

    [Serializable]
    public class MeetingJoinChannelRequest : RequestMeetingApiModel
    {
        public string team_name { get; set; }
        public string channel_name { get; set; }
        public string meeting_name { get; set; }
    }

    [Serializable]
    public class MeetingExitRequest : RequestMeetingApiModel
    {
        public string session_id { get; set; }
    }

    #endregion

    // Used for sharing the same structure of return result.
    // Starting with PublicJoinedUser data, ending with Anonymous user data.
    public class JoinedUser
    {
        /// <summary>
        /// Carries the offset like the other DateTimeOffset fields, so sort by UtcDateTime when
        /// mixing sources.
        /// </summary>
        public DateTimeOffset date_joined { get; set; }
        public string email { get; set; }
        public string state { get; set; }
    }

    #region Results

    public class ResultMeetingApiModel : ResultApiModel
    {
    }

    [Serializable]
    public class MeetingCreateResult : ResultMeetingApiModel
    {
        public string session_id{ get; set; }
    }

    [Serializable]
    public class MeetingJoinResult : ResultMeetingApiModel
    {
        public string session_id { get; set; }
    }

    [Serializable]
    public class MeetingJoinChannelResult : ResultMeetingApiModel
    {
        public string session_id { get; set; }
    }

    [Serializable]
    public class MeetingExitResult : ResultMeetingApiModel
    {
        public string session_id { get; set; }
    }

    #endregion
    #endregion

    #region MeetMe

    public class MeetMeRoom
    {
        public long id { get; set; }
        public string name { get; set; }
    }

    #region Requests

    public class RequestMeetMeApiModel : RequestApiModel
    {
    }

    public class CreateMeetMeRoomRequest : RequestMeetMeApiModel
    {
        public string name { get; set; }
    }

    public class DeleteMeetMeRoomRequest : RequestMeetMeApiModel
    {
        public long id { get; set; }
    }

    public class RenameMeetMeRoomRequest : RequestMeetMeApiModel
    {
        public long id { get; set; }
        public string name { get; set; }
    }

    public class JoinMeetMeRoomRequest : RequestMeetMeApiModel
    {
        public long id { get; set; }
        /// <summary>
        /// Presumably the value returned in GetMeetMeRoomResult.token for the same room id, but
        /// nothing here enforces that.
        /// </summary>
        public string token { get; set; }
    }

    public class GetMeetMeRoomRequest : RequestMeetMeApiModel
    {
        /// <summary>
        /// The single-letter name is also the JSON key, so it must not be renamed.
        /// </summary>
        public string t { get; set; }
    }

    #endregion

    #region Results

    public class ResultMeetMeApiModel : ResultApiModel
    {
    }

    public class CreateMeetMeRoomResult : ResultMeetMeApiModel
    {
        public long id { get; set; }
        public string name { get; set; }
    }

    public class DeleteMeetMeRoomResult : ResultMeetMeApiModel
    {
    }

    public class RenameMeetMeRoomResult : ResultMeetMeApiModel
    {
    }

    public class GetMyMeetMeRoomsResult : ResultMeetMeApiModel
    {
        public List<MeetMeRoom> rooms { get; set; }
    }

    public class JoinMeetMeRoomResult : ResultMeetMeApiModel
    {
        public string session_id { get; set; }
        /// <summary>
        /// Each attendee carries a join time and state. The list may include anonymous users.
        /// </summary>
        public List<JoinedUser> attendees { get; set; }
    }

    public class GetMeetMeRoomResult : ResultMeetMeApiModel
    {
        public long id { get; set; }
        public string token { get; set; }
    }

    #endregion
    #endregion

    #region Presence

    #region Requests

    public class RequestPresenceApiModel : RequestApiModel
    {
    }

    [Serializable]
    public class HeadsetStateRequest : RequestPresenceApiModel
    {
        // 0 (Disconnected), 1 (Connected), etc.
        // no more 'Available' state will be reported back to server.
        public int state { get; set; }
    }

    #endregion

    #region Results

    public class ResultPresenceApiModel : ResultApiModel
    {
    }

    [Serializable]
    public class HeadsetStateResult : ResultPresenceApiModel
    {
        // not intended to be used by client
        public int last_state { get; set; }
    }

    #endregion
    #endregion

    #region Metrics

    #region Requests
    public class RequestRemoteConnectionApiModel : RequestApiModel
    {
    }

    

    public class RemoteConnectionMetricsStartRequest: RequestRemoteConnectionApiModel
    {
        //CandidateTypes 
        //Unknown = 0,
        //Host = 1,
        //Srflx = 2,
        //Prflx = 3,
        //Relay = 4
        public int activeCandidateType { get; set; }

        public bool automaticConnection { get; set; }

        public bool reconnectionAfterDrop { get; set; }

        //needed to record remoteIPAddress value
        public string remoteIPAddress { get; set; }

        //clientIPAddress is added because xPerience does not know its ipAddress
        public string clientIPAddress { get; set; }

        //not being used for current mailboard but will need for xPerience desktops 
        public long clientLoginSessionId { get; set; }

        //currently not being used. will be added in for AR/VR headsets
        public DateTimeOffset dateStarted { get; set; }

    }



    #endregion
    #endregion
}
