/*
 * Loads a .bin resource archive through a progress dialog, shows one view entry per archive entry,
 * and keeps the user's replacements in a builder apart from the loaded archive until they are
 * saved. Replacements come from dropping a file on an entry, from the Replace command, or from a
 * loaded patch file. Saving writes the builder to a new numbered file, backs up or deletes the
 * original, moves the new file into its place and reopens it. A file-system watcher only raises a
 * flag; CheckForBinFileChanges, called from focus, drag and most command handlers, acts on it on
 * the UI thread by reloading or closing the archive. The config, holding the open file and the
 * output directory, is read in the constructor and written when the window closes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CyroRix.Logging;
using CyroRix.Net;
using CyroRix.WPF.CustomControls;
using ChronoTrigger;
using ChronoTrigger.Builders;
using CTExplore.Config;
using Project.Client;
using Project.Client.WPF;
using Ookii.Dialogs.Wpf;

using Directory = System.IO.Directory;

namespace CTExplore
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A relative path, so the log lands in the process's current working directory; ConfigPath
        /// below behaves the same way.
        /// </summary>
        private const string LogPath = "ctexplore.log";
        internal const string ConfigPath = "ct.ncf";
        internal static readonly string ProjectNameConst = "CT_Explore";

        /// <summary>
        /// Read in InitConfig and written back in Window_Closed; OpenFile is what Window_Loaded
        /// reopens, and OutputPath backs SelectedOutputPath.
        /// </summary>
        private CTConfigFormat _config;
        /// <summary>
        /// Holds the pending replacements keyed by entry path. PopulateControlsForLoadedArchive
        /// creates a new one for every load, and CloseArchive sets it to null.
        /// </summary>
        private ResourcesBin_Builder _archiveBuilder;

        /// <summary>
        /// Starts disabled with no path; PopulateControlsForLoadedArchive points it at the open
        /// file and enables it.
        /// </summary>
        private FileSystemWatcher _binWatcher;
        /// <summary>
        /// Set by watcher callbacks and read and cleared by CheckForBinFileChanges on the UI
        /// thread.
        /// </summary>
        private bool _binChangeDetected;

        public string Version { get; set; }

        #region Dependency Properties/Getters Setters
        /// <summary>
        /// Null while no archive is open; most CanExecute handlers test it before touching the
        /// builder.
        /// </summary>
        public ResourcesBin Archive {
            get { return (ResourcesBin)GetValue(ArchiveProperty); }
            set { SetValue(ArchiveProperty, value); }
        }
        public static readonly DependencyProperty ArchiveProperty =
            DependencyProperty.Register("Archive", typeof(ResourcesBin), typeof(MainWindow),
            new UIPropertyMetadata(null));

        /// <summary>
        /// Rebuilt on every load by GenerateArchiveView, with one entry per archive entry in
        /// archive order.
        /// </summary>
        public ObservableCollection<ArchiveViewEntry> ArchiveView {
            get { return (ObservableCollection<ArchiveViewEntry>)GetValue(ArchiveViewProperty); }
            set { SetValue(ArchiveViewProperty, value); }
        }
        public static readonly DependencyProperty ArchiveViewProperty =
            DependencyProperty.Register("ArchiveView", typeof(ObservableCollection<ArchiveViewEntry>), typeof(MainWindow),
            new UIPropertyMetadata(null));

        public int ArchiveViewEntryCount {
            get { return (int)GetValue(ArchiveViewEntryCountProperty); }
            set { SetValue(ArchiveViewEntryCountProperty, value); }
        }
        public static readonly DependencyProperty ArchiveViewEntryCountProperty =
            DependencyProperty.Register("ArchiveViewEntryCount", typeof(int), typeof(MainWindow),
            new UIPropertyMetadata(0));

        /// <summary>
        /// Path of the loaded archive, or empty once it is closed; CheckForBinFileChanges tests it
        /// on disk to tell a change from a removal.
        /// </summary>
        public string OpenArchivePath {
            get { return (string)GetValue(OpenArchivePathProperty); }
            set { SetValue(OpenArchivePathProperty, value); }
        }
        public static readonly DependencyProperty OpenArchivePathProperty =
            DependencyProperty.Register("OpenArchivePath", typeof(string), typeof(MainWindow),
            new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Mirrors _config.OutputPath for binding; when it is blank, the extract commands prompt
        /// for a directory first.
        /// </summary>
        public string SelectedOutputPath {
            get { return (string)GetValue(SelectedOutputPathProperty); }
            set { SetValue(SelectedOutputPathProperty, value); }
        }
        public static readonly DependencyProperty SelectedOutputPathProperty =
            DependencyProperty.Register("SelectedOutputPath", typeof(string), typeof(MainWindow),
            new UIPropertyMetadata(string.Empty));
        #endregion

        /// <summary>
        /// Dialog filter syntax: the text before the bar is shown to the user, and the pattern
        /// after it selects the files.
        /// </summary>
        private static readonly string PatchFileFilter = "Chrono Trigger Patch File|*.ctp";

        public MainWindow()
        {
            // Runs first so that Output, which is used from the next line onward, already has a
            // log file.
            Log.Init(LogPath);

            Output("Initializing");
            // Hands Output and GetExtraBugReportFiles over as callbacks for the client library's
            // messages and bug reports.
            ProjectClient.Init(ProjectNameConst, "1.4", Output, GetExtraBugReportFiles);
            this.Version = ProjectClient.VersionConst;

            // Until this runs LogBlock is null, so earlier Output calls reach only the log file.
            InitializeComponent();

            UpdateCheck();

            // The watcher must exist before any archive opens, because
            // PopulateControlsForLoadedArchive sets its path.
            CreateBinWatcher();

            // Must run here and not later, since Window_Loaded reads _config.OpenFile.
            InitConfig();
        }

        #region Resources.bin FileSystemWatcher

        private void CreateBinWatcher()
        {
            _binWatcher = new FileSystemWatcher();
            _binWatcher.EnableRaisingEvents = false;
            // A wide filter, so a change to the file's name, size, attributes, timestamps or
            // security all count as a modification.
            _binWatcher.NotifyFilter = NotifyFilters.FileName
                | NotifyFilters.DirectoryName | NotifyFilters.Attributes
                | NotifyFilters.Size | NotifyFilters.LastWrite
                | NotifyFilters.CreationTime | NotifyFilters.Security;

            // All four events share one handler, because the response is decided later from
            // whether the file still exists.
            _binWatcher.Changed += ResourcesBinChangedHandler;
            _binWatcher.Created += ResourcesBinChangedHandler;
            _binWatcher.Deleted += ResourcesBinChangedHandler;
            _binWatcher.Renamed += ResourcesBinChangedHandler;
        }

        /// <summary>
        /// Watcher events arrive off the UI thread, so this only sets a flag and touches no window
        /// state or dependency property.
        /// </summary>
        private void ResourcesBinChangedHandler(object sender, FileSystemEventArgs a)
        {
            _binChangeDetected = true;
        }

        private void CheckForBinFileChanges()
        {
            if(_binChangeDetected)
            {
                // Cleared before any dialog is shown, because the message box moves focus and the
                // focus handlers call this method again; clearing first keeps that nested call
                // from prompting a second time.
                _binChangeDetected = false;

                // The watcher's filter is the file name, so a rename away or a delete leaves no
                // file at this path and takes the removal branch.
                if(File.Exists(this.OpenArchivePath))
                {
                    MessageBox.Show(this,
                        "The currently open archive has been modified on disk, CTExplore will reload it now.",
                        "Archive Modification Detected",
                        MessageBoxButton.OK);

                    // OpenArchive gives the window a fresh, empty builder, so the old one is kept
                    // here and put back to keep pending replacements across the reload.
                    var cache = _archiveBuilder;
                    OpenArchive(this.OpenArchivePath);
                    _archiveBuilder = cache;

                    // The reloaded view starts with every flag cleared, so each entry whose path
                    // matches a pending addition is marked again. The inner loop stops at the
                    // first match: with three additions and a match on the second, it makes two
                    // comparisons.
                    foreach(var archiveEntry in this.ArchiveView)
                    {
                        foreach(var builderEntry in _archiveBuilder.GetAdditions())
                        {
                            if(archiveEntry.Model.Path == builderEntry.Path)
                            {
                                archiveEntry.IsOverridden = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The patch offer is made only when there is something to save; otherwise a
                    // plain notice is shown.
                    if(_archiveBuilder.HasAdditions())
                    {
                        MessageBoxResult result = MessageBox.Show(this,
                            "The currently open archive has been deleted or renamed. CTExplore will close it now.\n\rWould you like to save your replacements as a Patch file first?",
                            "Archive Removal Detected",
                            MessageBoxButton.YesNo);

                        if(result == MessageBoxResult.Yes)
                        {
                            // Must come before CloseArchive, which sets the builder to null.
                            SavePatch();
                        }

                        CloseArchive();

                        // Returning here skips the plain notice and a second close below.
                        return;
                    }

                    MessageBox.Show(this,
                        "The currently open archive has been deleted or renamed. CTExplore will close it now.",
                        "Archive Removal Detected",
                        MessageBoxButton.OK);

                    CloseArchive();
                }
            }
        }

        #endregion Resources.bin FileSystemWatcher

        /// <summary>
        /// Executes a version check against the project's web server
        /// </summary>
        private void UpdateCheck()
        {
            Output(string.Format("Checking for updates. Local version: {0}",
                ProjectClient.VersionConst));

            VersionCheckWPF.CheckForUpdates(Output, this);
        }

        /// <summary>
        /// Initializes the app config
        /// </summary>
        private void InitConfig()
        {
            // The shown output path is taken straight from the loaded config.
            _config = ConfigFile.ReadConfig<CTConfigFormat>(ConfigPath);
            this.SelectedOutputPath = _config.OutputPath;
        }

        /// <summary>
        /// Generalized output
        /// </summary>
        private void Output(string msg)
        {
            // Always writes to the log file, and also to the on-screen log once
            // InitializeComponent has created LogBlock.
            Log.LogMessage(msg);
            if(this.LogBlock != null)
            {
                this.LogBlock.AddLog(msg);
            }
        }

        /// <summary>
        /// Handler feeding extra files for new bug reports
        /// </summary>
        private string[] GetExtraBugReportFiles()
        {
            // Returns an empty array instead of null when there is no log file yet.
            if(File.Exists(Log.LogPath))
            {
                return new string[] { Log.LogPath };
            }
            return new string[0];
        }

        /// <summary>
        /// Retrieves the item from an ItemsControl at a given point, or null if there is no item at that point
        /// </summary>
        /// <typeparam name="ItemContainer">The type of the item's container</typeparam>
        /// <param name="control">The ItemsControl</param>
        /// <param name="p">The point</param>
        /// <returns>The item at point p</returns>
        public static object GetObjectAtPoint<ItemContainer>(ItemsControl control, Point p)
            where ItemContainer : DependencyObject
        {
            // Finds the visual container under the point first, then maps it back to the data item
            // it was generated for.
            var container = GetContainerAtPoint<ItemContainer>(control, p);
            if (container == null) return null;
            return control.ItemContainerGenerator.ItemFromContainer(container);
        }

        /// <summary>
        /// Retrieves the container for an item within an ItemsControl at a given point, or null if there is no item at that point
        /// </summary>
        /// <typeparam name="ItemContainer">The type of this item's container</typeparam>
        /// <param name="control">The ItemsControl</param>
        /// <param name="p">The point</param>
        /// <returns>Container of item at point p</returns>
        public static ItemContainer GetContainerAtPoint<ItemContainer>(ItemsControl control, Point p)
            where ItemContainer : DependencyObject
        {
            // Find container
            var hit = VisualTreeHelper.HitTest(control, p);
            var target = hit.VisualHit;
            // Walks up the visual tree from the element that was hit until it finds a container of
            // the requested type. For example, a click on text inside a list item rises through
            // its template elements to the ListBoxItem.
            while (target != null)
            {
                if (target is ItemContainer) break;
                else if (VisualTreeHelper.GetParent(target) == null) return null;
                target = VisualTreeHelper.GetParent(target);
            }
            return target as ItemContainer;
        }

        #region Window and Control Event Handlers

        private void Window_Loaded(object sender, EventArgs e)
        {
            // Reopens the archive from the last session; AttemptOpenFile clears the saved path if
            // it is no longer a usable .bin file.
            this.AttemptOpenFile(_config.OpenFile);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Saves the config, including OpenFile, so the same archive opens at the next launch.
            ConfigFile.WriteConfig(ConfigPath, _config);
            Patch.CleanPatchDirectories();
        }

        private void Window_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // The focus handlers are the main points where outside edits are noticed, such as when
            // the user switches back from another program.
            this.CheckForBinFileChanges();
        }

        private void Window_OnLostFocus(object sender, RoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
        }

        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            this.CheckForBinFileChanges();
            // Only file drops are accepted; any other data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ?
                DragDropEffects.Copy : DragDropEffects.None;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            this.CheckForBinFileChanges();
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Each dropped path goes through AttemptOpenFile in turn, so a later valid archive
            // replaces an earlier one.
            foreach (string path in files)
            {
                AttemptOpenFile(path);
            }
        }

        private void EntryListBox_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // A replacement takes exactly one file, so a drop of two or more is refused.
                e.Effects = files.Length == 1 ? DragDropEffects.Copy : DragDropEffects.None;
            }
        }

        private void EntryListBox_Drop(object sender, DragEventArgs e)
        {
            // With no archive open, dropping on the list behaves like dropping on the window and
            // opens the file.
            if (this.Archive == null)
            {
                //Allow them to drop in the main window area to open an archive
                Window_Drop(sender, e);
            }
            else
            {
                Point p = e.GetPosition(EntryListBox);

                // Maps the drop position to the entry under the cursor; a drop on empty space
                // gives null and changes nothing.
                ArchiveViewEntry dataItem = GetObjectAtPoint<ListBoxItem>(EntryListBox, p) as ArchiveViewEntry;

                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                string firstFile = files[0];

                // Refuses to use the open archive itself as a replacement.
                if (dataItem != null && firstFile != _config.OpenFile)
                {
                    // The whole dropped file is read into memory and stored in the builder under
                    // that entry's path.
                    _archiveBuilder.Set(dataItem.Model.Path, File.ReadAllBytes(firstFile));
                    dataItem.IsOverridden = true;
                }
            }

            // Makes WPF re-evaluate CanExecute at once, so Save and the patch commands turn on now
            // that the builder has additions.
            CommandManager.InvalidateRequerySuggested();
            // Stops the event from bubbling to Window_Drop, which would otherwise try to open the
            // dropped file as an archive.
            e.Handled = true;
        }

        private void CommandBinding_Open_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // WPF re-queries CanExecute often, so these calls are also what makes a pending disk
            // change get noticed soon.
            this.CheckForBinFileChanges();
            e.CanExecute = true;
        }

        private void CommandBinding_Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            Microsoft.Win32.OpenFileDialog dlog = new Microsoft.Win32.OpenFileDialog();
            if (dlog.ShowDialog().Value)
            {
                AttemptOpenFile(dlog.FileName);
            }
        }

        private void CommandBinding_Save_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            // Saving is offered only when there is at least one pending replacement.
            e.CanExecute = this.Archive != null && _archiveBuilder.HasAdditions();
        }

        private void CommandBinding_Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();

            try
            {
                // Saving moves and deletes the watched file; with the watcher off, those steps
                // don't raise the flag and trigger a reload or close prompt.
                _binWatcher.EnableRaisingEvents = false;

                bool errors = false;
                ProgressDialog.Execute(this, (s, a) =>
                {
                    string outDir = Path.GetDirectoryName(_config.OpenFile);
                    string fileName = Path.GetFileNameWithoutExtension(_config.OpenFile);
                    string fileExt = Path.GetExtension(_config.OpenFile);

                    int i = 0;
                    string outPath;
                    // Picks the first unused numbered name beside the original. For resources.bin,
                    // if resources_0.bin and resources_1.bin exist, it writes to resources_2.bin.
                    do { outPath = Path.Combine(outDir, fileName + string.Format("_{0}", i) + fileExt); i++; }
                    while (File.Exists(outPath));

                    try {
                        using (FileStream fs = File.OpenWrite(outPath)) {
                            _archiveBuilder.Serialize(fs, p => (s as BackgroundWorker).ReportProgress(p));
                        }
                    } catch {
                        errors = true;
                        File.Delete(outPath);
                    }

                    if (!errors)
                    {
                        // The backup is named with .bak before the extension, e.g.
                        // resources.bak.bin. The first save moves the original there, and later
                        // saves delete the current file so the backup keeps the earliest version.
                        string bakPath = Path.Combine(outDir, fileName + ".bak" + fileExt);
                        if (!File.Exists(bakPath))
                        {
                            Output(string.Format("Backing up original file to {0}", bakPath));
                            File.Move(_config.OpenFile, bakPath);
                        }
                        else
                        {
                            Output(string.Format("Backup exists, deleting {0}", _config.OpenFile));
                            File.Delete(_config.OpenFile);
                        }

                        //Now swap files
                        Output(string.Format("Saving to {0}", _config.OpenFile));
                        // The new file only takes the original name after the old one has been
                        // moved or deleted, so the move doesn't collide with an existing file.
                        File.Move(outPath, _config.OpenFile);
                    }
                    else
                    {
                        Output("Error while saving");
                    }

                }, "Saving resources.bin", "{0}", true);

                // Reopening rebuilds the view and gives a fresh builder from the saved file, so
                // the replacements now live in the archive rather than in the builder. After an
                // error the archive is unchanged and is not reopened, so its replacements stay.
                if (!errors)
                {
                    AttemptOpenFile(_config.OpenFile);
                }
                // Turned back on after the reopen, which has already aimed the watcher at the
                // saved file.
                _binWatcher.EnableRaisingEvents = true;
            }
            catch(Exception ex)
            {
                Output(string.Format("Error Saving Archive: {0}", ex.Message));
                Log.LogMessage(ex.StackTrace);
            }
        }

        private void CommandBinding_CloseArchive_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = this.Archive != null;
        }

        private void CommandBinding_CloseArchive_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CloseArchive();
        }

        private void CommandBinding_Replace_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            // Needs a selection, because the handler reads the first selected item.
            e.CanExecute = this.Archive != null && EntryListBox.SelectedItems.Count > 0;
        }

        private void CommandBinding_Replace_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            // Only the first selected entry is replaced, even when several are selected.
            ArchiveViewEntry selected = (EntryListBox.SelectedItems as IEnumerable<object>).ToArray()[0] as ArchiveViewEntry;
            Microsoft.Win32.OpenFileDialog dlog = new Microsoft.Win32.OpenFileDialog();
            dlog.Multiselect = false;

            bool? dlgResult = dlog.ShowDialog(this);
            if (dlgResult.HasValue && dlgResult.Value)
            {
                string path = dlog.FileName;
                // Reads the chosen file's bytes into the builder under the selected entry's path;
                // the archive itself stays unchanged until Save.
                _archiveBuilder.Set(selected.Model.Path, File.ReadAllBytes(path));
                selected.IsOverridden = true;
            }
        }

        private void CommandBinding_Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = this.Archive != null && _archiveBuilder.HasAdditions();
        }

        private void CommandBinding_Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            object[] selected = (EntryListBox.SelectedItems as IEnumerable<object>).ToArray();

            foreach (ArchiveViewEntry entry in selected)
            {
                // Removes each selected entry's pending replacement and clears its flag.
                _archiveBuilder.Unset(entry.Model.Path);
                entry.IsOverridden = false;
            }
        }

        private void CommandBinding_Extract_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = EntryListBox.SelectedItems.Count > 0;
        }

        private void CommandBinding_Extract_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            // The selection and the target directory are copied on the UI thread, because the
            // worker below must not read controls.
            List<ArchiveViewEntry> selections = EntryListBox.SelectedItems
                .Cast<ArchiveViewEntry>().ToList();
            // Prompts only when no directory is set, then checks again because the user may cancel
            // the prompt.
            if (string.IsNullOrWhiteSpace(this.SelectedOutputPath))
            {
                AskUserForOutputDirectory();
            }
            if (!string.IsNullOrWhiteSpace(this.SelectedOutputPath))
            {
                string dirPath = OutputDirTextBox.Text;
                ProgressDialog.Execute(this, (s, a) =>
                {
                    BackgroundWorker bw = s as BackgroundWorker;
                    for (int i = 0; i < selections.Count; i++)
                    {
                        var argsA = new object[] { i + 1, selections.Count };
                        // Percent complete after each file: the second of four files gives (2 / 4)
                        // * 100 = 50. The two values in argsA fill the "{0} of {1}" text.
                        int prog = (int)(((float)(i + 1) / selections.Count) * 100);
                        bw.ReportProgress(prog, argsA);
                        ArchiveViewEntry selected = selections[i];
                        selected.Model.SaveTo(dirPath);
                    }
                }, "Please wait while the operation completes", "Extracting file {0} of {1}", true);
            }
        }

        private void CommandBinding_ExtractAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = this.Archive != null;
        }

        private void CommandBinding_ExtractAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();

            // Nothing to extract, so the method returns before any prompt.
            if (this.Archive == null || this.Archive.Entries.Length == 0)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(this.SelectedOutputPath))
            {
                AskUserForOutputDirectory();
            }

            if(!string.IsNullOrWhiteSpace(this.SelectedOutputPath))
            {
                // Copied into a local because the worker thread must not read the Archive
                // dependency property, which belongs to the UI thread.
                ResourcesBin archive = this.Archive;
                string dirPath = OutputDirTextBox.Text;
                ProgressDialog.Execute(this, (s, a) =>
                {
                    BackgroundWorker bw = s as BackgroundWorker;
                    archive.ExtractAll(dirPath, (p, u) => { bw.ReportProgress(p, u); });
                },
                "Please wait while the operation completes", "Extracting file {0} of {1}", true);
            }
        }

        private void CommandBinding_PatchOpen_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = this.Archive != null;
        }

        private void CommandBinding_PatchOpen_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Filter = PatchFileFilter;

            bool? dlgResult = dlg.ShowDialog(this);
            if (dlgResult.HasValue && dlgResult.Value)
            {
                MessageBoxResult clear = MessageBox.Show(
                    "Do you want to clear all previously configured replacements before loading this patch?",
                    "Clear replacements?",
                    MessageBoxButton.YesNoCancel);

                // Cancel returns before any change; Yes empties the builder and clears every flag;
                // No keeps the existing replacements and adds the patch on top of them.
                if(clear == MessageBoxResult.Cancel)
                {
                    return;
                }
                else if(clear == MessageBoxResult.Yes)
                {
                    _archiveBuilder.Clear();
                    foreach(var entry in this.ArchiveView)
                    {
                        entry.IsOverridden = false;
                    }
                }

                ProgressDialog.Execute(this, (s, a) =>
                {
                    // The patch file is parsed on the worker thread, with progress reported
                    // through the BackgroundWorker.
                    Patch patch = Patch.FromFile(dlg.FileName, (p, u) =>
                    {
                        (s as BackgroundWorker).ReportProgress(p, u);
                    });

                    Output(
                        string.Format("Loading Patch {0} ({1} replacements)", dlg.FileName,
                            patch.Replacements.Length));

                    // The builder and view entries are updated through the dispatcher because the
                    // view entries are dependency objects owned by the UI thread.
                    this.Dispatcher.Invoke(new Action(() => {
                        foreach (PatchEntry patchEntry in patch.Replacements)
                        {
                            // Unlike Replace and drag-and-drop, this stores the patch entry's file
                            // path instead of bytes read from a file.
                            _archiveBuilder.Set(patchEntry.CTPath, patchEntry.FilePath);

                            // No break here, so every view entry whose path matches is marked.
                            foreach (ArchiveViewEntry entry in this.ArchiveView)
                            {
                                if (entry.Model.Path == patchEntry.CTPath)
                                {
                                    entry.IsOverridden = true;
                                }
                            }
                        }
                    }));
                }, "Loading Patch File", "Replacement {0}", true);
            }
        }

        private void CommandBinding_PatchSave_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = this.Archive != null && _archiveBuilder.HasAdditions();
        }

        private void CommandBinding_PatchSave_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            this.SavePatch();
        }

        private void CommandBinding_PatchClear_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = this.Archive != null && _archiveBuilder.HasAdditions();
        }

        private void CommandBinding_PatchClear_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            MessageBoxResult r = MessageBox.Show(this, "This will clear ALL replacements configured! Are you sure?",
                "Confirmation", MessageBoxButton.YesNo);

            // Any answer other than No goes on to clear the replacements.
            if(r == MessageBoxResult.No)
            {
                return;
            }

            // The flags are cleared before the builder is emptied; both must be reset to keep the
            // view in step with the builder.
            foreach (ArchiveViewEntry entry in this.ArchiveView)
            {
                entry.IsOverridden = false;
            }

            _archiveBuilder.Clear();
        }

        private void CommandBinding_HelpDonate_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = true;
        }

        private void CommandBinding_HelpDonate_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            DonateLink.LaunchDefaultBrowserAtLink(Output);
        }

        private void CommandBinding_HelpViewLog_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = true;
        }

        private void CommandBinding_HelpViewLog_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            // Opens the current log file in the system text editor as a separate process.
            System.Diagnostics.Process.Start("notepad.exe", Log.LogPath);
        }

        private void CommandBinding_HelpReportBug_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = true;
        }

        private void CommandBinding_HelpReportBug_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            ReportBugWPF.ShowDialog(Output);
        }

        private void CommandBinding_HelpCheckForUpdates_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = true;
        }

        private void CommandBinding_HelpCheckForUpdates_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            VersionCheckWPF.CheckForUpdates(Output, this);
        }

        private void CommandBinding_SelectOutputDir_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            e.CanExecute = true;
        }

        private void CommandBinding_SelectOutputDir_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.CheckForBinFileChanges();
            AskUserForOutputDirectory();
        }


        #endregion Window and Control Event Handlers

        /// <summary>
        /// Asks the user via a dialog box for an output directory
        /// </summary>
        private bool AskUserForOutputDirectory()
        {
            // This returns true only when a non-empty path different from the saved one was
            // chosen. The config and the shown path keep the old path when the dialog is cancelled.
            bool configChanged = false;
            string selPath = AskUserForDirectory("Select your output directory");

            if (!string.IsNullOrWhiteSpace(selPath) && 
                selPath != _config.OutputPath)
            {
                _config.OutputPath = selPath;
                configChanged = true;
            }

            // Assigned even when nothing changed, so the shown path always matches the config.
            this.SelectedOutputPath = _config.OutputPath;
            return configChanged;
        }

        /// <summary>
        /// Asks the user to choose a directory and gives them back the path
        /// </summary>
        /// <param name="message">The message to display to the user</param>
        /// <returns>The path that was selected</returns>
        private string AskUserForDirectory(string message)
        {
            // Stays empty when the dialog is cancelled, so callers get an empty string and never
            // null.
            string outputPath = string.Empty;

            VistaFolderBrowserDialog dlog = new VistaFolderBrowserDialog();
            dlog.Description = message;
            bool? dlgResult = dlog.ShowDialog();
            if(dlgResult.HasValue && dlgResult.Value)
            {
                outputPath = dlog.SelectedPath;
            }

            return outputPath;
        }

        /// <summary>
        /// If valid, sets the OpenFile setting to the path specified
        /// and opens the file
        /// </summary>
        /// <param name="path">The path to the requested file</param>
        private void AttemptOpenFile(string path)
        {
            // The extension test ignores case through ToLower, so RESOURCES.BIN passes as well as
            // resources.bin.
            if (!String.IsNullOrEmpty(path) &&
                Path.GetExtension(path).ToLower() == ".bin" &&
                File.Exists(path))
            {
                OpenArchive(path);
                // Only a path that passed every check is remembered for the next launch.
                _config.OpenFile = path;
            }
            else
            {
                // An unusable path is forgotten so it isn't tried again at startup; an archive
                // that is already open stays open.
                _config.OpenFile = String.Empty;
            }
        }

        private void PopulateControlsForLoadedArchive(ResourcesBin archive, string dataPath)
        {
            // Runs on the UI thread through OpenArchive's dispatcher call; a null archive leaves
            // every field as it was.
            if (archive != null)
            {
                this.Archive = archive;
                this.ArchiveView = GenerateArchiveView(this.Archive);
                this.ArchiveViewEntryCount = archive.Entries.Length;
                this.OpenArchivePath = dataPath;

                // A new builder drops any pending replacements, which is why
                // CheckForBinFileChanges saves and restores the old one around a reload.
                _archiveBuilder = new ResourcesBin_Builder(this.Archive);

                // Watches the archive's directory with a filter on its file name, so only that
                // file's events set the flag.
                _binWatcher.Path = Path.GetDirectoryName(dataPath);
                _binWatcher.Filter = Path.GetFileName(dataPath);
                _binWatcher.EnableRaisingEvents = true;

                Output(string.Format("Loaded {0}", dataPath));
            }
        }

        /// <summary>
        /// Generates a ViewEntry list for all entries in a ResourcesBin
        /// </summary>
        /// <param name="bin">The ResourcesBin to build a view for</param>
        /// <returns>List of ArchiveViewEntry for the specified bin</returns>
        private ObservableCollection<ArchiveViewEntry> GenerateArchiveView(ResourcesBin bin)
        {
            ObservableCollection<ArchiveViewEntry> viewCollection = new ObservableCollection<ArchiveViewEntry>();

            foreach (ResourcesEntry entry in bin.Entries)
            {
                ArchiveViewEntry viewEntry = new ArchiveViewEntry();
                viewEntry.Model = entry;
                // Every entry starts without a replacement; callers that keep pending replacements
                // mark them again afterwards.
                viewEntry.IsOverridden = false;
                viewCollection.Add(viewEntry);
            }

            return viewCollection;
        }

        /// <summary>
        /// Opens an archive from given path
        /// </summary>
        /// <param name="path">The path to a resources.bin file</param>
        private void OpenArchive(string path)
        {
            // The archive is parsed on the worker thread, and the controls are filled through
            // Dispatcher.Invoke because dependency properties must be set on the UI thread.
            ProgressDialog.Execute(this, (s, a) =>
            {
                ResourcesBin archive = ResourcesBin.FromFile(path);

                this.Dispatcher.Invoke(new Action<ResourcesBin, string>(
                    PopulateControlsForLoadedArchive), new object[] { archive, path });
            },
            "Loading resources.bin Archive", "{0}", true);
            
        }

        /// <summary>
        /// Closes the currently opened archive
        /// </summary>
        private void CloseArchive()
        {
            // Archive is cleared so CanExecute checks fail on it before they reach the builder,
            // which is set to null below.
            this.Archive = null;
            this.ArchiveView = null;
            this.ArchiveViewEntryCount = 0;
            this.OpenArchivePath = string.Empty;

            _archiveBuilder = null;

            // Switched off so that later events for the closed file no longer raise the flag.
            _binWatcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Saves the current archive builder as a .ctp file
        /// </summary>
        private void SavePatch()
        {
            try
            {
                Microsoft.Win32.SaveFileDialog saveDlg = new Microsoft.Win32.SaveFileDialog();
                saveDlg.Filter = PatchFileFilter;
                bool? saveDlgResult = saveDlg.ShowDialog(this);

                if(saveDlgResult.HasValue && saveDlgResult.Value)
                {
                    Patch patch = null;
                    // The patch is built from the builder on the worker thread, then logged and
                    // written to disk on this thread once Execute returns.
                    ProgressDialog.Execute(this, (s, a) =>
                    {
                        patch = Patch.FromBuilder(_archiveBuilder, (p, u) =>
                        {
                            (s as BackgroundWorker).ReportProgress(p, u);
                        });
                    }, "Saving Patch File", "Replacement {0}", true);
                    

                    Output(string.Format("Saving Patch {0} ({1} replacements)", saveDlg.FileName,
                        patch.Replacements.Length));

                    patch.ToFile(saveDlg.FileName);
                }
            }
            catch(Exception e)
            {
                // Errors are logged with their stack trace and not rethrown, so a failed patch
                // save leaves the window and builder as they were.
                Output(string.Format("Error Saving Patch: {0}", e.Message));
                Log.LogMessage(e.StackTrace);
            }
        }

        // ArchiveViewEntry is what gets populated into the view for each thumbnail
        public class ArchiveViewEntry : DependencyObject
        {
            /// <summary>
            /// The archive entry this row shows; its Path is the key used for replacements in the
            /// builder.
            /// </summary>
            public ResourcesEntry Model { get; set; }

            /// <summary>
            /// A dependency property, so bound views update as soon as a replacement is set or
            /// cleared.
            /// </summary>
            public bool IsOverridden {
                get { return (bool)GetValue(IsOverriddenProperty); }
                set { SetValue(IsOverriddenProperty, value); }
            }
            public static readonly DependencyProperty IsOverriddenProperty =
                DependencyProperty.Register("IsOverridden", typeof(bool), typeof(ArchiveViewEntry),
                new UIPropertyMetadata(false));
            
        }
    }
}
