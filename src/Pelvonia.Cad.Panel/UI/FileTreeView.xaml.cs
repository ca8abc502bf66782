/*
 * Shows a folder on disk as a WPF tree and lets the user open, create, rename, copy, cut, paste,
 * delete and drag entries, acting directly on the file system. Setting RootPath calls LoadTree,
 * which replaces the whole tree with one new root FileTreeItem and reapplies the folder expansion
 * remembered in _expandedPaths. New folder, paste, delete and drop end in RefreshTree, so the tree
 * is rebuilt from disk rather than patched. Renaming runs through static handlers attached to a
 * TextBox by the IsRenameTextBox attached property; they move the entry and update the item's Name
 * and Path. Copy and cut record paths in both the system clipboard and _clipboardPaths, and
 * _isCutOperation decides whether paste moves or copies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pelvonia.Common;

namespace Pelvonia.Cad.Panel.UI
{
    public partial class FileTreeView : UserControl
    {
        /// <summary>
        /// Routed command owned by this control and named for the rename action.
        /// </summary>
        public static readonly RoutedUICommand RenameCommand = new RoutedUICommand("Rename", "Rename", typeof(FileTreeView));

        /// <summary>
        /// Attached property set on the in-place edit TextBox; setting it to true wires that box's
        /// Loaded, KeyDown and LostFocus to the static rename handlers below.
        /// </summary>
        public static readonly DependencyProperty IsRenameTextBoxProperty =
            DependencyProperty.RegisterAttached(
                "IsRenameTextBox",
                typeof(bool),
                typeof(FileTreeView),
                new PropertyMetadata(false, OnIsRenameTextBoxChanged));

        public static bool GetIsRenameTextBox(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsRenameTextBoxProperty);
        }

        public static void SetIsRenameTextBox(DependencyObject obj, bool value)
        {
            obj.SetValue(IsRenameTextBoxProperty, value);
        }

        private static void OnIsRenameTextBoxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a TextBox receiving true gets handlers; any other element type, and a false
            // value, are ignored.
            if (d is TextBox textBox && (bool)e.NewValue)
            {
                textBox.Loaded += RenameTextBox_Loaded;
                textBox.KeyDown += RenameTextBox_KeyDown;
                textBox.LostFocus += RenameTextBox_LostFocus;
            }
        }

        private static void RenameTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus and selection happen only when the bound item is already in edit mode, so a
            // box that loads for an item not being renamed does not take focus.
            if (sender is TextBox textBox && textBox.DataContext is FileTreeItem item && item.IsEditing)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }

        private static void RenameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox textBox && textBox.DataContext is FileTreeItem item)
            {
                if (e.Key == Key.Enter)
                {
                    // Marking Enter and Escape handled keeps the keys from also reaching the tree
                    // or other ancestors.
                    e.Handled = true;
                    CommitRename(item, textBox);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    CancelRename(item);
                }
            }
        }

        private static void RenameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.DataContext is FileTreeItem item)
            {
                // Clicking away commits the typed name. After Enter or Escape, IsEditing is
                // already false, so the focus loss that follows does nothing.
                if (item.IsEditing)
                {
                    CommitRename(item, textBox);
                }
            }
        }

        private static void CommitRename(FileTreeItem item, TextBox textBox)
        {
            if (!item.IsEditing)
                return;

            string newName = item.EditingName?.Trim();
            string oldName = item.Name;

            // Edit mode is cleared before any disk work or message box. If a dialog takes focus
            // and LostFocus fires again, the check above returns early instead of committing
            // twice.
            item.IsEditing = false;

            // Whitespace-only or unchanged names end the edit without touching disk. For example,
            // " a.txt " on an item named "a.txt" trims to the same name and returns here. The
            // comparison is case-sensitive, so "Report" over "report" goes on.
            if (string.IsNullOrWhiteSpace(newName) || newName == oldName)
            {
                return;
            }

            try
            {
                // Path.GetDirectoryName returns null for a drive root such as "C:\", so a root
                // cannot be renamed and the method returns quietly.
                string directory = Path.GetDirectoryName(item.Path);
                if (string.IsNullOrWhiteSpace(directory))
                    return;

                string newPath = Path.Combine(directory, newName);

                if (item.IsFolder)
                {
                    // The collision test ignores a target equal to the current path apart from
                    // case, so a case-only rename like "docs" to "Docs" is allowed through to the
                    // move.
                    if (Directory.Exists(newPath) && !string.Equals(newPath, item.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(
                            $"A folder with the name '{newName}' already exists.",
                            "Rename",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    Directory.Move(item.Path, newPath);
                }
                else
                {
                    if (File.Exists(newPath) && !string.Equals(newPath, item.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(
                            $"A file with the name '{newName}' already exists.",
                            "Rename",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    File.Move(item.Path, newPath);
                }

                // Name and Path change only after the move succeeds; if it throws, the item keeps
                // its old values.
                item.Name = newName;
                item.Path = newPath;
            }
            catch (Exception ex)
            {
                // Any failure in the move, such as a locked file, denied access or an invalid
                // name, is reported here. Edit mode has already ended.
                MessageBox.Show(
                    $"Rename failed: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static void CancelRename(FileTreeItem item)
        {
            // Cancelling only leaves edit mode; nothing on disk and neither Name nor Path changes.
            item.IsEditing = false;
        }

        // Properties
        public string RootPath
        {
            // CLR wrapper for RootPathProperty; every assigned value goes through
            // OnRootPathChanged and reloads the tree.
            get { return (string)GetValue(RootPathProperty); }
            set { SetValue(RootPathProperty, value); }
        }

        // Private fields
        private HashSet<string> _expandedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths from the last copy or cut made in this control, paired with _isCutOperation. Paste
        /// uses them to tell items cut here from paths placed on the clipboard by other programs.
        /// </summary>
        private List<string> _clipboardPaths = new List<string>();
        private bool _isCutOperation;
        /// <summary>
        /// Pointer position, relative to TreeView, at the last left-button press; PreviewMouseMove
        /// measures drag distance from it.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Set while DoDragDrop runs so further mouse moves during the drag cannot start a second
        /// drag.
        /// </summary>
        private bool _isDragging;

        // Dependency property for RootPath
        public static readonly DependencyProperty RootPathProperty =
            DependencyProperty.Register(
                nameof(RootPath),
                typeof(string),
                typeof(FileTreeView),
                new PropertyMetadata(null, OnRootPathChanged));

        private static void OnRootPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FileTreeView view)
                return;

            // A null, blank or missing path clears the tree through LoadTree rather than throwing.
            view.LoadTree(e.NewValue as string);
        }

        public FileTreeView()
        {
            InitializeComponent();
        }

        public void LoadTree(string rootPath)
        {
            // TreeView is the named XAML element; before InitializeComponent has run it is null
            // and the load is skipped.
            if (TreeView == null)
                return;

            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
            {
                // State is saved before clearing so expansion recorded from the current tree is
                // kept for the next valid root.
                SaveExpansionState();
                TreeView.ItemsSource = null;
                return;
            }

            // _expandedPaths must be rebuilt from the current items before they are replaced, or
            // the new tree would restore nothing.
            SaveExpansionState();

            var rootItem = new FileTreeItem(rootPath, true);
            // The root opens if it was open before or if no expanded folder was recorded. That
            // covers the first load and also a tree where every folder had been collapsed.
            rootItem.IsExpanded = _expandedPaths.Contains(rootPath) || _expandedPaths.Count == 0;
            RestoreExpansionState(rootItem);

            // GetRootPath depends on ItemsSource being exactly this collection type with the root
            // at index 0.
            TreeView.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<FileTreeItem> { rootItem };
        }

        /// <summary>
        /// Subscribes to IsExpanded property changes for persistent tracking
        /// </summary>
        private void SubscribeToExpansionChanges(FileTreeItem item)
        {
            // Only folders are tracked, because only folders expand.
            if (item == null || !item.IsFolder)
                return;

            item.PropertyChanged += (s, e) =>
            {
                // Keeps _expandedPaths current as the user expands or collapses, in addition to
                // the full rebuild in SaveExpansionState.
                if (e.PropertyName == nameof(FileTreeItem.IsExpanded))
                {
                    if (!string.IsNullOrWhiteSpace(item.Path))
                    {
                        if (item.IsExpanded)
                            _expandedPaths.Add(item.Path);
                        else
                            _expandedPaths.Remove(item.Path);
                    }
                }
            };

            // Only children present at this moment are subscribed; items added to Children later
            // get no handler from this call.
            foreach (var child in item.Children)
            {
                SubscribeToExpansionChanges(child);
            }
        }

        private void SaveExpansionState()
        {
            // The set is cleared first so paths from folders that no longer exist or are now
            // collapsed do not linger.
            _expandedPaths.Clear();
            if (TreeView?.ItemsSource == null)
                return;

            // The cast is valid because LoadTree only ever assigns a collection of FileTreeItem.
            foreach (FileTreeItem root in TreeView.ItemsSource)
            {
                CollectExpandedPaths(root);
            }
        }

        private void CollectExpandedPaths(FileTreeItem item)
        {
            if (item == null || !item.IsFolder)
                return;

            if (item.IsExpanded && !string.IsNullOrWhiteSpace(item.Path))
            {
                _expandedPaths.Add(item.Path);
            }

            // Recursion continues through collapsed folders, so an expanded subfolder inside a
            // collapsed parent is still remembered.
            foreach (var child in item.Children)
            {
                CollectExpandedPaths(child);
            }
        }

        private void RestoreExpansionState(FileTreeItem item)
        {
            if (item == null || !item.IsFolder)
                return;

            // Subscribing before setting IsExpanded means the change below also reaches the
            // handler, which adds a path that is already in the set.
            SubscribeToExpansionChanges(item);

            // Folders are only ever opened here, never closed; a folder not in the set keeps the
            // IsExpanded it was created with.
            if (!string.IsNullOrWhiteSpace(item.Path) && _expandedPaths.Contains(item.Path))
            {
                item.IsExpanded = true;
            }

            foreach (var child in item.Children)
            {
                RestoreExpansionState(child);
            }
        }

        private void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Recorded on every press, double-clicks included, as the origin for drag detection.
            _dragStartPoint = e.GetPosition(TreeView);

            // Handle double-click to open files
            if (e.ClickCount == 2)
            {
                var element = e.OriginalSource as DependencyObject;
                // The click lands on an inner visual such as text or an icon, so the code walks up
                // the visual tree to the enclosing TreeViewItem.
                while (element != null && !(element is TreeViewItem))
                {
                    element = System.Windows.Media.VisualTreeHelper.GetParent(element);
                }

                if (element is TreeViewItem item)
                {
                    // Only files are opened. A double-click on a folder is left unhandled so the
                    // TreeView's own handling still runs.
                    if (item.DataContext is FileTreeItem fileItem && !fileItem.IsFolder)
                    {
                        if (!string.IsNullOrWhiteSpace(fileItem.Path))
                        {
                            OpenFile(fileItem.Path);
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        private void OpenFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    // UseShellExecute lets the shell open the file with its associated
                    // application. A path that no longer exists is skipped without a message.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not open file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private FileTreeItem GetSelectedItem()
        {
            return TreeView.SelectedItem as FileTreeItem;
        }

        private string GetRootPath()
        {
            // Returns null when nothing is loaded, the tree was cleared, or ItemsSource holds some
            // other collection type.
            if (TreeView.ItemsSource is System.Collections.ObjectModel.ObservableCollection<FileTreeItem> items && items.Count > 0)
            {
                return items[0].Path;
            }
            return null;
        }

        private void MenuItem_NewFolder_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedItem();
            // Target folder rule, shared with paste: a selected folder itself, else a selected
            // file's parent, else the root. For example, selecting C:\p\a.txt targets C:\p.
            string targetFolder = selected?.IsFolder == true ? selected.Path :
                                  selected != null ? Path.GetDirectoryName(selected.Path) :
                                  GetRootPath();

            if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
                return;

            try
            {
                string baseName = "New Folder";
                string newPath = Path.Combine(targetFolder, baseName);
                int counter = 1;

                // The first free name wins: "New Folder", then "New Folder (1)", "New Folder (2)"
                // and so on.
                while (Directory.Exists(newPath))
                {
                    newPath = Path.Combine(targetFolder, $"{baseName} ({counter++})");
                }

                Directory.CreateDirectory(newPath);
                RefreshTree();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not create folder: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MenuItem_Cut_Click(object sender, RoutedEventArgs e)
        {
            // The command handlers never read their event arguments, so null is passed.
            CutCommand_Executed(sender, null);
        }

        private void MenuItem_Copy_Click(object sender, RoutedEventArgs e)
        {
            CopyCommand_Executed(sender, null);
        }

        private void MenuItem_Paste_Click(object sender, RoutedEventArgs e)
        {
            PasteCommand_Executed(sender, null);
        }

        private void MenuItem_Rename_Click(object sender, RoutedEventArgs e)
        {
            RenameCommand_Executed(sender, null);
        }

        private void MenuItem_Delete_Click(object sender, RoutedEventArgs e)
        {
            DeleteCommand_Executed(sender, null);
        }

        private void MenuItem_OpenInExplorer_Click(object sender, RoutedEventArgs e)
        {
            string path = GetSelectedItem()?.Path ?? GetRootPath();
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                // A folder opens in Explorer; a file opens its parent folder with the file
                // selected via the /select switch.
                if (Directory.Exists(path))
                {
                    Process.Start("explorer.exe", path);
                }
                else if (File.Exists(path))
                {
                    Process.Start("explorer.exe", $"/select,\"{path}\"");
                }
            }
            catch
            {
            }
        }

        private void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var selected = GetSelectedItem();
            if (selected == null || string.IsNullOrWhiteSpace(selected.Path))
                return;

            // Only the single selected path is kept; any earlier copy or cut is discarded.
            _clipboardPaths.Clear();
            _clipboardPaths.Add(selected.Path);
            _isCutOperation = false;

            // Putting the path on the system clipboard as a file drop list lets other programs
            // such as Explorer paste it.
            Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { selected.Path });
        }

        private void CutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var selected = GetSelectedItem();
            if (selected == null || string.IsNullOrWhiteSpace(selected.Path))
                return;

            _clipboardPaths.Clear();
            _clipboardPaths.Add(selected.Path);
            // Identical to copy except for this flag. The system clipboard entry carries no cut
            // marker, so only paste in this control moves the item.
            _isCutOperation = true;

            Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { selected.Path });
        }

        private void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var selected = GetSelectedItem();
            string targetFolder = selected?.IsFolder == true ? selected.Path :
                                  selected != null ? Path.GetDirectoryName(selected.Path) :
                                  GetRootPath();

            if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
                return;

            var sourcePaths = new List<string>();
            // A file drop list on the system clipboard takes priority; the private list is used
            // only when the clipboard has none.
            if (Clipboard.ContainsFileDropList())
            {
                var clipboardPaths = Clipboard.GetFileDropList();
                if (clipboardPaths != null)
                {
                    foreach (string path in clipboardPaths)
                    {
                        if (!string.IsNullOrWhiteSpace(path))
                            sourcePaths.Add(path);
                    }
                }
            }
            else if (_clipboardPaths.Count > 0)
            {
                sourcePaths.AddRange(_clipboardPaths);
            }

            if (sourcePaths.Count == 0)
                return;

            try
            {
                foreach (string sourcePath in sourcePaths)
                {
                    // Sources deleted or moved since the copy are skipped rather than failing the
                    // whole paste.
                    if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
                        continue;

                    string fileName = Path.GetFileName(sourcePath);
                    string destPath = Path.Combine(targetFolder, fileName);

                    // What was cut and is pasted where it already is stays as it is
                    if (_isCutOperation && _clipboardPaths.Contains(sourcePath) && string.Equals(sourcePath, destPath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Handle name conflicts
                    if (File.Exists(destPath) || Directory.Exists(destPath))
                    {
                        // Conflicts get a numbered suffix before the extension: "b.txt" becomes "b
                        // (1).txt", then "b (2).txt". A folder named "v1.2" is split as "v1" and
                        // ".2" and becomes "v1 (1).2".
                        string extension = Path.GetExtension(fileName);
                        string baseName = Path.GetFileNameWithoutExtension(fileName);
                        int counter = 1;
                        // The do-while tries at least one suffix, since the unsuffixed name is
                        // already known to be taken.
                        do
                        {
                            destPath = Path.Combine(targetFolder, $"{baseName} ({counter++}){extension}");
                        } while (File.Exists(destPath) || Directory.Exists(destPath));
                    }

                    // Only what was cut here moves; files copied elsewhere since are copied
                    if (_isCutOperation && _clipboardPaths.Contains(sourcePath))
                    {
                        // A move within one volume keeps the entry; directories and files need
                        // different Move calls.
                        if (Directory.Exists(sourcePath))
                        {
                            Directory.Move(sourcePath, destPath);
                        }
                        else
                        {
                            File.Move(sourcePath, destPath);
                        }
                    }
                    else
                    {
                        if (Directory.Exists(sourcePath))
                        {
                            // Folder copies go through the VisualBasic FileSystem helper with
                            // AllDialogs, which shows the shell's progress and error dialogs.
                            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(
                                sourcePath,
                                destPath,
                                Microsoft.VisualBasic.FileIO.UIOption.AllDialogs);
                        }
                        else
                        {
                            // File.Copy does not overwrite here, but destPath was already made
                            // free above.
                            File.Copy(sourcePath, destPath);
                        }
                    }
                }

                // After a cut is pasted, the sources are gone from their old paths. A later paste
                // of the same system clipboard skips them at the existence check.
                if (_isCutOperation)
                {
                    _clipboardPaths.Clear();
                    _isCutOperation = false;
                }

                RefreshTree();
            }
            catch (Exception ex)
            {
                // An exception stops the loop; items already moved or copied stay where they are,
                // and the tree is not refreshed.
                MessageBox.Show($"Paste failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var selected = GetSelectedItem();
            if (selected == null || string.IsNullOrWhiteSpace(selected.Path))
                return;

            // Nothing is removed unless the user answers Yes.
            var result = MessageBox.Show($"Delete '{selected.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // Both branches send the entry to the Recycle Bin instead of deleting it
                // permanently, and show only error dialogs.
                if (Directory.Exists(selected.Path))
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                        selected.Path,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
                else if (File.Exists(selected.Path))
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                        selected.Path,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }

                RefreshTree();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Delete failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RenameCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var selected = GetSelectedItem();
            if (selected == null || string.IsNullOrWhiteSpace(selected.Path))
                return;

            // This only switches the item into edit mode; the disk change happens later in
            // CommitRename when the IsRenameTextBox box commits.
            selected.IsEditing = true;
        }

        private void TreeView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _isDragging)
                return;

            Vector delta = _dragStartPoint - e.GetPosition(TreeView);
            // A drag starts only once the pointer, with the left button held, moves past the
            // system drag thresholds on either axis from the press point.
            if (Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // The dragged path is the tree's selected item.
                var selected = GetSelectedItem();
                if (selected == null || string.IsNullOrWhiteSpace(selected.Path))
                    return;

                _isDragging = true;

                DataObject dataObject = new DataObject(DataFormats.FileDrop, new[] { selected.Path });
                // DoDragDrop blocks until the drop completes or is cancelled, so resetting the
                // flag afterwards covers the whole drag.
                DragDrop.DoDragDrop(TreeView, dataObject, DragDropEffects.Copy | DragDropEffects.Move);

                _isDragging = false;
            }
        }

        private void TreeView_DragOver(object sender, DragEventArgs e)
        {
            // The default is no drop; only a file drop list over a folder item is accepted.
            e.Effects = DragDropEffects.None;

            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            Point position = e.GetPosition(TreeView);
            var item = GetTreeViewItemAt(position);
            if (item?.DataContext is FileTreeItem fileItem && fileItem.IsFolder)
            {
                // Holding Ctrl offers copy; otherwise the drop is a move.
                bool isCopy = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
                e.Effects = isCopy ? DragDropEffects.Copy : DragDropEffects.Move;
            }

            // Marked handled so the TreeView's default drag handling does not replace the effect
            // set here.
            e.Handled = true;
        }

        private void TreeView_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            string[] droppedPaths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (droppedPaths == null || droppedPaths.Length == 0)
                return;

            Point position = e.GetPosition(TreeView);
            var item = GetTreeViewItemAt(position);
            string targetFolder;

            // Dropping on a file or on empty space targets the root folder instead of the item
            // under the pointer.
            if (item?.DataContext is FileTreeItem fileItem && fileItem.IsFolder)
            {
                targetFolder = fileItem.Path;
            }
            else
            {
                targetFolder = GetRootPath();
            }

            if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
                return;

            // Ctrl is read again at drop time, so releasing or pressing it mid-drag changes the
            // result.
            bool isCopy = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;

            try
            {
                foreach (string sourcePath in droppedPaths)
                {
                    if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
                        continue;

                    string fileName = Path.GetFileName(sourcePath);
                    string destPath = Path.Combine(targetFolder, fileName);

                    // An item dropped into the folder it already lives in is skipped. For example,
                    // C:\p\a.txt dropped on C:\p maps to itself.
                    if (string.Equals(sourcePath, destPath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Handle name conflicts
                    if (File.Exists(destPath) || Directory.Exists(destPath))
                    {
                        // Same numbered-suffix scheme as paste, so a dropped item never overwrites
                        // an existing entry.
                        string extension = Path.GetExtension(fileName);
                        string baseName = Path.GetFileNameWithoutExtension(fileName);
                        int counter = 1;
                        do
                        {
                            destPath = Path.Combine(targetFolder, $"{baseName} ({counter++}){extension}");
                        } while (File.Exists(destPath) || Directory.Exists(destPath));
                    }

                    if (isCopy)
                    {
                        if (Directory.Exists(sourcePath))
                        {
                            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(
                                sourcePath,
                                destPath,
                                Microsoft.VisualBasic.FileIO.UIOption.AllDialogs);
                        }
                        else
                        {
                            File.Copy(sourcePath, destPath);
                        }
                    }
                    else
                    {
                        if (Directory.Exists(sourcePath))
                        {
                            Directory.Move(sourcePath, destPath);
                        }
                        else
                        {
                            File.Move(sourcePath, destPath);
                        }
                    }
                }

                RefreshTree();
            }
            catch (Exception ex)
            {
                // A failure stops the remaining items; earlier moves or copies are kept, and the
                // tree is not refreshed.
                MessageBox.Show($"Operation failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private TreeViewItem GetTreeViewItemAt(Point position)
        {
            // Hit testing returns the innermost visual at the point; the loop climbs to its
            // TreeViewItem, or returns null over empty space.
            var hitTestResult = System.Windows.Media.VisualTreeHelper.HitTest(TreeView, position);
            if (hitTestResult == null)
                return null;

            DependencyObject visual = hitTestResult.VisualHit;
            while (visual != null && !(visual is TreeViewItem))
            {
                visual = System.Windows.Media.VisualTreeHelper.GetParent(visual);
            }

            return visual as TreeViewItem;
        }

        private void RefreshTree()
        {
            string rootPath = GetRootPath();
            // With no loaded root there is nothing to reload, so an empty tree stays empty.
            if (!string.IsNullOrWhiteSpace(rootPath))
            {
                LoadTree(rootPath);
            }
        }
    }
}
