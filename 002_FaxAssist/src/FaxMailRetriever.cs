/*
 * Helpers for fax mail retrieval: unlocking the Chilkat IMAP component with a fixed code, checking
 * attachment names against a pattern, and a cached MaxDaysToRetrieve setting. Messages go to the
 * log4net logger named "dfsc".
 */
using System;
using log4net;
using log4net.Config;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Chilkat;
using System.Configuration;

namespace FaxAssist
{
	internal class FaxMailRetriever
	{
		private static readonly string ckximap = "CHILKAT_UNLOCK_CODE_PLACEHOLDER";

		/// <summary>
		/// Matches "ct" plus seven digits anywhere in the name, so "CT1234567.tif" passes and
		/// "ct12345.tif" fails.
		/// </summary>
		private static readonly string regAtt = @"ct\d{7}";

		private static readonly ILog log = LogManager.GetLogger("dfsc");

		private static int maxDaysToRetrieve = 0;

		#region Internal properties and methods

		internal static string GetCkxImap
		{
			get
			{
				return ckximap;
			}
		}

		internal static void SetCkxImap(Chilkat.Imap imap)
		{
			imap.UnlockComponent(FaxMailRetriever.ckximap);
		}

		/// <summary>
		/// The name pattern is checked unless the StrictAttachment key is set to false; then every
		/// file name is accepted.
		/// </summary>
		internal static bool IsValidAttachment(string fileName)
		{
			bool strictAttachment;
			// The setting is read on each call. A missing or unparseable value fails TryParse and
			// keeps the check on, so only a parseable "false" turns it off.
			if (!bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["StrictAttachment"], out strictAttachment) || strictAttachment)
			{
				log.Info("Checking if attachment is valid.");
				if (!Regex.IsMatch(fileName, regAtt, RegexOptions.IgnoreCase))
				{
					log.Warn("Email does not contain an expected fax attachment.");
					return false;
				}
			}
			return true;
		}

		internal static int MaxDaysToRetrieve
		{
			get
			{
				// A configured "0" leaves the field at zero, so the setting is read again on every
				// access; negative values are cached as they are.
				if (maxDaysToRetrieve == 0)
				{
					try
					{
						// Null only when the key is absent; an empty value reaches Convert.ToInt32
						// and throws.
						if (System.Configuration.ConfigurationManager.AppSettings["MaxDaysToRetrieve"] == null)
						{
							maxDaysToRetrieve = 30;	// DEFAULT the value to 30
							log.WarnFormat("MaxDaysToRetrieve was not found in AppSettings, setting to default value of: {0}", maxDaysToRetrieve);
						}
						else
						{
							maxDaysToRetrieve = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MaxDaysToRetrieve"]);    // Retrieve setting from App.config
							log.InfoFormat("MaxDaysToRetrieve set to: {0}", maxDaysToRetrieve);
						}
					}
					catch
					{
						// Reached when the text is not a valid Int32, such as "abc" or
						// "99999999999".
						maxDaysToRetrieve = 30;    // DEFAULT the value to 30	    
						log.WarnFormat("MaxDaysToRetrieve threw an exception when attempting to convert to an integer value, setting to default value of: {0}", maxDaysToRetrieve);
					}
				}

				return maxDaysToRetrieve;
			}
		}
		#endregion
	}
}
