namespace StaffFolio;

/// <summary>Who owns this database.</summary>
public class Company
{
    /// <summary>
    /// Every field starts as an empty string rather than null, so an unfilled company reads as
    /// blanks.
    /// </summary>
    public string Name { get; set; } = "";
    public string Address1 { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Zip { get; set; } = "";
    public string Phone { get; set; } = "";
    public string HrContact { get; set; } = "";
    public string HrEmail { get; set; } = "";
    /// <summary>Path to a personal copy of the HR Agreement template, if set.</summary>
    public string TemplateFile { get; set; } = "";
}
