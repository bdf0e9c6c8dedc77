/*
 * Lets the user keep a list of storage folders in one semicolon-separated SelectedPath string,
 * shown as the first folder plus a "+N" count of the rest. Browsing sets a single folder. The list
 * button splits SelectedPath into FolderDetailList and opens FolderListWindow with this control as
 * its DataContext, so that window's grid runs the add, edit and delete commands against the list.
 * After the window call returns, ProcessGirdViewFolderPaths joins the list back into SelectedPath.
 * The static internalSettingOfSelectedPath flag stops OnSelectedPathChanged from recomputing the
 * display during that rebuild; at other times every change to SelectedPath rederives
 * PrimaryStoragePath and AdditionalFolderPathContent.
 */
using FaxAssistManager.Helpers;
using FaxAssistManager.Models;
using FaxAssistManager.Views;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls;

namespace FaxAssistManager.UserControls
{
    /// <summary>
    /// Interaction logic for FolderBrowseControl.xaml
    /// </summary>
    public partial class FolderBrowseControl : UserControl, INotifyPropertyChanged
    {
        #region Global Declarations
        private static ILog log = LogManager.GetLogger(typeof(FolderBrowseControl));
        /// <summary>
        /// Working copy of the folders that the list window edits; it reaches SelectedPath only
        /// when ProcessGirdViewFolderPaths runs.
        /// </summary>
        private ObservableCollection<FolderDetail> folderDetailList;
        private string additionalFolderPathContent = string.Empty;
        /// <summary>
        /// Static, so it is shared by every instance of this control, not just the one being
        /// rebuilt.
        /// </summary>
        private static bool internalSettingOfSelectedPath = false;
        /// <summary>
        /// Format for the extra-folder badge; with three folders the count is 3 - 1 = 2, giving
        /// "+2".
        /// </summary>
        private const string additionalLocationStringContent = "+{0}";
        #endregion

        #region Constructor
        public FolderBrowseControl()
        {
            InitializeComponent();
            log.Info("Initializing the commands");
            // These commands are reached by the list window through its DataContext, which
            // FolderListButton_Click sets to this control.
            DeleteCommand = new DelegateCommand(new Action<object>(RaiseDeleteCommand));
            AddRecordCommand = new DelegateCommand(new Action<object>(RaiseAddRecordCommand));
            EditCommand = new DelegateCommand(new Action<object>(RaiseEditCommand));
            CloseCommand = new DelegateCommand(ExecuteCloseCommand);
        }
        #endregion

        #region Dependency Property
        /// <summary>
        /// Holds every folder, each followed by ";", such as "C:\A;C:\B;". The callback derives the
        /// primary path and the badge from it.
        /// </summary>
        public static readonly DependencyProperty SelectedPathProperty = DependencyProperty.Register("SelectedPath", typeof(string), typeof(FolderBrowseControl), new PropertyMetadata(string.Empty, OnSelectedPathChanged));
        public string SelectedPath
        {
            get { return (string)GetValue(SelectedPathProperty); }
            set
            {
                SetValue(SelectedPathProperty, value);
            }
        }

        /// <summary>
        /// Has no callback of its own; it is only written from OnSelectedPathChanged or
        /// ProcessGirdViewFolderPaths.
        /// </summary>
        public static readonly DependencyProperty PrimaryStoragePathProperty = DependencyProperty.Register("PrimaryStoragePath", typeof(string), typeof(FolderBrowseControl), new PropertyMetadata(string.Empty));
        public string PrimaryStoragePath
        {
            get { return (string)GetValue(PrimaryStoragePathProperty); }
            set
            {
                SetValue(PrimaryStoragePathProperty, value);
            }
        }

        /// <summary>
        /// A plain CLR property, so it raises PropertyChanged itself for bindings in the list
        /// window.
        /// </summary>
        public ObservableCollection<FolderDetail> FolderDetailList
        {
            get { return folderDetailList; }
            set
            {
                folderDetailList = value;
                OnPropertyChanged("FolderDetailList");
            }
        }

        public string AdditionalFolderPathContent
        {
            get { return additionalFolderPathContent; }
            set
            {
                additionalFolderPathContent = value;
                OnPropertyChanged("AdditionalFolderPathContent");
            }
        }

        /// <summary>
        /// Assigned by whoever hosts the list window; ExecuteCloseCommand invokes it.
        /// </summary>
        public Action CloseWindow { get; set; }

        public DelegateCommand CloseCommand { get; set; }

        public DelegateCommand DeleteCommand { get; set; }

        public DelegateCommand AddRecordCommand { get; set; }

        public DelegateCommand EditCommand { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Event on click of Browse button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            log.Debug("Entering click action for BrowseButton");
            try
            {
                log.Info("Opening the Folder dialog");
                CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    log.Info($"The selected location {dialog.FileName} will be configured as storage location for this account");
                    // Replaces the whole list with the one chosen folder. Each of the two
                    // assignments fires OnSelectedPathChanged, and both yield one primary path and
                    // an empty badge.
                    SelectedPath = dialog.FileName;
                    SelectedPath += ";";
                }

            }
            catch (Exception ex)
            {
                log.Error("Error while browing new storage location");
                log.Error("Error Details", ex);
            }
            log.Debug("Exiting click action for BrowseButton");
        }

        /// <summary>
        /// Event on click of folder list button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FolderListButton_Click(object sender, RoutedEventArgs e)
        {
            log.Debug("Entering click action for FolderListButton");
            try
            {
                // Rebuilt from SelectedPath on every open, so edits from an earlier visit that
                // were not written back are dropped.
                FolderDetailList = new ObservableCollection<FolderDetail>();
                string[] folderPaths = SelectedPath.Split(';');
                foreach (string folderPath in folderPaths)
                {
                    // Skips the empty piece after the trailing ";", so "C:\A;C:\B;" gives two
                    // entries, not three.
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        FolderDetailList.Add(new FolderDetail { PathName = folderPath });
                    }
                }
                log.Info("Opening the Storage Location List Window");
                FolderListWindow folderListWindow = new FolderListWindow();
                folderListWindow.Owner = Application.Current.MainWindow;
                // The window binds to FolderDetailList and the commands of this control.
                folderListWindow.DataContext = this;
                folderListWindow.ShowDialogWindow(false);
                // Writes the edited list back to SelectedPath once ShowDialogWindow has returned.
                ProcessGirdViewFolderPaths();
            }
            catch (Exception ex)
            {
                log.Error("Error while opening the storage location list window");
                log.Error("Error Details", ex);
            }
            log.Debug("Exiting click action for folder list button");
        }

        /// <summary>
        /// Delete Command
        /// </summary>
        /// <param name="obj"></param>
        public void RaiseDeleteCommand(object obj)
        {
            log.Debug("Entering into Delete Command");
            try
            {
                // The command parameter is expected to be the grid row itself; any other value is
                // ignored.
                if (obj != null && obj is GridViewRow)
                {
                    GridViewRow gridViewRow = obj as GridViewRow;
                    if (gridViewRow.DataContext is FolderDetail folderDetail)
                    {
                        // Finds the entry by reference, so it removes the exact item shown in the
                        // row, even when another entry has the same text.
                        FolderDetail folder = FolderDetailList.Where(x => x == (gridViewRow.DataContext as FolderDetail)).FirstOrDefault();
                        log.Info($"Removing {folder.PathName} from storage location list for this account");
                        FolderDetailList.Remove(folder);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while deleting the storage location");
                log.Error("Error Details", ex);
            }
            log.Debug("Exiting Delete Command");
        }

        /// <summary>
        /// Add Command
        /// </summary>
        /// <param name="obj"></param>
        public void RaiseAddRecordCommand(object obj)
        {
            log.Debug("Entering into AddRecord Command");
            try
            {
                CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    string normalizedSelectedPath = dialog.FileName;
                    string normalizedPath = NormalizePath(normalizedSelectedPath);
                    // When no list exists yet, nothing can clash, so the folder is added without
                    // the duplicate check.
                    if (FolderDetailList == null)
                    {
                        FolderDetailList = new ObservableCollection<FolderDetail>();
                        FolderDetailList.Add(new FolderDetail { PathName = normalizedSelectedPath });
                    }
                    else
                    {
                        // Compares normalized forms, so "c:\docs\" matches a stored "C:\Docs". The
                        // stored value is still the path exactly as the dialog returned it.
                        FolderDetail folderDetail = FolderDetailList.Where(x => NormalizePath(x.PathName) == normalizedPath).FirstOrDefault();
                        if (folderDetail != null)
                        {
                            log.Info($"The newly selected storage location {folderDetail.PathName} is already configured for this account");
                            Messages.ShowInformationMessage("The storage location already exists", false);
                        }
                        else
                        {
                            FolderDetailList.Add(new FolderDetail { PathName = normalizedSelectedPath });
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                log.Error("Error while adding new storage location");
                log.Error("Error Details", ex);
            }
            log.Debug("Exiting AddRecord Command");
        }

        /// <summary>
        /// Edit Command
        /// </summary>
        /// <param name="obj"></param>
        public void RaiseEditCommand(object obj)
        {
            log.Debug("Entering into Edit Command");
            try
            {
                if (obj != null && obj is GridViewRow)
                {
                    GridViewRow gridViewRow = obj as GridViewRow;
                    if (gridViewRow.DataContext is FolderDetail folderDetail)
                    {
                        FolderDetail folder = FolderDetailList.Where(x => x == (gridViewRow.DataContext as FolderDetail)).FirstOrDefault();
                        CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                        dialog.IsFolderPicker = true;
                        if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                        {
                            string selectedPath = dialog.FileName;
                            string normalizedPath = NormalizePath(selectedPath);
                            FolderDetail folderDtl = FolderDetailList.Where(x => NormalizePath(x.PathName) == normalizedPath).FirstOrDefault();
                            // Any entry counts as a match here, including the row being edited.
                            // With a single entry the check is skipped and the path is simply
                            // replaced.
                            if (folderDtl != null && FolderDetailList.Count > 1)
                            {
                                log.Info($"The newly selected storage location {folderDtl.PathName} is already configured for this account");
                                Messages.ShowInformationMessage("The storage location already exists", false);
                            }
                            else
                            {
                                // Changes the existing object in place, so the list keeps its
                                // order and the item keeps its grid row.
                                folder.PathName = selectedPath;
                            }
                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while editing the storage location");
                log.Error("Error Details", ex);
            }
            log.Debug("Exiting Edit Command");
        }
        #endregion

        #region Window Close Command
        /// <summary>
        /// Method for Close button event
        /// </summary>
        /// <param name="obj"></param>
        private void ExecuteCloseCommand(object obj)
        {
            log.Debug("Entering into Close Command");
            try
            {
                // If CloseWindow has not been assigned, this call throws and the exception is only
                // logged.
                CloseWindow();
            }
            catch (Exception ex)
            {
                log.Error("Error while closing the window");
                log.Error("Exception Details", ex);
            }
            log.Debug("Exiting Close Command");
        }
        #endregion

        #region Utility Methods
        private void ProcessGirdViewFolderPaths()
        {
            try
            {
                // Each += on SelectedPath below fires OnSelectedPathChanged; the flag makes those
                // calls return early, and the display values are set directly instead.
                internalSettingOfSelectedPath = true;
                if(FolderDetailList != null && FolderDetailList.Count > 0)
                {
                    SelectedPath = string.Empty;
                    foreach (FolderDetail folderDetail in FolderDetailList)
                    {
                        // For entries "C:\A" and "C:\B" this builds "C:\A;C:\B;", the same form
                        // that BrowseButton_Click produces.
                        SelectedPath = SelectedPath + folderDetail.PathName + ";";
                    }
                    // The first list entry is the primary location, so reordering the list changes
                    // which folder is primary.
                    PrimaryStoragePath = FolderDetailList[0].PathName;
                    if(FolderDetailList.Count > 1)
                    {
                        // Two entries give "+1".
                        AdditionalFolderPathContent = string.Format(additionalLocationStringContent, FolderDetailList.Count - 1);
                    }
                    else
                    {
                        AdditionalFolderPathContent = string.Empty;
                    }
                }
                else
                {
                    // An empty or null list clears the stored paths, the primary path and the
                    // badge.
                    SelectedPath = string.Empty;
                    PrimaryStoragePath = string.Empty;
                    AdditionalFolderPathContent = string.Empty;
                }
                internalSettingOfSelectedPath = false;
            }
            catch (Exception ex)
            {
                log.Error($"Error while saving the storage location values back to Storage Location textbox in Mainwindow");
                log.Error("Exception Details", ex);
            }
        }

        /// <summary>
        /// Used so that different spellings of the same folder compare equal; "c:\docs\" and
        /// "C:\Docs" both become "C:\DOCS". The path is taken as it is, so "#" and "%" stay.
        /// </summary>
        public static string NormalizePath(string path)
        {
            // GetFullPath resolves a relative path against the current directory and throws on an
            // invalid path; callers catch and log that. Trimming turns a root such as "C:\" into
            // "C:".
            return Path.GetFullPath(path)
                       .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       .ToUpperInvariant();
        }
        #endregion

        #region INotifyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Used only for the non-dependency properties; dependency properties notify through
        /// SetValue.
        /// </summary>
        private void OnPropertyChanged(string propertyname)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyname));
            }
        }
        #endregion

        #region Dependency Property Changed
        private static void OnSelectedPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Skips rebuilds done by ProcessGirdViewFolderPaths, which set the display values
            // themselves.
            if (!internalSettingOfSelectedPath)
            {
                if (e.NewValue != null)
                {
                    // Removing empty entries makes "C:\A;;C:\B;" count as two folders. The first
                    // becomes the primary path.
                    string[] pathNames = e.NewValue.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    (d as FolderBrowseControl).PrimaryStoragePath = pathNames.Length > 0 ? pathNames[0] : string.Empty;
                    // One folder or none clears the badge; three folders give "+2".
                    if (pathNames.Count() > 1)
                    {
                        (d as FolderBrowseControl).AdditionalFolderPathContent = string.Format(additionalLocationStringContent, pathNames.Count() - 1);
                    }
                    else
                    {
                        (d as FolderBrowseControl).AdditionalFolderPathContent = string.Empty;
                    }
                }
            }
        }
        #endregion
    }
}
