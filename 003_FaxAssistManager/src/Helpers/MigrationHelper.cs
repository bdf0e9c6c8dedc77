/*
 * Moves two XML settings files, a metadata template and a mailbox list, from a fixed install
 * folder into the execution directory, upgrades the mailbox list in place, and then backs up the
 * source files. MigrateFiles drives the flow: it scans through IsFilesExist, copies each match,
 * passes the copied mailbox list to UpdateMailbox, and finally calls BackupFiles. UpdateMailbox
 * adds a missing AccountName to each entry and passes Password and AccessToken values through
 * FaxAssist.Util for re-encryption. The static file list is shared state that each scan replaces.
 * Every public step logs and swallows its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using log4net;
using System.Reflection;
using Cryptography = FaxAssist.Cryptography;

namespace FaxAssistManager.Helpers
{
    public class MigrationHelper
    {
        #region Variables

        /// <summary>
        /// Static, so every instance shares one list, and each call to IsFilesExist replaces it; a
        /// list returned earlier can differ from the field after a later scan.
        /// </summary>
        static List<string> fileList;
        private static readonly log4net.ILog log =
           log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Constructor
        public MigrationHelper()
        {

        }

        #endregion

        #region Public Methods
        
        /// <summary>
        /// Check files present
        /// </summary>
        /// <returns></returns>
        public List<string> IsFilesExist()
        {
            // Starting with a new empty list means a missing folder or a failed scan returns an
            // empty list rather than the result of an earlier scan.
            fileList = new List<string>();
            try
            {
                DirectoryInfo sourceDirectory = new DirectoryInfo(@"C:\Program Files (x86)\Concord Technologies\Dornerel FaxAssist");
                log.InfoFormat("Get configuration files from directory : {0}", sourceDirectory.FullName);
                if (sourceDirectory.Exists)
                {
                    // Only the top level of the folder is searched. The match is a
                    // case-insensitive substring test on the full path, so a name such as
                    // Old_MailboxList.xml.bak also matches.
                    fileList = Directory.GetFiles(sourceDirectory.FullName).Where(file => file.ToString().ToLower().Contains("metadatatemplate.xml") || file.ToString().ToLower().Contains("mailboxlist.xml")).ToList();
                }

            }
            catch (Exception ex)
            {
                log.Error("Error while getting the file list");
                log.Error("Error Details", ex);
            }
            return fileList;
        }


        /// <summary>
        /// Migration the files
        /// </summary>
        public void MigrateFiles()
        {
            // The source folder is scanned again here rather than reusing any list the caller
            // already holds.
            fileList = IsFilesExist();
            try
            {
                log.InfoFormat("Migrating the mailbox files.");
                // The execution directory path is joined straight to each file name below, so it
                // is the target folder for every copied file.
                DirectoryInfo destinationDirectory = new DirectoryInfo(Util.GetExecutionDirectory());
                if (fileList != null || fileList.Count > 0)
                {
                    foreach (var file in fileList)
                    {
                        //If file exist, get the file info and migrate the files
                        FileInfo fileInfo = new FileInfo(file);
                        var newFile = destinationDirectory.FullName + fileInfo.Name;
                        // The copy is skipped when source and target paths are identical, which
                        // avoids copying a file onto itself; an existing target is overwritten.
                        if (file != newFile)
                        {
                            File.Copy(file, newFile, true);
                        }
                        // Only the mailbox list copy is rewritten; the metadata template is copied
                        // unchanged.
                        if(newFile.ToString().ToLower().Contains("mailboxlist"))
                        {
                            UpdateMailbox(newFile);
                        }
                    }
                    // Runs once after every file has been copied, with isMigrated true, so
                    // BackupFiles moves the source-folder originals into the backup folder.
                    BackupFiles(true);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while migrating the files");
                log.Error("Error Details", ex);

            }
        }

        /// <summary>
        /// Update mailbox account name
        /// </summary>
        /// <param name="fileName"></param>
        void UpdateMailbox(string fileName)
        {
            try
            {

                log.InfoFormat("Updating the mailbox from {0}", fileName);
                XElement root = null;

                // The file is opened exclusively, read fully into memory and closed before the XML
                // is parsed. This releases the handle so the later Save to the same path can write
                // to it.
                using (FileStream fileStream = File.Open(fileName, System.IO.FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    using (MemoryStream memoryStrean = new MemoryStream())
                    {
                        fileStream.CopyTo(memoryStrean);
                        memoryStrean.Position = 0;

                        //Load document from memory stream
                        root = XElement.Load(memoryStrean);
                        fileStream.Close();
                    }

                }
                //Update account name if it doesn't exist
                if (root != null)
                {
                    // Each direct child of the root is treated as one mailbox entry and is updated
                    // on its own.
                    foreach (XElement element in root.Elements())
                    {
                        bool isUpdate;
                        // AccountName is added only when it is absent, so running the update again
                        // on an upgraded file adds no duplicates.
                        if (!element.Elements("AccountName").Any())
                        {
                            //Create the AccountName node in top of Username
                            log.InfoFormat("Updating account name based on Username");
                            // The three spellings are tried in order: username, then Username,
                            // then UserName. The first one found wins, and an entry with none of
                            // them gets an empty AccountName.
                            string strAccountName = string.Empty;
                            if (element.Elements("username").Any())
                            {
                                strAccountName = element.Element("username").Value.ToString();
                            }
                            else if (element.Elements("Username").Any())
                            {
                                strAccountName = element.Element("Username").Value.ToString();
                            }
                            else if (element.Elements("UserName").Any())
                            {
                                strAccountName = element.Element("UserName").Value.ToString();
                            }
                            XElement accountName = new XElement("AccountName", strAccountName);
                            // AddFirst places the new node ahead of every existing child of the
                            // entry.
                            element.AddFirst(accountName);

                        }

                        if (element.Elements("Password").Any() || element.Elements("password").Any())
                        {
                            // When an entry has both spellings, "Password" is chosen and only that
                            // element is converted.
                            string strKey = element.Elements("Password").Any() ? "Password" : "password";
                            log.DebugFormat("Migrating data from Old encryption logic to Logic for Key:{0}", strKey);
                            string encryptedDataNewLogic;
                            // The stored value is replaced only when the call returns true; on
                            // false, the element keeps its current text.
                            isUpdate = IsEncryptionLogicChanged(element.Element(strKey).Value, out encryptedDataNewLogic);
                            if (isUpdate)
                            {
                                element.Element(strKey).Value = encryptedDataNewLogic;
                            }
                            log.DebugFormat("Update encrypted data from old encryption logic to new encryption logic for key:{0} IsUpdate = {1} "
                                , "Password", isUpdate);
                        }
                        // AccessToken gets the same conditional re-encryption as the password, but
                        // only under this exact element name.
                        if (element.Elements("AccessToken").Any())
                        {

                            log.DebugFormat("Migrating data from Old encryption logic to Logic for Key:{0}", "AccessToken");
                            string encryptedDataNewLogic;
                            isUpdate = IsEncryptionLogicChanged(element.Element("AccessToken").Value, out encryptedDataNewLogic);
                            if (isUpdate)
                            {
                                element.Element("AccessToken").Value = encryptedDataNewLogic;
                            }
                            log.DebugFormat("Update encrypted data from old encryption logic to new encryption logic for key:{0} IsUpdate = {1} "
                               , "AccessToken", isUpdate);
                        }                        
                    }
                    //Save document to file
                    root.Save(fileName);

                }
            }
            catch (Exception ex)
            {
                // Because the document is saved only after every entry has been processed, an
                // exception during processing leaves the file on disk as it was.
                log.Error("Error while updating the account list");
                log.Error("Error Details", ex);
            }

        }

        /// <summary>
        /// Backup files
        /// </summary>
        /// <param name="isMigrated"></param>
        public void BackupFiles(bool isMigrated)
        {
            // The source folder is scanned again, so this method does not depend on a list from
            // MigrateFiles and can be called on its own.
            fileList = IsFilesExist();
            try
            {
                // The backup folder sits beneath the execution directory, the same directory that
                // MigrateFiles copies into.
                string sBackupFolder = Util.GetExecutionDirectory() + "settings.backup";
                log.InfoFormat("Updating the mailbox to backup folder {0}", sBackupFolder);

                // CreateDirectory is needed only on the first backup; after that the folder
                // already exists.
                if (!Directory.Exists(sBackupFolder))
                {
                    Directory.CreateDirectory(sBackupFolder);
                }
                if (fileList != null || fileList.Count > 0)
                {
                    foreach (var file in fileList)
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        DirectoryInfo backupFolder = new DirectoryInfo(sBackupFolder);
                        // Directory names are compared case-insensitively. A file is moved out
                        // unless this is a migration and the file already lives in the backup
                        // folder's parent, the execution directory; in that case it is copied, so
                        // the working file stays in place. For example, after a migration, a file
                        // in the install folder is moved into the backup folder and no longer
                        // matches on the next scan.
                        if (!isMigrated || fileInfo.DirectoryName.ToString().ToLower() != backupFolder.Parent.FullName.ToString().ToLower())
                        {
                            // A backup of an earlier run is replaced.
                            File.Delete(sBackupFolder + @"\" + fileInfo.Name + ".backup");
                            // File.Move fails when the target exists, which is why any earlier
                            // backup is deleted first.
                            File.Move(file, sBackupFolder + @"\" + fileInfo.Name + ".backup");
                        }
                        else
                        {
                            // Copying with overwrite keeps the file in place and replaces any
                            // earlier backup of the same name.
                            File.Copy(file, sBackupFolder + @"\" + fileInfo.Name + ".backup", true);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while back up the source files");
                log.Error("Error Details", ex);
            }
        }

        /// <summary>
        /// Update cryptography data
        /// </summary>
        internal void UpdateCryptography()
        {
            try
            {
                // Only the mailbox list in the execution directory is processed here; nothing is
                // copied from the install folder or backed up.
                string sFileName = Util.GetExecutionDirectory() + "MailboxList.xml";
                if (File.Exists(sFileName))
                {
                    log.InfoFormat("Updating the cryptography data in the file : {0}", sFileName);
                    // UpdateMailbox catches its own exceptions, so the catch below sees only
                    // failures from building the path or checking that the file exists.
                    UpdateMailbox(sFileName);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while updating the cryptography data");
                log.Error("Error Details", ex);
            }
        }

        /// <summary>
        /// Checks encrypted data encrypted using old logic, migrates the data to new encryption logic
        /// Case 1: encrypted using old logic and valid data, it returns true with new logic encrypted data in out parameter encryptedDataNewLogic
        /// Case 2: encrypted using new logic and valid data, it returns true with the given data in out parameter encryptedDataNewLogic
        /// Case 3: Not encrypted and valid data, it returns true when encrypted, with new logic encrypted data in out parameter encryptedDataNewLogic
        /// </summary>
        /// <param name="encryptedDataOldLogic">Encrypted data with old logic</param>
        /// <param name="encryptedDataNewLogic">Encrypted Data with new logic</param>
        /// <returns>True/False</returns>
        public bool IsEncryptionLogicChanged(string encryptedDataOldLogic, out string encryptedDataNewLogic)
        {
            // Everything is delegated to the shared routine, which both returns the flag and sets
            // the out value.
            return FaxAssist.Util.IsEncryptionLogicChanged(encryptedDataOldLogic, out encryptedDataNewLogic);
        }


        /// <summary>
        /// Driver method to check Cryptography and Decryption and Update to new Cryptography logic
        /// </summary>
        public void Driver_GetEncryptedDataUsingNewEncryptionLogic()
        {
            // Each assignment to encryptedData replaces the last one, so only the fixed string
            // reaches the conversion call; the returned flag and converted text are not kept.
            MigrationHelper migrationHelper = new MigrationHelper();

            string originalData = "password";
            string encryptedData = "";

            //Encryption Logic Testing
            encryptedData = Common.Encrypt_Obsolete(originalData);
            encryptedData = Cryptography.Encrypt_Obsolete(originalData, Common.CRYPTOGRAPHYKEY);
            encryptedData = "uSgf6vPU0xz3uB03j3qHEQ==";
            string encryptedDataNewLogic;
            migrationHelper.IsEncryptionLogicChanged(encryptedData, out encryptedDataNewLogic);

        }        

        #endregion

    }
}
