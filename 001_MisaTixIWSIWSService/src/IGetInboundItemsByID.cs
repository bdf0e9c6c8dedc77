/*
 * Contract for a client that retrieves inbound items by ID, either blocking for the response or
 * starting an asynchronous call whose result is raised as an event.
 */
using System;

namespace MisaTix.IWS.IWSService {
    public interface IGetInboundItemsByID : System.IDisposable {
        void Abort();

        void CancelAsync(object userState);

        string Url { get; set; }

        bool UseDefaultCredentials { get; set; }

        int Timeout { get; set; }

        GetInboundItemsByIDResponse GetInboundItemsByID(Authentication authentication, GetInboundItemsByIDRequest request);

        void GetInboundItemsByIDAsync(Authentication authentication, GetInboundItemsByIDRequest request);

        /// <summary>
        /// Same call with a caller-supplied userState object, the same kind of value CancelAsync
        /// accepts.
        /// </summary>
        void GetInboundItemsByIDAsync(Authentication authentication, GetInboundItemsByIDRequest request, object userState);

        event GetInboundItemsByIDCompletedEventHandler GetInboundItemsByIDCompleted;
    }
}
