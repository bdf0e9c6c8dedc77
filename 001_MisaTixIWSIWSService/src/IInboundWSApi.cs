using System;

namespace MisaTix.IWS.IWSService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void RemoveInboundItemsByIDCompletedEventHandler(object sender, RemoveInboundItemsByIDCompletedEventArgs e);

    public interface IInboundWS : System.IDisposable {
        void Abort();

        void CancelAsync(object userState);

        string Url { get; set; }

        bool UseDefaultCredentials { get; set; }

        int Timeout { get; set; }

        GetInboundItemListResponse GetInboundItemList(Authentication authentication, GetInboundItemListRequest request);

        void GetInboundItemListAsync(Authentication authentication, GetInboundItemListRequest request);

        void GetInboundItemListAsync(Authentication authentication, GetInboundItemListRequest request, object userState);

        event GetInboundItemListCompletedEventHandler GetInboundItemListCompleted;
        GetInboundItemsByIDResponse GetInboundItemsByID(Authentication authentication, GetInboundItemsByIDRequest request);

        void GetInboundItemsByIDAsync(Authentication authentication, GetInboundItemsByIDRequest request);

        void GetInboundItemsByIDAsync(Authentication authentication, GetInboundItemsByIDRequest request, object userState);

        event GetInboundItemsByIDCompletedEventHandler GetInboundItemsByIDCompleted;

        RemoveInboundItemsByIDResponse RemoveInboundItemsByID(Authentication authentication, RemoveInboundItemsByIDRequest request);

        void RemoveInboundItemsByIDAsync(Authentication authentication, RemoveInboundItemsByIDRequest request);

        void RemoveInboundItemsByIDAsync(Authentication authentication, RemoveInboundItemsByIDRequest request, object userState);

        event RemoveInboundItemsByIDCompletedEventHandler RemoveInboundItemsByIDCompleted;
    }
}
