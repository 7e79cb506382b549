/*
 * Shows the legal documents in a window, either to be accepted or just read. The constructor's
 * flag picks the mode: accepting shows the Accept panel, reading shows only a Close panel. Each
 * document becomes a read-only tab, and a banner appears when LegalDocuments reports a draft.
 * Callers check Accepted after the window closes; it stays false unless Accept was clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StaffFolio;

/// <summary>
/// Staff Folio's license agreement and privacy policy. Shown
/// once, before the app is used, and again for reading.
/// </summary>
public partial class AcceptanceWindow : Window
{
    /// <summary>
    /// Kept so Accept_Click records acceptance of the same list that was shown.
    /// </summary>
    readonly List<LegalDocuments.Document> _documents;

    /// <summary>The person clicked Accept.</summary>
    public bool Accepted { get; private set; }

    public AcceptanceWindow(List<LegalDocuments.Document> documents, bool toAccept)
    {
        InitializeComponent();
        _documents = documents;

        HeadingText.Text = toAccept
            ? "Before you start"
            : "License Agreement and Privacy Policy";
        ExplainText.Text = toAccept
            ? "Please read the two documents below. Staff Folio can be used once you accept them."
            : "These are the documents that were accepted when Staff Folio was first started on this PC.";

        AcceptPanel.Visibility = toAccept ? Visibility.Visible : Visibility.Collapsed;
        ClosePanel.Visibility = toAccept ? Visibility.Collapsed : Visibility.Visible;

        DraftBanner.Visibility = LegalDocuments.IsDraft(documents)
            ? Visibility.Visible : Visibility.Collapsed;
        DraftText.Text = LegalDocuments.DraftNotice(documents);

        foreach (LegalDocuments.Document doc in documents)
        {
            // A document flagged Missing still gets its own tab, with a placeholder message
            // instead of its text.
            Tabs.Items.Add(new TabItem
            {
                Header = doc.Name,
                Padding = new Thickness(14, 6, 14, 6),
                Content = new TextBox
                {
                    Text = doc.Missing
                        ? "This document is missing from this copy of Staff Folio."
                        : doc.Text,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(12),
                    FontSize = 13.5,
                    Background = Brushes.White,
                },
            });
        }
        Tabs.SelectedIndex = 0;
    }

    /// <summary>
    /// IsChecked is a bool?, so comparing with true treats a null state as unchecked.
    /// </summary>
    void Read_Click(object sender, RoutedEventArgs e) =>
        AcceptButton.IsEnabled = ReadBox.IsChecked == true;

    void Accept_Click(object sender, RoutedEventArgs e)
    {
        // ToString(3) keeps three version parts, such as "2.1.0"; with no version an empty string
        // is passed instead.
        string version = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3) ?? "";
        // A failed save only brings up a warning; the person is still let in for this run.
        if (!LegalDocuments.RecordAcceptance(LicenseStore.Default, _documents, DateTime.Now, version))
        {
            MessageBox.Show(this,
                "Staff Folio could not record your acceptance on this PC, so it will ask again next time.",
                "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Accepted = true;
        Close();
    }

    /// <summary>
    /// Closing without setting Accepted leaves it false, which the caller reads as declined.
    /// </summary>
    void Decline_Click(object sender, RoutedEventArgs e) => Close();

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
