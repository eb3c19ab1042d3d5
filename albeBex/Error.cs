/*
 * Defines integer error codes grouped by thousands: 700s for HTTP, 1000s for general errors, 2000s
 * for account, 3000s for meeting and 4000s for Slack. Each code is its group base plus a small
 * offset. The fields are static readonly rather than const, so they cannot be used as switch case
 * labels. AddSpacesBetweenWords turns a PascalCase name into readable words.
 */
using System;
using System.Linq;

namespace albeBex
{
    /// <summary>
    /// 错误的类型
    /// </summary>
    public class Error
    {
        /// <summary>
        /// http错误
        /// </summary>
        public static readonly int HttpWebException = 700;

        /// <summary>
        /// The HTTP codes are literal numbers rather than a base plus an offset.
        /// </summary>
        public static readonly int HttpMethodNotSupported = 701;
        public static readonly int HttpMediaTypeNotSupported = 702;

        /// <summary>
        /// Each group base is also a usable code. For example, GENERAL_ERROR + 3 gives 1003 for
        /// CannotCreateDirectory.
        /// </summary>
        public static readonly int GENERAL_ERROR = 1000;
        public static readonly int UnhandledException = GENERAL_ERROR + 1;
        public static readonly int NotSupported = GENERAL_ERROR + 2;
        public static readonly int CannotCreateDirectory = GENERAL_ERROR + 3;
        public static readonly int FileNotFound = GENERAL_ERROR + 4;
        public static readonly int InvalidOrMissingInput = GENERAL_ERROR + 5;
        public static readonly int InvalidPassword = GENERAL_ERROR + 6;
        public static readonly int JsonDeserializeFailed = GENERAL_ERROR + 7;
        public static readonly int FileTooLarge = GENERAL_ERROR + 8;
        public static readonly int NoWritePermission = GENERAL_ERROR + 9;
        public static readonly int NoReadPermission = GENERAL_ERROR + 10;

        public static readonly int ACCOUNT_API_ERROR = 2000;
        public static readonly int DeclinedTermOfService = ACCOUNT_API_ERROR + 1;
        public static readonly int EmailAlreadyRegistered = ACCOUNT_API_ERROR + 2;
        public static readonly int NotSlackUser = ACCOUNT_API_ERROR + 3;
        public static readonly int TeamNotFound = ACCOUNT_API_ERROR + 4;
        public static readonly int TeamChannelNotFound = ACCOUNT_API_ERROR + 5;
        public static readonly int NotMemberOfChannel = ACCOUNT_API_ERROR + 6;
        public static readonly int ConfirmPasswordNotMatch = ACCOUNT_API_ERROR + 7;

        public static readonly int MEETING_API_ERROR = 3000;
        public static readonly int MeetingNameNotFound = MEETING_API_ERROR + 1;
        public static readonly int MeetingNotFound = MEETING_API_ERROR + 2;
        public static readonly int NotInMeeting = MEETING_API_ERROR + 3;

        public static readonly int SLACK_API_ERROR = 4000;
        public static readonly int MissingSlackAuthenticationCode = SLACK_API_ERROR + 1;

        /// <summary>
        /// Puts a space before every uppercase letter and then trims the leading space:
        /// "FileNotFound" gives " File Not Found", which becomes "File Not Found". A run of
        /// capitals splits into letters, so "HTTPError" gives "H T T P Error". A null argument
        /// throws from Select.
        /// </summary>
        public static string AddSpacesBetweenWords(string words)
        {
            return string.Concat(words.Select(x => char.IsUpper(x) ? " " + x : x.ToString())).TrimStart(' ');
        }
    }
}
