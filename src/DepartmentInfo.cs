namespace StaffFolio;

/// <summary>A department and its manager.</summary>
public class DepartmentInfo
{
    /// <summary>
    /// The manager is held as plain text, not as a link to an employee.
    /// </summary>
    public string Name { get; set; } = "";
    public string ManagerName { get; set; } = "";
    public string ManagerEmail { get; set; } = "";
}
