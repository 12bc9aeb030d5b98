/*
 * Carries a failed API call's HTTP status, numeric API code, safe code and user message, and turns
 * them into yes/no classifications that callers can branch on. The constructor narrows the
 * authentication rejection to one of three accepted strings. It records stopped print intent
 * details only when one specific conflict shape matches; otherwise those fields keep their
 * defaults. Code in the same assembly sets OriginalOperationRejected and RetryAfterSeconds after
 * construction.
 */
using System;
using System.Net;

namespace EvviRa.MerchantTerminal.Networking {
    public sealed class ApiException : Exception {
        public ApiException(
            HttpStatusCode statusCode,
            int apiCode,
            string safeCode,
            string userMessage)
            : this(statusCode, apiCode, safeCode, userMessage, null, 0, null, null) {
        }

        /// <summary>
        /// Stores the raw status, codes and message as given. The authentication rejection and the
        /// stopped intent fields are filtered before they are kept.
        /// </summary>
        public ApiException(
            HttpStatusCode statusCode,
            int apiCode,
            string safeCode,
            string userMessage,
            string authenticationRejection,
            long stoppedIntentId = 0,
            string stoppedIntentState = null,
            string terminationReason = null,
            Exception cause = null)
            : base(userMessage, cause) {
            StatusCode = statusCode;
            ApiCode = apiCode;
            SafeCode = safeCode;
            UserMessage = userMessage;
            AuthenticationRejection = NormalizeAuthenticationRejection(
                authenticationRejection);
            // All five conditions must hold: status 409, API code 40923, a positive intent id,
            // state "cancelled", and one of the two termination reasons. For example, a 409 with
            // state "cancelled" but a null reason leaves StoppedIntentId at 0 and
            // TerminationReason null, so IsStoppedAutomaticPrintIntent is false for every id.
            bool stoppedAutomaticIntent = statusCode == HttpStatusCode.Conflict
                && apiCode == 40923
                && stoppedIntentId > 0
                && stoppedIntentState == "cancelled"
                && (terminationReason == "completed_before_output"
                    || terminationReason == "operator_stopped_automatic_catchup");
            if (stoppedAutomaticIntent) {
                StoppedIntentId = stoppedIntentId;
                TerminationReason = terminationReason;
            }
        }

        public HttpStatusCode StatusCode { get; private set; }
        public int ApiCode { get; private set; }
        public bool OriginalOperationRejected { get; internal set; }
        public double RetryAfterSeconds { get; internal set; }
        public string SafeCode { get; private set; }
        public string UserMessage { get; private set; }
        public string AuthenticationRejection { get; private set; }
        public long StoppedIntentId { get; private set; }
        public string TerminationReason { get; private set; }

        /// <summary>
        /// A non-null TerminationReason proves the constructor's conflict check passed. Requiring
        /// intentId &gt; 0 stops a caller's 0 from matching an exception whose StoppedIntentId
        /// stayed at its default 0.
        /// </summary>
        public bool IsStoppedAutomaticPrintIntent(long intentId) {
            return intentId > 0
                && StoppedIntentId == intentId
                && TerminationReason != null;
        }

        /// <summary>
        /// True only for a 401 whose rejection is "expired" or "invalid"; a "missing" rejection
        /// never counts.
        /// </summary>
        public bool IsAuthenticationFailure {
            get {
                return StatusCode == HttpStatusCode.Unauthorized
                    && HasTerminalAuthenticationRejection;
            }
        }

        /// <summary>
        /// Broader than IsAuthenticationFailure: any status from 400 to 499 qualifies. For example,
        /// a 400 or 403 with rejection "invalid" is true here.
        /// </summary>
        public bool IsRefreshAuthenticationFailure {
            get {
                int statusCode = (int)StatusCode;
                return statusCode >= 400 && statusCode < 500
                    && HasTerminalAuthenticationRejection;
            }
        }

        /// <summary>
        /// True for safe code "login_required" at any status, or for a 403 carrying one of the five
        /// listed API codes. Those are exactly the codes TerminalAccessUserMessage maps.
        /// </summary>
        public bool IsTerminalAccessFailure {
            get {
                return String.Equals(
                    SafeCode,
                    "login_required",
                    StringComparison.Ordinal)
                    || (StatusCode == HttpStatusCode.Forbidden &&
                        (ApiCode == 40381 || ApiCode == 40350 || ApiCode == 40349 ||
                         ApiCode == 40394 || ApiCode == 40395));
            }
        }

        public bool IsEndpointUnavailable {
            get {
                return StatusCode == HttpStatusCode.NotFound
                    || StatusCode == HttpStatusCode.MethodNotAllowed;
            }
        }

        /// <summary>
        /// Null unless this is a terminal access failure. A 403 with a listed code gets that code's
        /// specific message, while "login_required" with any other code falls back to the generic
        /// message.
        /// </summary>
        public string AuthenticationRecoveryMessage {
            get {
                if (!IsTerminalAccessFailure) {
                    return null;
                }

                return TerminalAccessUserMessage(ApiCode) ?? "登录已失效，请重新扫码登录";
            }
        }

        internal static string TerminalAccessUserMessage(int apiCode) {
            switch (apiCode) {
            case 40381:
                return "当前终端权限已失效，请重新扫码登录";
            case 40350:
                return "当前终端尚未绑定门店，请重新扫码登录";
            case 40349:
                return "当前登录方式不适用于此终端，请重新扫码登录";
            case 40394:
                return "此终端的门店访问权限已撤销，请联系店主重新授权";
            case 40395:
                return "当前终端与门店不匹配，请核对门店后重新扫码";
            default:
                return null;
            }
        }

        /// <summary>
        /// Only the exact, case-sensitive strings "expired", "invalid" and "missing" survive. For
        /// example, "Expired" or " expired" becomes null.
        /// </summary>
        private static string NormalizeAuthenticationRejection(string value) {
            if (String.IsNullOrWhiteSpace(value)) {
                return null;
            }

            if (value != "expired" && value != "invalid" && value != "missing") {
                return null;
            }

            return value;
        }

        private bool HasTerminalAuthenticationRejection {
            get {
                return AuthenticationRejection == "expired"
                    || AuthenticationRejection == "invalid";
            }
        }
    }
}
