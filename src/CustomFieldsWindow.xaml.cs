/*
 * Shows the custom fields from the database in a grid, where the user can add, edit, delete and
 * reorder them. Each change is written to the database at once, then Reload reads the list again
 * and reselects the field concerned. Edits go through CustomFieldWindow, which gets the current
 * list for its duplicate-name check and the count of stored values that locks the kind.
 */
using System.Windows;

namespace StaffFolio;

/// <summary>
/// The list of custom fields - what the agency asks of every employee on top of
/// the fields Staff Folio has always recorded.
/// </summary>
public partial class CustomFieldsWindow : Window
{
    private readonly Database _db;
    /// <summary>
    /// This one list is the grid's source, the list the edit dialog checks names against, and the
    /// list Move reorders; Reload replaces it.
    /// </summary>
    private List<CustomField> _fields = new();

    public CustomFieldsWindow(Database db)
    {
        InitializeComponent();
        _db = db;
        Reload(0);
    }

    private void Reload(long selectId)
    {
        _fields = _db.GetCustomFields();
        FieldGrid.ItemsSource = _fields;
        // Passing 0 leaves nothing selected, because a saved field has a nonzero Id.
        FieldGrid.SelectedItem = _fields.FirstOrDefault(f => f.Id == selectId);
    }

    private CustomField? Selected()
    {
        if (FieldGrid.SelectedItem is CustomField f) return f;
        Tell("Click a field in the list first.");
        return null;
    }

    private void Add_Click(object sender, RoutedEventArgs e) => Edit(new CustomField());

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is CustomField f) Edit(f);
    }

    private void FieldGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Unlike Selected, this stays silent when nothing is selected, so a double-click on empty
        // space shows no message.
        if (FieldGrid.SelectedItem is CustomField f) Edit(f);
    }

    private void Edit(CustomField field)
    {
        // A new field has Id 0 and no stored values, so the database is not asked for a count.
        var dlg = new CustomFieldWindow(field, _fields, field.Id == 0 ? 0 : _db.CountCustomValues(field.Id)) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        _db.SaveCustomField(dlg.Field);
        Reload(dlg.Field.Id);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not CustomField f) return;
        int used = _db.CountCustomValues(f.Id);
        string entries = used switch
        {
            0 => "No employee has anything entered in it.",
            1 => "1 employee has something entered in it. That entry will be deleted too.",
            _ => $"{used} employees have something entered in it. Those entries will be deleted too."
        };
        // The default button is No, so pressing Enter does not delete.
        if (MessageBox.Show(this, $"Delete the field \"{f.Name}\"?\n\n{entries}\n\nThis cannot be undone.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _db.DeleteCustomField(f.Id);
        Reload(0);
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int step)
    {
        if (Selected() is not CustomField f) return;
        // With A, B, C and B selected, Move(-1) gives at 1, to 0 and the order B, A, C; Move(1) on
        // C gives to 3, equal to Count, and is ignored.
        int at = _fields.IndexOf(f), to = at + step;
        if (to < 0 || to >= _fields.Count) return;
        _fields.RemoveAt(at);
        _fields.Insert(to, f);
        // The ids of every field are sent in their new order, not just the two that swapped.
        _db.SetCustomFieldOrder(_fields.Select(x => x.Id));
        Reload(f.Id);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
