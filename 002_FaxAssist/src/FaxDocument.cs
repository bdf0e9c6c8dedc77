/*
 * Turns one received fax into an object that holds its file bytes, the file name it will be saved
 * under, and the fields read from its XML payload. It can also render those fields into a metadata
 * text from a template. Either constructor reads the payload through ExtractMetaData first and
 * then builds the file name from the filled fields. When the mailbox stores metadata files, it
 * also loads the template, which all instances share. The Metadata property fills in the template
 * on first read and keeps the result. Most string getters return a fixed fallback instead of null,
 * so the template filling and the file-name formatting never see null for those fields.
 */
using MisaTix.IWS.IWSService;
using log4net;
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace FaxAssist
{
    internal class FaxDocument
    {
        /// <summary>
        /// Matches the received-time token with an optional format after a colon.
        /// "%{ReceivedTime:yyyy-MM-dd}" captures "yyyy-MM-dd", while "%{ReceivedTime}" captures an
        /// empty group. The lazy ".*?" stops at the first closing brace, and the match ignores
        /// case.
        /// </summary>
        private static Regex receivedTimeRegex = new Regex(@"%{ReceivedTime\:?(?<receivedTimeDateFormat>.*?)}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Same shape as the received-time pattern, but for the completed-time token. Its group
        /// name must stay equal to completedTimeDateFormatGroupKey.
        /// </summary>
        private static Regex completedTimeRegex = new Regex(@"%{CompletedTime\:?(?<completedTimeDateFormat>.*?)}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The custom-field tokens are used as regex patterns in PopulateMetadataContents. A brace
        /// that does not form a quantifier is taken literally, so these match the text as written.
        /// </summary>
        private static string userField1Token = @"%{CustomField1}";
        private static string userField2Token = @"%{CustomField2}";
        private static string userField3Token = @"%{CustomField3}";
        private static string userField4Token = @"%{CustomField4}";
        private const string billingCodeToken = @"%{BillingCode}";
        private const string calledNumberToken = @"%{CalledNumber}";
        private const string callerNumberToken = @"%{CallerNumber}";
        private const string contentSubTypeToken = @"%{ContentSubType}";
        private const string contentTypeToken = @"%{ContentType}";
        private const string durationToken = @"%{Duration}";
        private const string fileNameToken = @"%{FileName}";
        private const string messageIDToken = @"%{MessageID}";
        private const string numPagesToken = @"%{NumPages}";
        private const string receivedTimeToken = @"%{ReceivedTime}";
        private const string remoteCSIDToken = @"%{RemoteCSID}";
        private const string resolutionToken = @"%{Resolution}";
        private const string speedToken = @"%{Speed}";
        private const string statusToken = @"%{Status}";
        /// <summary>
        /// File pattern for finding a template in the executable's directory. It matches any file
        /// whose name starts with "MetadataTemplate.", for example "MetadataTemplate.xml" or
        /// "MetadataTemplate.txt".
        /// </summary>
        private const string templateFileNameSearchPattern = @"MetadataTemplate.*";
        private const string timeZoneDisplayNameToken = @"%{TimeZoneDisplayName}";
        private const string timeZoneOffsetToken = @"%{TimeZoneOffset}";
        private const string timeZoneIdToken = @"%{TimeZoneId}";
        private const string timeZoneToken = @"%{TimeZone}";
        private const string userIdToken = @"%{UserID}";
        private const string currentPageToken = @"%{CurrentPage}";
        private const string splitDocumentToken = @"%{SplitDocument}";
        /// <summary>
        /// Group names looked up on the two time regexes. They must match the "(?&lt;...&gt;)"
        /// names in those patterns, or the format lookup never succeeds and the round-trip "o"
        /// format is always used.
        /// </summary>
        private const string receivedTimeDateFormatGroupKey = "receivedTimeDateFormat";
        private const string completedTimeDateFormatGroupKey = "completedTimeDateFormat";
        private static ILog log = LogManager.GetLogger(typeof(FaxDocument));
        /// <summary>
        /// Template text shared by all instances. It stays null until a mailbox with
        /// StoreMetadataFile builds a document, and then it is loaded once for the life of the
        /// process.
        /// </summary>
        internal static string templateContents = null;
        private static string templateFileExtension = null;
        private static string templateFileName = null;
        private string billingCode = null;
        private string calledNumber = null;
        private string callerNumber = null;
        private string contentSubType = null;
        private string contentType = null;
        /// <summary>
        /// The payload's receivedTime element is stored here as the completion time, after
        /// conversion to the mailbox's client time zone. receivedTime is derived from it.
        /// </summary>
        private DateTimeOffset completedTime;
        private byte[] documentFileData = null;
        private string documentFileName = null;
        private DocumentType documentType;
        private string duration = null;
        private string messageId = null;
        /// <summary>
        /// Filled-in template text. It is built lazily by the Metadata getter and then reused, so
        /// later field changes are not reflected.
        /// </summary>
        private string metadata = null;
        private string metadataFileName = null;
        private string numberOfPages = null;
        /// <summary>
        /// Flag that callers can set and read. Nothing in this class changes it after construction.
        /// </summary>
        private bool processed = false;
        private DateTimeOffset receivedTime;
        private string remoteCSID = null;
        private string resolution = null;
        private string speed = null;
        private string status = null;
        private bool storeMetadataFile = false;
        private string userId = null;
        private string clientTimeZoneId = null;
        private string clientTimeZoneDisplayName = null;
        private bool splitDocument = false;
        private string currentPage = null;
        private string userField1 = null;
        private string userField2 = null;
        private string userField3 = null;
        private string userField4 = null;

        /// <summary>
        /// Builds a document from a web-service inbound item. An unparsable payload is logged and
        /// skipped, which leaves every metadata field at its default: the getters then return "",
        /// "0" or "NA", and both times stay at default(DateTimeOffset).
        /// </summary>
        internal FaxDocument(MisaTix.IWS.IWSService.InboundItemEx inboundItem, Mailbox mailbox)
        {
            if (!String.IsNullOrEmpty(inboundItem.Document.PayLoad))
            {
                XmlDocument xmlDocument = new System.Xml.XmlDocument();

                try
                {
                    xmlDocument.LoadXml(inboundItem.Document.PayLoad);
                    log.Info("Payload retrieved!");
                }
                catch (Exception ex)
                {
                    log.Error("Error while retrieving the payload : ", ex);
                    // Setting the document to null is what tells the check below to skip metadata
                    // extraction. The constructor goes on, so the file data and name are still
                    // set.
                    xmlDocument = null;
                }

                if (xmlDocument != null)
                {
                    ExtractMetaData(xmlDocument, mailbox);
                }
            }

            // Billing code and status come from the item itself rather than the payload. They are
            // set before the file name is built, so a file format can use them.
            this.billingCode = inboundItem.Document.BillingCode;
            this.status = inboundItem.Document.Status;
            this.documentFileData = inboundItem.Document.FileData;

            if (mailbox.HasFileFormat)
            {
                string extension = Path.GetExtension(inboundItem.Document.FileName);
                // With a mailbox file format, the name is built from this document's already
                // extracted fields plus the original extension, then cleaned. For example, ".tif"
                // from the incoming name is kept on the formatted name. This must run after
                // ExtractMetaData, or the format would see empty fields.
                this.documentFileName = Util.CleanFileName(Util.GetFileFormatFromFaxDocument(this, mailbox.FileFormat) + extension);
            }
            else
            {
                this.documentFileName = inboundItem.Document.FileName;
            }

            // The template is loaded only once per process. The first document whose mailbox
            // stores metadata files triggers the load, and later documents reuse templateContents.
            if (mailbox.StoreMetadataFile && templateContents == null)
            {
                PopulateMetadataTemplate();
            }
        }

        /// <summary>
        /// Builds a document from an XML payload and a temporary file on disk. All four arguments
        /// are checked, and the temporary file must exist before anything is read. fileName
        /// supplies the stored name or its extension; the bytes come from tempFileName.
        /// </summary>
        internal FaxDocument(XmlDocument xmlDocument, string tempFileName, string fileName, Mailbox mailbox)
        {
            if (xmlDocument == null)
            {
                throw new ArgumentNullException("xmlDocument");
            }

            if (String.IsNullOrEmpty(tempFileName))
            {
                throw new ArgumentNullException("tempFileName");
            }

            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            if (mailbox == null)
            {
                throw new ArgumentNullException("mailbox");
            }

            if(!File.Exists(tempFileName))
            {
                throw new FileNotFoundException(tempFileName);
            }

            ExtractMetaData(xmlDocument, mailbox);

            // This path has no item to take billing code and status from, so both are empty
            // strings. A file format or template that uses them gets empty text.
            this.billingCode = "";        
            this.status = "";
            // The whole temporary file is loaded into memory. The file itself is not deleted or
            // changed here.
            this.documentFileData = File.ReadAllBytes(tempFileName);

            if (mailbox.HasFileFormat)
            {
                string extension = Path.GetExtension(fileName);
                this.documentFileName = Util.CleanFileName(Util.GetFormatFromFaxDocument(this, mailbox.FileFormat) + extension);
            }
            else
            {
                this.documentFileName = fileName;
            }

            // Same one-time template load as in the other constructor, and it shares the same
            // static state.
            if (mailbox.StoreMetadataFile && templateContents == null)
            {
                PopulateMetadataTemplate();
            }
        }

        private FaxDocument()
        {
        }

        /// <summary>
        /// Like most string getters here, this returns "" when the field was never set. That is why
        /// the template filling and file-name formatting can pass these values on without null
        /// checks.
        /// </summary>
        public string BillingCode
        {
            get
            {
                return this.billingCode ?? "";
            }
        }

        public string CalledNumber
        {
            get
            {
                return this.calledNumber ?? "";
            }
        }

        public string CallerNumber
        {
            get
            {
                return this.callerNumber ?? "";
            }
        }

        internal string ClientTimeZoneId
        {
            get
            {
                return this.clientTimeZoneId;
            }
        }

        /// <summary>
        /// Offset of the received time in "zzz" form, for example "+05:30" or "-08:00". It reflects
        /// the offset that the time-zone conversion in ExtractMetaData put on the value.
        /// </summary>
        public string ClientTimeZoneOffset
        {
            get
            {
                return this.receivedTime.ToString("zzz");
            }
        }

        public string ClientTimeZoneDisplayName
        {
            get
            {
                return this.clientTimeZoneDisplayName;
            }
        }

        public DateTimeOffset CompletedTime
        {
            get
            {
                return this.completedTime;
            }
        }

        public string ContentSubType
        {
            get
            {
                return this.contentSubType ?? "";
            }
        }

        public string ContentType
        {
            get
            {
                return this.contentType ?? "";
            }
        }

        /// <summary>
        /// "NA" is returned when the message id carried no page number, which means the document is
        /// not split.
        /// </summary>
        public string CurrentPage
        {
            get
            {
                return this.currentPage ?? "NA";
            }
        }

        /// <summary>
        /// Public setter, so callers can replace the file contents after construction. Metadata
        /// already built is not affected.
        /// </summary>
        public byte[] DocumentFileData
        {
            get
            {
                return this.documentFileData;
            }
            set
            {
                this.documentFileData = value;
            }
        }

        public string DocumentFileName
        {
            get
            {
                return this.documentFileName ?? "";
            }
        }

        public DocumentType DocumentType
        {
            get
            {
                return this.documentType;
            }
        }

        /// <summary>
        /// Defaults to "0", which matches a missing duration being taken as zero seconds when the
        /// received time is derived.
        /// </summary>
        public string Duration
        {
            get
            {
                return this.duration ?? "0";
            }
        }

        public string MessageId
        {
            get
            {
                return this.messageId ?? "";
            }
        }

        /// <summary>
        /// The first read fills the template and keeps the result. It relies on templateContents
        /// having been loaded, which the constructors do only when the mailbox stores metadata
        /// files.
        /// </summary>
        public string Metadata
        {
            get
            {
                if (this.metadata == null)
                {
                    PopulateMetadataContents();
                }

                return this.metadata ?? "";
            }
        }

        /// <summary>
        /// Pairs the metadata file with the document by name. For example, "fax_17.pdf" with
        /// template extension ".xml" gives "fax_17.xml". The result is cached on first read.
        /// </summary>
        public string MetadataFileName
        {
            get
            {
                if (this.metadataFileName == null)
                {
                    this.metadataFileName = Path.GetFileNameWithoutExtension(this.documentFileName) + templateFileExtension;
                }

                return this.metadataFileName ?? "";
            }
        }

        public string NumberOfPages
        {
            get
            {
                return this.numberOfPages ?? "0";
            }
        }

        public bool Processed
        {
            get
            {
                return this.processed;
            }
            set
            {
                this.processed = value;
            }
        }

        public DateTimeOffset ReceivedTime
        {
            get
            {
                return this.receivedTime;
            }
        }

        public string RemoteCSID
        {
            get
            {
                return this.remoteCSID ?? "";
            }
        }

        public string Resolution
        {
            get
            {
                return this.resolution ?? "";
            }
        }

        public string Speed
        {
            get
            {
                return this.speed ?? "";
            }
        }

        public bool SplitDocument
        {
            get
            {
                return this.splitDocument;
            }
        }

        public string Status
        {
            get
            {
                return this.status ?? "";
            }
        }

        public bool StoreMetadataFile
        {
            get
            {
                return this.storeMetadataFile;
            }
        }

        public string UserId
        {
            get
            {
                return this.userId ?? "";
            }
        }


        public string UserField1
        {
            get
            {
                return this.userField1 ?? "";
            }
        }

        public string UserField2
        {
            get
            {
                return this.userField2 ?? "";
            }
        }

        public string UserField3
        {
            get
            {
                return this.userField3 ?? "";
            }
        }

        public string UserField4
        {
            get
            {
                return this.userField4 ?? "";
            }
        }
        /// <summary>
        /// Built-in template used when no single template file is found. Each "%{...}" token is one
        /// that PopulateMetadataContents replaces. The account element stays empty, and the
        /// attachment count is fixed at 1.
        /// </summary>
        private static string PopulateDefaultTemplate()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<?xml version=\"1.0\" ?>");
            stringBuilder.AppendLine("<faxdetails>");
            stringBuilder.AppendLine("\t<messageId>%{MessageID}</messageId>");
            stringBuilder.AppendLine("\t<messageType>%{ContentType}</messageType>");
            stringBuilder.AppendLine("\t<contenttype>%{ContentSubType}</contenttype>");
            stringBuilder.AppendLine("\t<attachmentName>%{FileName}</attachmentName>");
            stringBuilder.AppendLine("\t<account></account>");
            stringBuilder.AppendLine("\t<senderCSID>%{RemoteCSID}</senderCSID>");
            stringBuilder.AppendLine("\t<callerNumber>%{CallerNumber}</callerNumber>");
            stringBuilder.AppendLine("\t<calledNumber>%{CalledNumber}</calledNumber>");
            stringBuilder.AppendLine("\t<userId>%{UserID}</userId>");
            stringBuilder.AppendLine("\t<receivedTime>%{ReceivedTime}</receivedTime>");
            stringBuilder.AppendLine("\t<timeZoneId>%{TimeZoneId}</timeZoneId>");
            stringBuilder.AppendLine("\t<timeZoneDisplayName>%{TimeZoneDisplayName}</timeZoneDisplayName>");
            stringBuilder.AppendLine("\t<timeZoneOffset>%{TimeZoneOffset}</timeZoneOffset>");
            stringBuilder.AppendLine("\t<numPages>%{NumPages}</numPages>");
            stringBuilder.AppendLine("\t<duration>%{Duration}</duration>");
            stringBuilder.AppendLine("\t<resolution>%{Resolution}</resolution>");
            stringBuilder.AppendLine("\t<speed>%{Speed}</speed>");
            stringBuilder.AppendLine("\t<status>%{Status}</status>");
            stringBuilder.AppendLine("\t<CustomField1>%{CustomField1}</CustomField1>");
            stringBuilder.AppendLine("\t<CustomField2>%{CustomField2}</CustomField2>");
            stringBuilder.AppendLine("\t<CustomField3>%{CustomField3}</CustomField3>");
            stringBuilder.AppendLine("\t<CustomField4>%{CustomField4}</CustomField4>");
            stringBuilder.AppendLine("\t<attachmentCount>1</attachmentCount>");
            stringBuilder.AppendLine("\t<attachments>");
            stringBuilder.AppendLine("\t\t<attachmentName1>%{FileName}</attachmentName1>");
            stringBuilder.AppendLine("\t</attachments>");
            stringBuilder.AppendLine("</faxdetails>");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Picks the template in one of three cases. No matching file: the built-in template is
        /// used and written to disk. Several files: the built-in template is used but not written.
        /// Exactly one file: that file is read. The name and extension are recorded in every case,
        /// so MetadataFileName can reuse the extension.
        /// </summary>
        private static void PopulateMetadataTemplate()
        {
            string execDir = Util.GetExecutionDirectory();
            log.DebugFormat("Searching for {0} file in: {1}", templateFileNameSearchPattern, execDir);
            var templateFiles = Directory.GetFiles(execDir, templateFileNameSearchPattern, SearchOption.TopDirectoryOnly);

            // Writing the default out means a later search in the same directory finds exactly one
            // template file.
            if (templateFiles.Length < 1)
            {
                log.Warn("MetadataTemplate was not located, using internal default template");
                templateFileName = "MetadataTemplate.xml";
                log.DebugFormat("Setting template file: {0}", templateFileName);
                templateFileExtension = ".xml";
                log.DebugFormat("Setting template extension: {0}", templateFileExtension);
                templateContents = PopulateDefaultTemplate();
                File.WriteAllText(execDir + templateFileName, templateContents);
                return;
            }
            else if (templateFiles.Length > 1)
            {
                // With several candidates, none is chosen. Each file found is logged so the extra
                // files can be removed.
                log.Warn("More than one file with the name MetadataTeamplate was found, template will be skipped and will use internal default template instead. Please ensure only one file starts with the name MetadataTemplate.");

                foreach (var file in templateFiles)
                {
                    log.WarnFormat("MetadataTemplate file found: {0}", file);
                }

                templateFileName = "MetadataTemplate.xml";
                log.DebugFormat("Setting template file: {0}", templateFileName);
                templateFileExtension = ".xml";
                log.DebugFormat("Setting template extension: {0}", templateFileExtension);
                templateContents = PopulateDefaultTemplate();
                return;
            }

            // GetFiles returns full paths, so the stored name is a full path here, unlike the bare
            // name in the two default cases.
            templateFileName = templateFiles[0];
            log.DebugFormat("Setting template file: {0}", templateFileName);
            templateFileExtension = Path.GetExtension(templateFileName);
            log.DebugFormat("Setting template extension: {0}", templateFileExtension);
            templateContents = File.ReadAllText(templateFileName);
        }

        /// <summary>
        /// Fills the template by replacing tokens in a fixed order. The plain tokens match
        /// case-insensitively, and every occurrence of a token gets the same value. Tokens missing
        /// from the template are simply not inserted.
        /// </summary>
        private void PopulateMetadataContents()
        {
            this.metadata = templateContents;

            this.metadata = Regex.Replace(this.metadata, billingCodeToken, this.BillingCode, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, calledNumberToken, this.CalledNumber, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, callerNumberToken, this.CallerNumber, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, contentSubTypeToken, this.ContentSubType, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, contentTypeToken, this.ContentType, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, durationToken, this.Duration, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, fileNameToken, this.DocumentFileName, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, messageIDToken, this.MessageId, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, numPagesToken, this.NumberOfPages, RegexOptions.IgnoreCase);

            // Only the first received-time token's format is read, but the single Replace below
            // rewrites every occurrence with that one string. With no format, or an empty one, the
            // value uses "o", for example "2020-01-02T10:03:00.0000000+01:00".
            string receivedTime = this.ReceivedTime.ToString("o");
            Group receivedTimeDateFormat = receivedTimeRegex.Match(this.metadata).Groups[receivedTimeDateFormatGroupKey];
            if (receivedTimeDateFormat.Success && !String.IsNullOrEmpty(receivedTimeDateFormat.Value))
            {
                receivedTime = this.ReceivedTime.ToString(receivedTimeDateFormat.Value);
            }
            // Because the regex includes the optional format, the whole token such as
            // "%{ReceivedTime:HH:mm}" is replaced, not just its name.
            this.metadata = receivedTimeRegex.Replace(this.metadata, receivedTime);

            // The completed time follows the same rules: the first token's format applies to all
            // occurrences, with "o" as the fallback.
            string completedTime = this.CompletedTime.ToString("o");
            Group completedTimeDateFormat = completedTimeRegex.Match(this.metadata).Groups[completedTimeDateFormatGroupKey];
            if (completedTimeDateFormat.Success && !String.IsNullOrEmpty(completedTimeDateFormat.Value))
            {
                completedTime = this.CompletedTime.ToString(completedTimeDateFormat.Value);
            }
            this.metadata = completedTimeRegex.Replace(this.metadata, completedTime);

            // Both "%{TimeZone}" and "%{TimeZoneOffset}" give the same offset text. The closing
            // brace in each token keeps the shorter one from matching inside the longer.
            this.metadata = Regex.Replace(this.metadata, timeZoneToken, this.ClientTimeZoneOffset, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, timeZoneOffsetToken, this.ClientTimeZoneOffset, RegexOptions.IgnoreCase);
            // The display name and the sender CSID are XML-escaped, so characters such as "&" or
            // "<" become entities. The other values are inserted as they are.
            this.metadata = Regex.Replace(this.metadata, timeZoneDisplayNameToken, SecurityElement.Escape(this.ClientTimeZoneDisplayName), RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, timeZoneIdToken, this.ClientTimeZoneId, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, remoteCSIDToken, SecurityElement.Escape(this.RemoteCSID), RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, resolutionToken, this.Resolution, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, speedToken, this.Speed, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, userField1Token, this.UserField1, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, userField2Token, this.UserField2, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, userField3Token, this.UserField3, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, userField4Token, this.UserField4, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, statusToken, this.Status, RegexOptions.IgnoreCase);
            this.metadata = Regex.Replace(this.metadata, userIdToken, this.UserId, RegexOptions.IgnoreCase);

            this.metadata = Regex.Replace(this.metadata, currentPageToken, this.CurrentPage, RegexOptions.IgnoreCase);
            // Written in lowercase as "true" or "false", for example to suit XML boolean text.
            this.metadata = Regex.Replace(this.metadata, splitDocumentToken, SplitDocument.ToString().ToLower(), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Copies payload elements into fields. Some names differ from the fields: "contenttype"
        /// fills contentSubType, "messageType" fills contentType, and "senderCSID" fills
        /// remoteCSID. It also takes the time zone and store flag from the mailbox, and it detects
        /// split documents from the message id.
        /// </summary>
        private void ExtractMetaData(XmlDocument payload, Mailbox mailbox)
        {
            this.calledNumber = Util.GetXmlValue("calledNumber", payload);
            this.callerNumber = Util.GetXmlValue("callerNumber", payload);
            this.contentSubType = Util.GetXmlValue("contenttype", payload);
            this.contentType = Util.GetXmlValue("messageType", payload);       
            this.duration = Util.GetXmlValue("duration", payload);
            this.messageId = Util.GetXmlValue("messageId", payload);
            this.numberOfPages = Util.GetXmlValue("numPages", payload);
            this.remoteCSID = Util.GetXmlValue("senderCSID", payload);
            this.resolution = Util.GetXmlValue("resolution", payload);
            this.speed = Util.GetXmlValue("speed", payload);
            this.userId = Util.GetXmlValue("userId", payload);
            
            this.userField1 = Util.GetXmlValue("UserField1", payload);
            this.userField2 = Util.GetXmlValue("UserField2", payload);
            this.userField3 = Util.GetXmlValue("UserField3", payload);
            this.userField4 = Util.GetXmlValue("UserField4", payload);
            
            // The payload's receivedTime element is read as the moment the fax finished. It is
            // converted into the mailbox's client time zone before the start time is derived from
            // it.
            this.completedTime = Util.ConvertToClientTimeZone(mailbox.ClientTimeZoneId, Convert.ToDateTime(Util.GetXmlValue("receivedTime", payload)));
            // The start time is the completion time minus the duration in seconds. For example,
            // 10:05:00 with duration "120" gives 10:03:00. A null duration converts to 0, and a
            // non-numeric one throws FormatException out of the constructor.
            this.receivedTime = this.completedTime.AddSeconds(-Convert.ToInt32(duration));
            // The document type is decided from the payload's "contenttype" value. It is set only
            // when the payload was parsed.
            this.documentType = Util.ConvertToDocumentType(this.contentSubType);
            this.clientTimeZoneId = mailbox.ClientTimeZoneId;
            this.clientTimeZoneDisplayName = mailbox.ClientTimeZoneDisplayName;
            this.storeMetadataFile = mailbox.StoreMetadataFile;

            // A message id that carries a page number marks a split document; a missing one is
            // taken as empty. The parse drops leading zeros, so "007" becomes "7", and a value
            // above 32767 throws OverflowException.
            Group pageNumber = Util.inboundMessageIdRegex.Match(MessageId).Groups["currentPage"];
            // When the message id has no page group, currentPage stays null and CurrentPage
            // reports "NA".
            splitDocument = pageNumber.Success;
            if (splitDocument)
            {
                currentPage = Convert.ToInt16(pageNumber.Value).ToString();
            }
        }
    }
}
