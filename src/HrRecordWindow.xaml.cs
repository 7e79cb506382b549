using System.Windows;

namespace StaffFolio;

public partial class HrRecordWindow : Window
{
    private readonly RecordLabels _labels;

    public HrRecord Record { get; }

    /// <summary>
    /// The fields are labelled by the record's kind (HR.cs). Edits go into the record passed in
    /// only when Save succeeds, so closing the window any other way leaves it unchanged.
    /// </summary>
    public HrRecordWindow(HrRecord record, List<string> categories)
    {
        InitializeComponent();
        Record = record;
        _labels = HrRecords.For(record.Kind);

        Title = _labels.WindowTitle;
        TitleLabel.Text = _labels.Title;
        DateLabel.Text = _labels.Date;
        DetailLabel.Text = _labels.Detail;
        // A null label hides its field.
        Show(CategoryPanel, CategoryLabel, _labels.Category);
        Show(PersonPanel, PersonLabel, _labels.Person);
        Show(ReferencePanel, ReferenceLabel, _labels.Reference);
        Show(Date2Panel, Date2Label, _labels.Date2);

        // The kind's own suggestions first, then the categories already used.
        CategoryBox.ItemsSource = (_labels.Suggestions ?? []).Concat(categories)
            .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        TitleBox.Text = record.Title;
        CategoryBox.Text = record.Category;
        PersonBox.Text = record.Person;
        ReferenceBox.Text = record.Reference;
        DateBox.SelectedDate = record.Date;
        Date2Box.SelectedDate = record.Date2;
        DetailBox.Text = record.Detail;
    }

    private static void Show(FrameworkElement panel, System.Windows.Controls.TextBlock label, string? text)
    {
        panel.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        label.Text = text ?? "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The required fields are checked before anything is written, so a refusal changes nothing.
        if (_labels.TitleRequired && TitleBox.Text.Trim().Length == 0)
        {
            Tell("Please fill in " + _labels.Title.TrimEnd(' ', '*') + ".");
            TitleBox.Focus();
            return;
        }
        if (_labels.DateRequired && DateBox.SelectedDate is null)
        {
            Tell("Please choose the " + _labels.Date.TrimEnd(' ', '*').ToLowerInvariant() + ".");
            DateBox.Focus();
            return;
        }

        Record.Title = TitleBox.Text.Trim();
        Record.Category = (CategoryBox.Text ?? "").Trim();
        Record.Person = PersonBox.Text.Trim();
        Record.Reference = ReferenceBox.Text.Trim();
        Record.Date = DateBox.SelectedDate;
        Record.Date2 = Date2Box.SelectedDate;
        Record.Detail = DetailBox.Text.Trim();
        DialogResult = true;
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
