// Stand-in for InboundWS, the provider's inbound web service client. Instead of calling the provider it serves a
// folder store that Url names (a folder path or file:// URI): <store>/<user>/<id>.<ext> is a fax (any extension
// but .xml) and <id>.xml its payload; the user is Authentication.UserId, whose "Authorization: Bearer <token>"
// header the AuthenticationService stand-in checks. ContentType, BillingCode and Status come from the payload's
// messageType, billingCode and status elements (ContentType "fax" when absent).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using AuthenticationService;

namespace MisaTix.IWS.IWSService
{
    public class InboundWS : IGetInboundItemList
    {
        private const int InvalidAccessToken = -486;
        private const int ForwardingNotEnabled = 104;
        private const int ItemFailed = 105;

        public string Url { get; set; }

        /// <summary>
        /// UseDefaultCredentials and Timeout are only stored in this stub: no request is sent, so
        /// neither changes a call, whereas a web service client applies them to the requests it
        /// makes.
        /// </summary>
        public bool UseDefaultCredentials { get; set; }

        public int Timeout { get; set; } = 100000;

        public Dictionary<string, string> CustomHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public event GetInboundItemListCompletedEventHandler GetInboundItemListCompleted;

        public void AddCustomHeader(string name, string value)
        {
            CustomHeaders[name] = value;
        }

        /// <summary>The ids of the faxes whose file time lies between StartDate and EndDate, oldest first, at most MaxItems (when above 0).</summary>
        public GetInboundItemListResponse GetInboundItemList(Authentication authentication, GetInboundItemListRequest request)
        {
            WSError error;
            string folder = UserFolder(authentication, out error);
            if (folder == null)
                return new GetInboundItemListResponse { Success = false, Messages = new[] { error }, InboundItemIDs = new string[0] };
            string[] ids = FaxFiles(folder)
                .Where(file => file.LastWriteTime >= request.StartDate && file.LastWriteTime <= request.EndDate)
                .OrderBy(file => file.LastWriteTime)
                .Select(file => Path.GetFileNameWithoutExtension(file.Name))
                .Distinct()
                .Take(request.MaxItems > 0 ? request.MaxItems : int.MaxValue)
                .ToArray();
            return new GetInboundItemListResponse { Success = true, Messages = new WSError[0], InboundItemCount = ids.Length, InboundItemIDs = ids };
        }

        /// <summary>Each fax with its payload; an id not in the store counts in FailureCount with a message.</summary>
        public GetInboundItemsByIDExResponse GetInboundItemsByIDEx(Authentication authentication, GetInboundItemsByIDExRequest request)
        {
            WSError error;
            string folder = UserFolder(authentication, out error);
            if (folder == null)
                return new GetInboundItemsByIDExResponse { Success = false, Messages = new[] { error }, InboundItems = new InboundItemEx[0] };
            List<InboundItemEx> items = new List<InboundItemEx>();
            List<WSError> errors = new List<WSError>();
            foreach (string id in request.InboundItemIDs ?? new string[0])
            {
                FileInfo fax = FaxFiles(folder).FirstOrDefault(file => Path.GetFileNameWithoutExtension(file.Name) == id);
                if (fax == null)
                {
                    errors.Add(new WSError { ErrorCode = ItemFailed, ErrorDescription = "Inbound item not found: " + id });
                    continue;
                }
                string payloadFile = Path.Combine(folder, id + ".xml");
                string payload = File.Exists(payloadFile) ? File.ReadAllText(payloadFile) : "";
                XmlDocument fields = new XmlDocument();
                try
                {
                    fields.LoadXml(payload);
                }
                catch (XmlException)
                {
                    fields = null;
                }
                items.Add(new InboundItemEx
                {
                    Document = new InboundItemDocumentEx
                    {
                        ContentType = PayloadValue(fields, "messageType") ?? "fax",
                        MessageID = id,
                        PayLoad = payload,
                        BillingCode = PayloadValue(fields, "billingCode") ?? "",
                        Status = PayloadValue(fields, "status") ?? "",
                        FileData = File.ReadAllBytes(fax.FullName),
                        FileName = fax.Name
                    }
                });
            }
            return new GetInboundItemsByIDExResponse { Success = true, Messages = errors.ToArray(), FailureCount = errors.Count, InboundItemCount = items.Count, InboundItems = items.ToArray() };
        }

        /// <summary>Deletes every file of each id; an id with no file, or one that cannot be deleted, is reported in FailedItemIDs.</summary>
        public RemoveInboundItemsByIDResponse RemoveInboundItemsByID(Authentication authentication, RemoveInboundItemsByIDRequest request)
        {
            WSError error;
            string folder = UserFolder(authentication, out error);
            if (folder == null)
                return new RemoveInboundItemsByIDResponse { Success = false, Messages = new[] { error }, FailedItemIDs = new string[0] };
            List<string> failed = new List<string>();
            List<WSError> errors = new List<WSError>();
            foreach (string id in request.InboundItemIDs ?? new string[0])
            {
                FileInfo[] files = new DirectoryInfo(folder).GetFiles().Where(file => Path.GetFileNameWithoutExtension(file.Name) == id).ToArray();
                try
                {
                    if (files.Length == 0)
                        throw new FileNotFoundException("Inbound item not found: " + id);
                    foreach (FileInfo file in files)
                        file.Delete();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    failed.Add(id);
                    errors.Add(new WSError { ErrorCode = ItemFailed, ErrorDescription = ex.Message });
                }
            }
            return new RemoveInboundItemsByIDResponse { Success = true, Messages = errors.ToArray(), FailureCount = failed.Count, FailedItemIDs = failed.ToArray() };
        }

        // The call finishes before it returns, so the async form raises its Completed event at once; nothing is left to cancel.
        public void GetInboundItemListAsync(Authentication authentication, GetInboundItemListRequest request)
        {
            GetInboundItemListAsync(authentication, request, null);
        }

        public void GetInboundItemListAsync(Authentication authentication, GetInboundItemListRequest request, object userState)
        {
            GetInboundItemListResponse result = null;
            Exception error = null;
            try
            {
                result = GetInboundItemList(authentication, request);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            GetInboundItemListCompleted?.Invoke(this, new GetInboundItemListCompletedEventArgs(result, error, false, userState));
        }

        /// <summary>
        /// CancelAsync, Abort and Dispose do nothing in this stub, since every call has finished
        /// before it returns; a web service client would stop a pending request.
        /// </summary>
        public void CancelAsync(object userState)
        {
        }

        public void Abort()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>The store folder of the caller's user, or null with the error to answer. An unreachable
        /// store throws WebException, as a web service that cannot be reached does.</summary>
        private string UserFolder(Authentication authentication, out WSError error)
        {
            error = null;
            Uri uri;
            string store = Uri.TryCreate(Url ?? "", UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : Url;
            if (string.IsNullOrEmpty(store) || !Directory.Exists(store))
                throw new WebException("The inbound web service store cannot be reached: " + Url, WebExceptionStatus.ConnectFailure);

            string header;
            string token = CustomHeaders.TryGetValue("Authorization", out header) && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
            string user = authentication?.UserId;
            bool valid;
            try
            {
                valid = user != null && AuthenticationService.AuthenticationService.ValidateAccessToken(new UserAuthentication { Username = user, AccessToken = token }).Result;
            }
            catch (AuthenticationServiceException)
            {
                valid = false;
            }
            if (!valid)
            {
                error = new WSError { ErrorCode = InvalidAccessToken, ErrorDescription = "Invalid or expired access token" };
                return null;
            }
            string folder = Path.Combine(store, user);
            if (!Directory.Exists(folder))
            {
                error = new WSError { ErrorCode = ForwardingNotEnabled, ErrorDescription = "Inbound web service forwarding is not enabled for user " + user };
                return null;
            }
            return folder;
        }

        private static IEnumerable<FileInfo> FaxFiles(string folder)
        {
            return new DirectoryInfo(folder).GetFiles().Where(file => !file.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase));
        }

        private static string PayloadValue(XmlDocument payload, string element)
        {
            return payload?.GetElementsByTagName(element).Cast<XmlNode>().FirstOrDefault()?.InnerText;
        }
    }
}
