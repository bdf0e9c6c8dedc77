/*
 * Contract for a client that fetches an inbound item list from a service, either blocking until a
 * response returns or calling asynchronously with the outcome raised as an event.
 */
using System;

namespace MisaTix.IWS.IWSService {
    public interface IGetInboundItemList : System.IDisposable {
        void Abort();

        void CancelAsync(object userState);

        string Url { get; set; }

        bool UseDefaultCredentials { get; set; }

        int Timeout { get; set; }

        GetInboundItemListResponse GetInboundItemList(Authentication authentication, GetInboundItemListRequest request);

        /// <summary>
        /// Returns void, so the result arrives only through GetInboundItemListCompleted.
        /// </summary>
        void GetInboundItemListAsync(Authentication authentication, GetInboundItemListRequest request);

        void GetInboundItemListAsync(Authentication authentication, GetInboundItemListRequest request, object userState);

        event GetInboundItemListCompletedEventHandler GetInboundItemListCompleted;
    }
}
