/*
 * Dialog that edits a document's title, type and note: the constructor fills the boxes from the
 * given document, and saving writes the trimmed values back onto that same object and closes with
 * a true result, but only when the title is not blank.
 */
using System.Windows;
using System.Windows.Controls;

namespace StaffFolio;

/// <summary>What a document is called on record, which kind it is, and anything to
/// say about it. Opens with the name selected so it can be typed over.</summary>
public partial class DocumentWindow : Window
{
    public EmployeeDocument Document { get; }

    public DocumentWindow(EmployeeDocument document)
    {
        InitializeComponent();
        Document = document;
        var choices = document.Section == EmployeeDocument.Confidential ? Choices.ConfidentialDocumentTypes : Choices.GeneralDocumentTypes;
        TypeBox.ItemsSource = choices;
        // A category missing from this section's list falls back to the list's last choice.
        TypeBox.SelectedItem = choices.Contains(document.Category) ? document.Category : choices[^1];
        FileText.Text = "File: " + document.OriginalName;
        TitleBox.Text = document.Title;
        NoteBox.Text = document.Note;
        Loaded += (_, _) =>
        {
            TitleBox.Focus();
            TitleBox.SelectAll();
        };
    }

    void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A title of only spaces counts as empty and keeps the dialog open with no result set.
        if (TitleBox.Text.Trim().Length == 0)
        {
            System.Windows.MessageBox.Show(this, "Please enter a name for this document.",
                "Staff Folio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            TitleBox.Focus();
            return;
        }
        Document.Title = TitleBox.Text.Trim();
        Document.Category = (string)TypeBox.SelectedItem;
        Document.Note = NoteBox.Text.Trim();
        DialogResult = true;
    }
}
