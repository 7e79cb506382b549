/*
 * Loads the saved reminder settings into three day boxes and adds one check box per reminder kind.
 * Save then checks each day count and gathers the unchecked kinds into Off. It writes a newly
 * built settings object back to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace StaffFolio;

/// <summary>
/// Lets the user choose which reminders show, and how far ahead the
/// "coming up" reminders look.
/// </summary>
public partial class ReminderSetupWindow : Window
{
    private readonly Database _db;
    /// <summary>
    /// Keyed by kind name so Save can turn each box back into its kind. It is filled in the
    /// constructor in Reminders.Kinds order.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _kinds = new();

    public ReminderSetupWindow(Database db)
    {
        InitializeComponent();
        _db = db;

        ReminderSettings current = Reminders.Load(db);
        ExpiringBox.Text = current.ExpiringDays.ToString();
        ReviewBox.Text = current.ReviewDays.ToString();
        AnniversaryBox.Text = current.AnniversaryDays.ToString();

        foreach (string kind in Reminders.Kinds)
        {
            CheckBox box = new() { Content = kind, IsChecked = current.Shows(kind), FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
            _kinds[kind] = box;
            KindPanel.Children.Add(box);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A new object is filled from the boxes rather than changing the loaded settings.
        ReminderSettings settings = new();

        (TextBox box, Action<int> store)[] fields =
        {
            (ExpiringBox, d => settings.ExpiringDays = d),
            (ReviewBox, d => settings.ReviewDays = d),
            (AnniversaryBox, d => settings.AnniversaryDays = d),
        };
        // The boxes are checked in this order, and the first bad one stops the save with nothing
        // written and the focus on that box. For example "-3" or "12.5" fails, while " 30 " is
        // trimmed and passes if 30 is no more than MostDays.
        foreach (var (box, store) in fields)
        {
            if (!int.TryParse(box.Text.Trim(), out int days) || days < 0 || days > Reminders.MostDays)
            {
                MessageBox.Show(this, $"Please enter the days as a whole number from 0 to {Reminders.MostDays}.",
                    "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
                box.Focus();
                return;
            }
            store(days);
        }

        foreach (var (kind, box) in _kinds)
        {
            // Only unchecked kinds are recorded, and an IsChecked of null also counts as off.
            if (box.IsChecked != true) settings.Off.Add(kind);
        }

        Reminders.Save(_db, settings);
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
