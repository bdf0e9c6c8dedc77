// Stand-in for the ConfigSettings of the provider's sign-in service library: the settings the Manager reads or sets.
using System;
using System.Configuration;
using System.IO;

namespace AuthenticationService
{
    public static class ConfigSettings
    {
        /// <summary>Where the inbound web service is: app setting InboundWebServiceUrl, else the folder InboundStore beside the exe.</summary>
        public static string InboundWebServiceUrl => ConfigurationManager.AppSettings["InboundWebServiceUrl"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InboundStore");

        public static string PhaxioAccountSerialNumber { get; set; }

        public static bool IsPhaxioPro { get; set; }

        public static class ImapSettings
        {
            /// <summary>The name of the IMAP OAuth mailbox type, as MailboxList.xml stores it.</summary>
            public static string ImapOAuthDisplayName => "Imap OAuth";
        }
    }
}
