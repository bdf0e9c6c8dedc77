/*
 * Contract for a client that asks a service to remove inbound items by ID, synchronously or
 * asynchronously, with a settable endpoint URL, timeout and default-credentials use.
 */
using System;

namespace MisaTix.IWS.IWSService {
    public interface IRemoveInboundItemsByID : System.IDisposable {
        void Abort();

        void CancelAsync(object userState);

        string Url { get; set; }

        bool UseDefaultCredentials { get; set; }

        int Timeout { get; set; }

        RemoveInboundItemsByIDResponse RemoveInboundItemsByID(Authentication authentication, RemoveInboundItemsByIDRequest request);

        void RemoveInboundItemsByIDAsync(Authentication authentication, RemoveInboundItemsByIDRequest request);

        void RemoveInboundItemsByIDAsync(Authentication authentication, RemoveInboundItemsByIDRequest request, object userState);

        /// <summary>
        /// The only way the void-returning asynchronous overloads hand back their result.
        /// </summary>
        event RemoveInboundItemsByIDCompletedEventHandler RemoveInboundItemsByIDCompleted;
    }
}
