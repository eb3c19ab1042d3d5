/*
 * Four static wrappers cover the directory endpoints: adding emails, deleting emails, reading the
 * directory and searching it for an email. Each one passes its request model, typed callback and
 * optional state straight to albeBexHttp.RequestApiCall with a fixed v1.3 path, so the caller gets
 * the result through the callback.
 */
using System;
using albeBex.MeetingNetworking.Models;
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking.Clients
{
    /// <summary>
    /// Directory calls all use POST with a JSON body and bearer auth, including the read-only get
    /// and search.
    /// </summary>
    public static class DirectoryApi
    {
        public static void AddEmailsToDirectory(AddEmailsToDirectoryRequest model, Action<AddEmailsToDirectoryResult> callback, object state = null)
        {
            // The path is relative and no base URL is passed here, unlike GetDomainProviders,
            // which supplies the sign-in proxy explicitly.
            albeBexHttp.RequestApiCall("api/v1.3/directory/addemails", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, state);
        }

        public static void DeleteEmailsFromDirectory(DeleteEmailsFromDirectoryRequest model, Action<DeleteEmailsFromDirectoryResult> callback, object state = null)
        {
            albeBexHttp.RequestApiCall("api/v1.3/directory/deleteemails", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, state);
        }

        public static void GetDirectory(GetDirectoryRequest model, Action<GetDirectoryResult> callback, object state = null)
        {
            // The read-only get still sends its request model as the body.
            albeBexHttp.RequestApiCall("api/v1.3/directory/get", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, state);
        }

        public static void SearchForEmail(SearchForEmailRequest model, Action<SearchForEmailResult> callback, object state = null)
        {
            // The optional state defaults to null and is forwarded to RequestApiCall unchanged.
            albeBexHttp.RequestApiCall("api/v1.3/directory/searchforemail", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, state);
        }
    }
}
