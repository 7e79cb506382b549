/*
 * A dialog that edits one CustomField in place. The constructor fills the name, kind and choices
 * from the field, and it locks the kind when inUse is above zero. Changing the kind shows or hides
 * the choices panel. Save checks the name against the other fields and, for a pick list, asks for
 * at least one choice. Only then does it write into Field and close with DialogResult true, so the
 * caller reads Field afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace StaffFolio;

/// <summary>
/// One custom field - its name, its kind, and for a pick list its choices.
/// Once a field is in use its kind is locked.
/// </summary>
public partial class CustomFieldWindow : Window
{
    private readonly List<CustomField> _existing;

    public CustomField Field { get; }

    public CustomFieldWindow(CustomField field, List<CustomField> existing, int inUse)
    {
        InitializeComponent();
        Field = field;
        _existing = existing;
        Title = field.Id == 0 ? "Add a Custom Field" : "Custom Field";
        NameBox.Text = field.Name;
        TypeBox.ItemsSource = CustomFields.Types;
        TypeBox.SelectedItem = field.Type;
        ChoicesBox.Text = string.Join(Environment.NewLine, field.ChoiceList);
        // inUse counts the employees holding a value in this field, and any count above zero
        // disables the kind box.
        if (inUse > 0)
        {
            TypeBox.IsEnabled = false;
            TypeNote.Text = inUse == 1
                ? "1 employee has an entry in this field, so its kind cannot be changed."
                : $"{inUse} employees have an entry in this field, so its kind cannot be changed.";
            TypeNote.Visibility = Visibility.Visible;
        }
        ShowChoices();
        Loaded += (_, _) => NameBox.Focus();
    }

    private void Type_Changed(object sender, SelectionChangedEventArgs e) => ShowChoices();

    private void ShowChoices()
    {
        if (ChoicesPanel == null) return;
        ChoicesPanel.Visibility = TypeBox.SelectedItem is string t && t == CustomFields.List
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        // With nothing selected, the field is saved as Text.
        string type = TypeBox.SelectedItem as string ?? CustomFields.Text;
        if (CustomFields.NameProblem(name, Field.Id, _existing) is string bad)
        { Tell(bad); NameBox.Focus(); return; }

        // probe is a throwaway field used only to run ChoiceList's trimming and de-duplication on
        // the typed text, and stripping "\r" leaves the '\n' breaks ChoiceList splits on; for
        // example "Day\r\nnight\r\nday" gives Day and night, saved as "Day\nnight".
        var probe = new CustomField { Type = type, Choices = type == CustomFields.List ? ChoicesBox.Text.Replace("\r", "") : "" };
        if (type == CustomFields.List && probe.ChoiceList.Count == 0)
        { Tell("Please type at least one choice, one on each line."); ChoicesBox.Focus(); return; }

        // Field is changed only after both checks pass, so a refused save leaves the caller's
        // object untouched.
        Field.Name = name;
        Field.Type = type;
        Field.Choices = string.Join("\n", probe.ChoiceList);
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
