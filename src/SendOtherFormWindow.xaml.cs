using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace StaffFolio;

/// <summary>
/// Asks which other form goes to which employee. A message is kept per kind of form, for the
/// same reason the onboarding message is kept: so it is not retyped every time.
/// </summary>
public partial class SendOtherFormWindow : Window
{
	/// <summary>
	/// Each message as it stands being written, by the kind of form it is for.
	/// </summary>
	private readonly Dictionary<string, string> _typed = new();

	private readonly Company _company;
	private readonly Func<string, string> _savedMessage;
	/// <summary>
	/// Null until the first form is chosen, so nothing is put away for it.
	/// </summary>
	private string _shownKind;

	/// <summary>
	/// The form to be sent, as its kind.
	/// </summary>
	public string Kind => FormBox.SelectedItem as string;

	/// <summary>
	/// The employee it is for, or nothing when none is chosen.
	/// </summary>
	public Employee Employee => (EmployeeBox.SelectedItem as Choice)?.Employee;

	public string Email => EmailBox.Text.Trim();

	public string Message => MessageTextBox.Text.Trim();

	/// <summary>
	/// The message in the form in which it is saved: nothing when the
	/// default one still stands, and against that form rather than a single fixed one.
	/// </summary>
	public string MessageToKeep
	{
		get
		{
			// The message is compared with the default for the chosen form.
			return Message == OtherForms.DefaultMessage(Kind, _company) ? "" : Message;
		}
	}

	public SendOtherFormWindow(Company company, IEnumerable<Employee> employees,
		Employee open, Func<string, string> savedMessage)
	{
		InitializeComponent();
		// These must be set before FormBox is given a selection, because that selection calls
		// Form_Changed, which uses both.
		_company = company;
		_savedMessage = savedMessage;

		var choices = employees
			.OrderBy(e => e.LastName, StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(e => e.FirstName, StringComparer.CurrentCultureIgnoreCase)
			.Select(e => new Choice(e, (e.LastName + ", " + e.FirstName).Trim(' ', ',')))
			.ToList();
		EmployeeBox.ItemsSource = choices;
		// Setting the selection calls Employee_Changed, which fills in the address. Nothing is
		// selected when open is null or not in the list.
		EmployeeBox.SelectedItem = choices.FirstOrDefault(c => c.Employee.Id == open?.Id);

		FormBox.ItemsSource = OtherForms.Kinds;
		FormBox.SelectedIndex = 0;
	}

	/// <summary>
	/// The message of the form that was chosen, having first put away what had been written
	/// for the other one, so that neither is lost.
	/// </summary>
	private void Form_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (!(FormBox.SelectedItem is string kind)) return;

		// The raw text is kept, untrimmed, as it stood in the box.
		if (_shownKind != null) _typed[_shownKind] = MessageTextBox.Text;

		_shownKind = kind;
		string saved = _savedMessage(kind);
		// The order is: text typed in this window, then the saved message, then the default.
		MessageTextBox.Text = _typed.TryGetValue(kind, out string typed)
			? typed
			: saved.Trim().Length > 0 ? saved : OtherForms.DefaultMessage(kind, _company);
	}

	private void Employee_Changed(object sender, SelectionChangedEventArgs e)
	{
		// The address on the employee's record is filled in when the employee is chosen.
		if (Employee != null) EmailBox.Text = Employee.Email.Trim();
	}

	private void Open_Click(object sender, RoutedEventArgs e)
	{
		if (Employee == null) { Tell("Please choose the employee."); return; }

		if (!IncomingForms.LooksLikeEmail(Email))
		{
			Tell(Email.Length == 0 ? "Please type the employee's email address."
				: "\"" + Email + "\" does not look like an email address. Please check it.");
			EmailBox.Focus();
			return;
		}

		if (Message.Length == 0) { Tell("Please type the message."); MessageTextBox.Focus(); return; }

		DialogResult = true;
	}

	private void Tell(string message) =>
		MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Warning);

	/// <summary>
	/// An employee in the list, shown by name.
	/// </summary>
	private sealed record Choice(Employee Employee, string Name)
	{
		public override string ToString() => Name;
	}
}
