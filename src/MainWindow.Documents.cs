using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace StaffFolio
{
    public partial class MainWindow : Window
    {
        // Each tab's document list is its own grid, picked by the section it shows.
        DataGrid GridFor(string section) => section == EmployeeDocument.Confidential ? ConfidentialGrid : DocumentsGrid;

        void LoadDocuments()
        {
            foreach (var section in new[] { EmployeeDocument.General, EmployeeDocument.Confidential })
                GridFor(section).ItemsSource = HasSavedEmployee
                    ? _db.GetDocuments(_current.Id, section).Select(Vault.ForScreen).ToList()
                    : new List<EmployeeDocument>();
        }

        EmployeeDocument SelectedDocument(string section)
        {
            // Returns null after telling the user, so callers only need to return.
            if (GridFor(section).SelectedItem is EmployeeDocument d) return d;
            Tell("Click a document in the list first.");
            return null;
        }

        void UploadDocument_Click(object sender, RoutedEventArgs e)
        {
            // Documents are attached to _current.Id, so nothing happens until the employee has
            // been saved.
            if (!HasSavedEmployee) return;
            var dialog = new OpenFileDialog
            {
                Title = "Choose a document to add",
                Filter = "Documents and pictures|*.pdf;*.doc;*.docx;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp"
                       + "|All files|*.*"
            };
            if (dialog.ShowDialog(this) != true) return;

            // Files in a OneDrive folder are refused early, rather than copying a cloud placeholder out or
            // tripping over the move's own undo logic later.
            if (DocumentStore.IsOneDrivePath(dialog.FileName))
            {
                Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\n"
                    + "Copy the file to a folder on this computer (for example the Desktop or Downloads, if they are not in OneDrive) and try again.");
                return;
            }

            // With move false, the user's chosen file is copied and stays where it was.
            AddDocument(SectionOf(sender), dialog.FileName,
                Path.GetFileNameWithoutExtension(dialog.FileName), move: false);
        }

        void ScanDocument_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            var path = ScanService.ScanToPdf(this, DocumentStore.TempFolder(_db));
            if (path == null) return;
            AddDocument(SectionOf(sender), path, "Scanned document", move: true); // it lived in our own temp folder, so remove it afterwards
        }

        void AddDocument(string section, string sourcePath, string suggestedTitle, bool move)
        {
            var doc = new EmployeeDocument
            {
                EmployeeId = _current.Id,
                Section = section,
                Title = suggestedTitle,
                OriginalName = Path.GetFileName(sourcePath)
            };

            var window = new DocumentWindow(doc) { Owner = this };
            if (window.ShowDialog() != true)
            {
                // With move set, the source is the scan's own temp file, so cancelling deletes it
                // instead of leaving it behind in the temp folder.
                if (move) File.Delete(sourcePath);
                return;
            }

            // The file is only imported once the details dialog is confirmed, so cancelling leaves
            // the store untouched.
            doc.StoredPath = DocumentStore.Import(_db, doc.EmployeeId, section, sourcePath, move);
            Vault.SaveNewDocument(_db, doc);
            LoadDocuments();
        }

        void OpenDocument_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            if (SelectedDocument(SectionOf(sender)) is not EmployeeDocument doc) return;

            // The stored path has to be resolved to a full path before anything can open it.
            var path = DocumentStore.FullPath(_db, doc.StoredPath);
            if (!Secure.Exists(path)) { Tell("The file for this document could not be found. It may have been removed from the company's folder outside Staff Folio."); return; }

            // Opening uses a working copy rather than the stored file itself, so editing or saving the
            // viewer's copy can never alter a filed document.
            try
            {
                // Stored files ending in ".locked" are decrypted into a view copy; all others are
                // copied as they are.
                if (doc.StoredPath.EndsWith(Vault.LockedExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // Without a vault key a locked file cannot be decrypted, so opening stops here
                    // without a message.
                    if (Vault.Key == null) return;
                    path = Vault.ViewCopy(_db, Vault.Key, path, doc.OriginalName);
                }
                else
                    path = Secure.WorkingCopy(_db, path, doc.OriginalName.Length > 0 ? doc.OriginalName : Path.GetFileName(doc.StoredPath));
                // UseShellExecute hands the copy to whatever program Windows associates with its
                // extension.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
                                       or System.ComponentModel.Win32Exception)
            {
                Tell("This document could not be opened:\n\n" + ex.Message);
            }
        }

        // Double-clicking a row opens it, the same as the Open button beside the list does. This reuses OpenDocument_Click
        // itself (it only looks up the grid's selected item, which is already set by the time the mouse-up of a
        // double-click lands), so opening by double-click can never drift apart from Open's own routine.
        void DocumentGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Requiring a selected row keeps a double-click on a header or empty space from
            // raising the "click a document" prompt.
            if (((DataGrid)sender).SelectedItem is EmployeeDocument) OpenDocument_Click(sender, e);
        }

        void EditDocument_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            if (SelectedDocument(SectionOf(sender)) is not EmployeeDocument doc) return;

            var window = new DocumentWindow(doc) { Owner = this };
            if (window.ShowDialog() == true)
            {
                var edited = window.Document;
                // A confidential document's wording is sealed again before saving whenever the vault key is available.
                if (edited.Section == EmployeeDocument.Confidential && Vault.Key != null)
                    Vault.SealWording(Vault.Key, edited);
                _db.SaveDocument(edited);
            }
            // Reloads even when the dialog is cancelled, so the grid shows what is actually stored
            // rather than any in-memory changes.
            LoadDocuments();
        }

        void DeleteDocument_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            if (SelectedDocument(SectionOf(sender)) is not EmployeeDocument doc) return;

            var answer = MessageBox.Show(this,
                $"Delete \"{doc.Title}\"?\n\nThe stored file will be removed from this employee's file. This cannot be undone.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            // No is the default button, so pressing Enter does not delete.
            if (answer != MessageBoxResult.Yes) return;

            // The stored file is removed before the row, so if this call throws, the document
            // record stays listed.
            DocumentStore.Delete(_db, doc.StoredPath);
            _db.DeleteDocument(doc.Id);
            LoadDocuments();
        }
    }
}
