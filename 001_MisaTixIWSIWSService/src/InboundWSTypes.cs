/*
 * Data contracts for an inbound web service, plus event-args wrappers for its asynchronous calls.
 * A list request returns item IDs. Those IDs feed the get-by-ID requests and the remove-by-ID
 * request. Every response carries a Success flag and an array of WSError messages. Only the
 * extended get response carries the documents themselves.
 */
using System;
using System.ComponentModel;

namespace MisaTix.IWS.IWSService {
    /// <summary>
    /// The caller's identity sent with each call; the access token itself travels in the Authorization header.
    /// </summary>
    public class Authentication {
        public string UserId { get; set; }
    }

    /// <summary>
    /// Pairs a numeric code with its text; each response's Messages array is made of these.
    /// </summary>
    public class WSError {
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class GetInboundItemListRequest {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxItems { get; set; }
        public bool ArchivedItems { get; set; }
    }

    /// <summary>
    /// InboundItemCount and InboundItemIDs are set independently; nothing here ties the count to
    /// the array's length.
    /// </summary>
    public class GetInboundItemListResponse {
        public bool Success { get; set; }
        public WSError[] Messages { get; set; }
        public int InboundItemCount { get; set; }
        public string[] InboundItemIDs { get; set; }
    }

    public class GetInboundItemsByIDRequest {
        public string[] InboundItemIDs { get; set; }
    }

    /// <summary>
    /// Unlike the Ex variant, this response carries only Success and Messages, with no items.
    /// </summary>
    public class GetInboundItemsByIDResponse {
        public bool Success { get; set; }
        public WSError[] Messages { get; set; }
    }

    public class GetInboundItemsByIDExRequest {
        public string[] InboundItemIDs { get; set; }
    }

    /// <summary>
    /// FailureCount and InboundItemCount are plain fields beside InboundItems; no relation between
    /// them is enforced here.
    /// </summary>
    public class GetInboundItemsByIDExResponse {
        public bool Success { get; set; }
        public WSError[] Messages { get; set; }
        public int FailureCount { get; set; }
        public int InboundItemCount { get; set; }
        public InboundItemEx[] InboundItems { get; set; }
    }

    public class InboundItemEx {
        public InboundItemDocumentEx Document { get; set; }
    }

    /// <summary>
    /// A document arrives in two forms: PayLoad as text and FileData as raw bytes, each with its
    /// own field.
    /// </summary>
    public class InboundItemDocumentEx {
        public string ContentType { get; set; }
        public string MessageID { get; set; }
        public string PayLoad { get; set; }
        public string BillingCode { get; set; }
        public string Status { get; set; }
        public byte[] FileData { get; set; }
        public string FileName { get; set; }
    }

    public class RemoveInboundItemsByIDRequest {
        public string[] InboundItemIDs { get; set; }
    }

    /// <summary>
    /// FailedItemIDs lists the IDs that were not removed, alongside the FailureCount.
    /// </summary>
    public class RemoveInboundItemsByIDResponse {
        public bool Success { get; set; }
        public WSError[] Messages { get; set; }
        public int FailureCount { get; set; }
        public string[] FailedItemIDs { get; set; }
    }

    public delegate void GetInboundItemListCompletedEventHandler(object sender, GetInboundItemListCompletedEventArgs e);

    public delegate void GetInboundItemsByIDCompletedEventHandler(object sender, GetInboundItemsByIDCompletedEventArgs e);

    /// <summary>
    /// Result is set once in the constructor and never changes. Its getter does not call
    /// RaiseExceptionIfNecessary. So Result can be read, possibly null, even when Error or
    /// Cancelled is set; check those first.
    /// </summary>
    public class GetInboundItemListCompletedEventArgs : AsyncCompletedEventArgs {
        public GetInboundItemListCompletedEventArgs(GetInboundItemListResponse result, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState) { Result = result; }
        public GetInboundItemListResponse Result { get; }
    }

    public class GetInboundItemsByIDCompletedEventArgs : AsyncCompletedEventArgs {
        public GetInboundItemsByIDCompletedEventArgs(GetInboundItemsByIDResponse result, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState) { Result = result; }
        public GetInboundItemsByIDResponse Result { get; }
    }

    public class RemoveInboundItemsByIDCompletedEventArgs : AsyncCompletedEventArgs {
        public RemoveInboundItemsByIDCompletedEventArgs(RemoveInboundItemsByIDResponse result, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState) { Result = result; }
        public RemoveInboundItemsByIDResponse Result { get; }
    }
}
