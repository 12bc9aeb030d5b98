/*
 * Builds relative request paths and query strings for the merchant terminal API from a set of base
 * paths. The constructor fills in defaults; the properties can be reassigned, and each builder
 * method reads them at call time. Numeric ids are checked and rendered with the invariant culture,
 * and text identifiers go through Uri.EscapeDataString. Print executor queries carry
 * executor_kind=windows_spooler and the device id.
 */
using System;
using System.Globalization;

namespace EvviRa.MerchantTerminal.Networking {
    public sealed class EndpointCatalog {
        public EndpointCatalog() {
            CreateDeviceLogin = "/v1/auth/merchant-device-login/sessions";
            PollDeviceLogin = "/v1/auth/merchant-device-login/poll";
            RefreshSession = "/v1/auth/refresh";
            RefreshAcknowledgement = "/v1/merchant/terminal/session/refresh-acknowledgement";
            OrderEvents = "/v1/merchant/order-events";
            MerchantOrders = "/v1/merchant/orders";
            TerminalActiveOrders = "/v1/merchant/terminal/orders/active";
            TerminalRecentOrders = "/v1/merchant/terminal/orders/recent";
            MerchantStatus = "/v1/merchants/me/status";
            BusinessHours = "/v1/merchants/me/business-hours";
            DisplayConfig = "/v1/merchant/display-config";
            PrintIntents = "/v1/merchant/print-intents";
            PrintAttempts = "/v1/merchant/print-attempts";
            MerchantUnknownPrintAttempts = "/v1/merchant/print-unknown-attempts";
        }

        public string CreateDeviceLogin { get; set; }
        public string PollDeviceLogin { get; set; }
        public string RefreshSession { get; set; }
        public string RefreshAcknowledgement { get; set; }
        public string OrderEvents { get; set; }
        public string MerchantOrders { get; set; }
        public string TerminalActiveOrders { get; set; }
        public string TerminalRecentOrders { get; set; }
        public string MerchantStatus { get; set; }
        public string BusinessHours { get; set; }
        public string DisplayConfig { get; set; }
        public string PrintIntents { get; set; }
        public string PrintAttempts { get; set; }
        public string MerchantUnknownPrintAttempts { get; set; }

        /// <summary>
        /// Accepts limits from 1 to 50, narrower than the 1 to 100 used by the other pages. With
        /// the defaults, limit 20 gives "/v1/merchant/print-unknown-attempts?limit=20".
        /// </summary>
        public string MerchantUnknownPrintAttemptPage(int limit) {
            if (limit < 1 || limit > 50) {
                throw new ArgumentOutOfRangeException("limit");
            }
            return MerchantUnknownPrintAttempts
                + "?limit=" + limit.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// PositiveId throws for a zero or negative attemptId before any path is built.
        /// </summary>
        public string MerchantUnknownPrintAttemptResolution(long attemptId) {
            return MerchantUnknownPrintAttempts + "/"
                + PositiveId(attemptId) + "/resolution";
        }

        public string PrintIntentPage(string deviceId, int limit) {
            return ExecutorPage(PrintIntents, deviceId, limit);
        }

        public string PrintAttemptRecoveryPage(string deviceId, int limit) {
            return ExecutorPage(PrintAttempts, deviceId, limit);
        }

        /// <summary>
        /// Unlike ExecutorPage, a null device id becomes an empty string instead of being rejected,
        /// and the id is not trimmed. Attempt 7 with device "abc" gives
        /// "/v1/merchant/print-attempts/7?executor_kind=windows_spooler&amp;device_id=abc".
        /// </summary>
        public string PrintAttemptStatus(long attemptId, string deviceId) {
            if (attemptId <= 0) {
                throw new ArgumentOutOfRangeException("attemptId");
            }
            return PrintAttempts + "/" + attemptId.ToString(CultureInfo.InvariantCulture)
                + "?executor_kind=windows_spooler&device_id="
                + Uri.EscapeDataString(deviceId ?? String.Empty);
        }

        public string PrintAttemptRecovery(long attemptId) {
            if (attemptId <= 0) {
                throw new ArgumentOutOfRangeException("attemptId");
            }
            return PrintAttempts + "/" + attemptId.ToString(CultureInfo.InvariantCulture)
                + "/recovery";
        }

        /// <summary>
        /// Intent 5 gives "/v1/merchant/print-intents/5/claim".
        /// </summary>
        public string PrintIntentClaim(long intentId) {
            return PrintIntent(intentId) + "/claim";
        }

        /// <summary>
        /// PrintAttempt nests the attempt under its intent, so intent 5 with attempt 9 gives
        /// "/v1/merchant/print-intents/5/attempts/9/output-started".
        /// </summary>
        public string PrintAttemptOutputStarted(long intentId, long attemptId) {
            return PrintAttempt(intentId, attemptId) + "/output-started";
        }

        public string PrintAttemptResult(long intentId, long attemptId) {
            return PrintAttempt(intentId, attemptId) + "/result";
        }

        public string PrintAttemptResolution(long intentId, long attemptId) {
            return PrintAttempt(intentId, attemptId) + "/resolution";
        }

        /// <summary>
        /// Built on OrderDetail, so a non-positive orderId throws here as well.
        /// </summary>
        public string ManualPrintIntent(long orderId) {
            return OrderDetail(orderId) + "/print-intents";
        }

        public string ManualCloudPrintIntent(long orderId) {
            return OrderDetail(orderId) + "/print-jobs";
        }

        /// <summary>
        /// Uses a fixed path instead of a catalog property, so reassigning the properties does not
        /// change it.
        /// </summary>
        public string ManualPrintRequest(long requestId, string deviceId) {
            if (requestId <= 0) {
                throw new ArgumentOutOfRangeException("requestId");
            }
            return "/v1/merchant/print-requests/"
                + requestId.ToString(CultureInfo.InvariantCulture)
                + "?executor_kind=windows_spooler&device_id="
                + Uri.EscapeDataString(deviceId ?? String.Empty);
        }

        /// <summary>
        /// A null afterId requests the first page with no after_id; 0 is accepted. For example,
        /// afterId 42 with limit 50 gives "/v1/merchant/order-events?after_id=42&amp;limit=50".
        /// </summary>
        public string EventPage(long? afterId, int limit) {
            if ((afterId.HasValue && afterId.Value < 0) || limit < 1 || limit > 100) {
                throw new ArgumentOutOfRangeException("Event page parameters are invalid.");
            }

            if (!afterId.HasValue) {
                return OrderEvents + "?limit="
                    + limit.ToString(CultureInfo.InvariantCulture);
            }

            return OrderEvents + "?after_id="
                + afterId.Value.ToString(CultureInfo.InvariantCulture)
                + "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same checks as EventPage, but limit comes first and after_id is appended. For example,
        /// afterId 42 with limit 50 gives "...orders/active?limit=50&amp;after_id=42".
        /// </summary>
        public string TerminalActiveOrderPage(long? afterId, int limit) {
            if ((afterId.HasValue && afterId.Value < 0) || limit < 1 || limit > 100) {
                throw new ArgumentOutOfRangeException("Terminal active order page parameters are invalid.");
            }
            string page = TerminalActiveOrders + "?limit="
                + limit.ToString(CultureInfo.InvariantCulture);
            if (!afterId.HasValue) {
                return page;
            }
            return page + "&after_id="
                + afterId.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The 160-character limit is checked before trimming, so surrounding whitespace counts
        /// toward it. The trimmed value is escaped, so "a b" becomes "a%20b".
        /// </summary>
        public string EventAck(string eventId) {
            if (String.IsNullOrWhiteSpace(eventId) || eventId.Length > 160) {
                throw new ArgumentException("Event identity is invalid.", "eventId");
            }
            return OrderEvents + "/" + Uri.EscapeDataString(eventId.Trim())
                + "/delivery-ack";
        }

        public string OrderDetail(long orderId) {
            return MerchantOrders + "/" + PositiveId(orderId);
        }

        public string OrderContacts(long orderId) {
            return OrderDetail(orderId) + "/contacts";
        }

        public string AttentionAck(long orderId) {
            return OrderDetail(orderId) + "/attention-ack";
        }

        public string AcceptOrder(long orderId) {
            return OrderDetail(orderId) + "/accept";
        }

        public string MarkOrderReady(long orderId) {
            return OrderDetail(orderId) + "/ready";
        }

        public string StartOrderPreparation(long orderId) {
            return OrderDetail(orderId) + "/preparing";
        }

        public string CompleteOrder(long orderId) {
            return OrderDetail(orderId) + "/complete";
        }

        /// <summary>
        /// Shared guard for every id segment; it renders with the invariant culture so no locale
        /// formatting is applied.
        /// </summary>
        private static string PositiveId(long value) {
            if (value <= 0) {
                throw new ArgumentOutOfRangeException("value");
            }
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private string PrintIntent(long intentId) {
            return PrintIntents + "/" + PositiveId(intentId);
        }

        private string PrintAttempt(long intentId, long attemptId) {
            return PrintIntent(intentId) + "/attempts/" + PositiveId(attemptId);
        }

        /// <summary>
        /// The 128-character device id limit applies to the untrimmed value, but the trimmed value
        /// is what gets escaped into the query.
        /// </summary>
        private static string ExecutorPage(
            string collection,
            string deviceId,
            int limit) {
            if (String.IsNullOrWhiteSpace(deviceId) || deviceId.Length > 128
                || limit < 1 || limit > 100) {
                throw new ArgumentOutOfRangeException(
                    "Print executor page parameters are invalid.");
            }
            return collection
                + "?executor_kind=windows_spooler&device_id="
                + Uri.EscapeDataString(deviceId.Trim())
                + "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
        }
    }
}
