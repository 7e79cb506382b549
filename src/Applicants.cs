namespace StaffFolio;

/// <summary>Rules for applicant tracking that do not need the user interface.</summary>
public static class Applicants
{
    /// <summary>
    /// The three values of OpeningStatuses, which is the order they are listed in.
    /// </summary>
    public const string Open = "Open";
    public const string Filled = "Filled";
    public const string Closed = "Closed";

    /// <summary>
    /// One of the Stages, kept as its own constant so code can test for a hire by name.
    /// </summary>
    public const string Hired = "Hired";

    public static readonly string[] OpeningStatuses = [Open, Filled, Closed];

    /// <summary>
    /// The first entry is the default stage for a new Applicant, so keep "Applied" first.
    /// </summary>
    public static readonly string[] Stages =
        ["Applied", "Interview", "Offer made", Hired, "Not selected", "Withdrew"];

    /// <summary>
    /// Copy an applicant's details into a new employee record for a hire being recorded.
    /// The employee's position and department come from the opening they applied for.
    /// </summary>
    public static Employee ToEmployee(Applicant a, Opening opening, DateTime hireDate) => new()
    {
        FirstName = a.FirstName.Trim(),
        LastName = a.LastName.Trim(),
        Email = a.Email.Trim(),
        Phone = a.Phone.Trim(),
        Address1 = a.Address1.Trim(),
        Address2 = a.Address2.Trim(),
        City = a.City.Trim(),
        State = a.State.Trim(),
        Zip = a.Zip.Trim(),
        Position = opening.Title.Trim(),
        Department = opening.Department.Trim(),
        HireDate = hireDate.Date,
        Status = Choices.Statuses[0],
    };

    /// <summary>An employee already on file with this person's name, if any.</summary>
    public static Employee? SameName(Applicant a, IEnumerable<Employee> employees) => employees.FirstOrDefault(e =>
        string.Equals(e.FirstName.Trim(), a.FirstName.Trim(), StringComparison.OrdinalIgnoreCase)
        && string.Equals(e.LastName.Trim(), a.LastName.Trim(), StringComparison.OrdinalIgnoreCase));
}
