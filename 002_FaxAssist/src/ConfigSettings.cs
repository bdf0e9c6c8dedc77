/*
 * Reads settings from the application config on first access, caches them in static fields, and
 * falls back to a default when a setting is missing, empty or, for the integer settings, zero or
 * negative. Later calls return the cached value without touching the config again. Integer and
 * boolean settings go through Convert, so text that cannot be parsed throws out of the getter and
 * leaves the field unset, and the next access reads the setting again.
 */
using System;
using System.Configuration;
using System.Linq;

namespace FaxAssist
{
	public static class ConfigSettings
	{
		/// <summary>
		/// Zero marks "not loaded yet", which works because any zero or negative setting is
		/// replaced by a positive default before it is cached.
		/// </summary>
		private static int checkInterval = 0;
		private static string defaultMetadataTemplateEncoding = null;

		/// <summary>
		/// Nullable so that null can mean "not loaded yet", since false is a real setting value.
		/// </summary>
		private static bool? defaultMetadataTemplateEncodingIncludeByteOrderMark = null;

		private static int messageDownloadFailureMaxAttempts = 0;
		private static int messageDownloadFailureCoolOffPeriod = 0;

		public static int MessageDownloadFailureMaxAttempts
		{
			get
			{
				// Example: a setting of "-3" parses to -3, fails the second check and is cached as
				// 5.
				if (messageDownloadFailureMaxAttempts <= 0)
				{
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MessageDownloadFailureMaxAttempts"]))
					{
						messageDownloadFailureMaxAttempts = Convert.ToInt32(ConfigurationManager.AppSettings["MessageDownloadFailureMaxAttempts"]);
					}

					if (messageDownloadFailureMaxAttempts <= 0)
					{
						// If not specified, then default to 5 attempts.
						messageDownloadFailureMaxAttempts = 5;
					}
				}

				return messageDownloadFailureMaxAttempts;
			}
		}

		public static int MessageDownloadFailureCoolOffPeriod
		{
			get
			{
				if (messageDownloadFailureCoolOffPeriod <= 0)
				{
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MessageDownloadFailureCoolOffPeriod"]))
					{
						messageDownloadFailureCoolOffPeriod = Convert.ToInt32(ConfigurationManager.AppSettings["MessageDownloadFailureCoolOffPeriod"]);
					}

					if (messageDownloadFailureCoolOffPeriod <= 0)
					{
						// If not specified, then default to 5.
						messageDownloadFailureCoolOffPeriod = 5;
					}
				}

				return messageDownloadFailureCoolOffPeriod;
			}
		}

		/// <summary>
		/// Gets the check interval from App.Config settings.
		/// If not defined, it defaults to 60 seconds.
		/// </summary>
		public static int CheckInterval
		{
			get
			{
				if (checkInterval <= 0)
				{
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["CheckInterval"]))
					{
						checkInterval = Convert.ToInt32(ConfigurationManager.AppSettings["CheckInterval"]);
					}

					if (checkInterval <= 0)
					{
						// If not specified, then default to 1 minute.
						checkInterval = 60;
					}
				}

				return checkInterval;
			}
		}

		public static string DefaultMetadataTemplateEncoding
		{
			get
			{
				// An empty string counts as missing here, the same as null.
				if (string.IsNullOrEmpty(defaultMetadataTemplateEncoding))
				{
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DefaultMetadataTemplateEncoding"]))
					{
						// The name is returned as configured; nothing here checks it is a known
						// encoding.
						defaultMetadataTemplateEncoding = ConfigurationManager.AppSettings["DefaultMetadataTemplateEncoding"];
					}

					if (string.IsNullOrEmpty(defaultMetadataTemplateEncoding))
					{
						// If not specified, then default to UTF-8.
						defaultMetadataTemplateEncoding = "UTF-8";
					}
				}

				return defaultMetadataTemplateEncoding;
			}
		}

		public static bool DefaultMetadataTemplateEncodingIncludeByteOrderMark
		{
			get
			{
				if (defaultMetadataTemplateEncodingIncludeByteOrderMark == null)
				{
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DefaultMetadataTemplateEncodingIncludeByteOrderMark"]))
					{
						// Convert.ToBoolean accepts "true" or "false" in any case and throws
						// FormatException on other text.
						defaultMetadataTemplateEncodingIncludeByteOrderMark = Convert.ToBoolean(ConfigurationManager.AppSettings["DefaultMetadataTemplateEncodingIncludeByteOrderMark"]);
					}

					if (defaultMetadataTemplateEncodingIncludeByteOrderMark == null)
					{
						// If not specified, then default to true.
						defaultMetadataTemplateEncodingIncludeByteOrderMark = true;
					}
				}


				// Value cannot be null here because both branches above assign it.
				return defaultMetadataTemplateEncodingIncludeByteOrderMark.Value;
			}
		}
	}
}
