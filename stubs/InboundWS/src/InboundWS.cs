// Stand-in for InboundWS, the provider's inbound web service client. Instead of calling the provider it serves a
// folder store that Url names (a folder path or file:// URI): <store>/<user>/<id>.<ext> is a fax (any extension
// but .xml) and <id>.xml its payload; the user is the subject of the "Authorization: Bearer <token>" header,
// checked by the AuthenticationService stand-in. ContentType, BillingCode and Status come from the payload's
// messageType, billingCode and status elements (ContentType "fax" when absent).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using AuthenticationService;

namespace MisaTix.IWS.IWSService
{
    public class InboundWS : IInboundWS, IGetInboundItemList, IGetInboundItemsByID, IRemoveInboundItemsByID
    {
        private const int InvalidAccessToken = -486;
        private const int InvalidCredentials = 103;
        private const int ForwardingNotEnabled = 104;
        private const int ItemFailed = 105;

        public string Url { get; set; }

        public bool UseDefaultCredentials { get; set; }

        public int Timeout { get; set; } = 100000;

        public Dictionary<string, string> CustomHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public event GetInboundItemListCompletedEventHandler GetInboundItemListCompleted;

        public event GetInboundItemsByIDCompletedEventHandler GetInboundItemsByIDCompleted;

        public event RemoveInboundItemsByIDCompletedEventHandler RemoveInboundItemsByIDCompleted;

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

        public GetInboundItemsByIDResponse GetInboundItemsByID(Authentication authentication, GetInboundItemsByIDRequest request)
        {
            GetInboundItemsByIDExResponse response = GetInboundItemsByIDEx(authentication, new GetInboundItemsByIDExRequest { InboundItemIDs = request.InboundItemIDs });
            return new GetInboundItemsByIDResponse { Success = response.Success && response.FailureCount == 0, Messages = response.Messages };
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

        // Calls finish before they return, so the async forms raise their Completed event at once; nothing is left to cancel.
        public void GetInboundItemListAsync(Authentication authentication, GetInboundItemListRequest request)
        {
            GetInboundItemListAsync(authentication, request, null);
        }

        public void GetInboundItemListAsync(Authentication authentication, GetInboundItemListRequest request, object userState)
        {
            GetInboundItemListResponse result = null;
            Exception error = Call(() => result = GetInboundItemList(authentication, request));
            GetInboundItemListCompleted?.Invoke(this, new GetInboundItemListCompletedEventArgs(result, error, false, userState));
        }

        public void GetInboundItemsByIDAsync(Authentication authentication, GetInboundItemsByIDRequest request)
        {
            GetInboundItemsByIDAsync(authentication, request, null);
        }

        public void GetInboundItemsByIDAsync(Authentication authentication, GetInboundItemsByIDRequest request, object userState)
        {
            GetInboundItemsByIDResponse result = null;
            Exception error = Call(() => result = GetInboundItemsByID(authentication, request));
            GetInboundItemsByIDCompleted?.Invoke(this, new GetInboundItemsByIDCompletedEventArgs(result, error, false, userState));
        }

        public void RemoveInboundItemsByIDAsync(Authentication authentication, RemoveInboundItemsByIDRequest request)
        {
            RemoveInboundItemsByIDAsync(authentication, request, null);
        }

        public void RemoveInboundItemsByIDAsync(Authentication authentication, RemoveInboundItemsByIDRequest request, object userState)
        {
            RemoveInboundItemsByIDResponse result = null;
            Exception error = Call(() => result = RemoveInboundItemsByID(authentication, request));
            RemoveInboundItemsByIDCompleted?.Invoke(this, new RemoveInboundItemsByIDCompletedEventArgs(result, error, false, userState));
        }

        public void CancelAsync(object userState)
        {
        }

        public void Abort()
        {
        }

        public void Dispose()
        {
        }

        private static Exception Call(Action call)
        {
            try
            {
                call();
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>The store folder of the bearer token's user, or null with the error to answer. An unreachable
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
            string user = TokenSubject(token);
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
            if (!string.IsNullOrEmpty(authentication?.UserId) && !string.Equals(authentication.UserId, user, StringComparison.OrdinalIgnoreCase))
            {
                error = new WSError { ErrorCode = InvalidCredentials, ErrorDescription = "Invalid username or password: the access token belongs to another user" };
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

        /// <summary>The "sub" claim of a JWT, read without checking it (ValidateAccessToken checks it).</summary>
        private static string TokenSubject(string token)
        {
            string[] parts = (token ?? "").Split('.');
            if (parts.Length != 3)
                return null;
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
                Dictionary<string, object> claims = new JavaScriptSerializer().DeserializeObject(payload) as Dictionary<string, object>;
                object subject;
                return claims != null && claims.TryGetValue("sub", out subject) ? subject as string : null;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                return null;
            }
        }
    }
}
