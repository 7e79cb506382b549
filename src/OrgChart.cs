using System;
using System.Collections.Generic;
using System.Linq;

namespace StaffFolio;

/// <summary>One department: who leads it and the people in it.</summary>
public class OrgDepartment {
    public string Name { get; set; } = "";
    /// <summary>Who leads it: the manager's name as recorded for the department.</summary>
    public string Manager { get; set; } = "";
    /// <summary>Whether that leader is one of the department's own people, so the name is not
    /// repeated among them.</summary>
    public bool ManagerIsEmployee { get; set; }
    public string ManagerPosition { get; set; } = "";
    /// <summary>The people in the department, with their positions, set in order.</summary>
    public List<(string Name, string Position)> People { get; } = new();
    /// <summary>The whole department including its leader when the leader is one of the people.</summary>
    public int Count => People.Count + (ManagerIsEmployee ? 1 : 0);
}

/// <summary>The managers and teams, drawn from what the file already holds: who leads each
/// department, who is in it, and where the two overlap. Nobody keys in who reports to whom; the
/// chart appears once the department and the manager are on the records.</summary>
public static class OrgChart {
    public const string NoDepartment = "(No department)";

    /// <summary>The charts in order of department name, people without a department last.</summary>
    public static List<OrgDepartment> Build(IEnumerable<Employee> employees, IEnumerable<DepartmentInfo> departments) {
        // The last status in the list is taken to mean the person has left, so those people are
        // not charted. Reordering that list changes who appears.
        string left = Choices.Statuses[^1];
        // Departments with a blank name are ignored. When names differ only in case, the first
        // record's manager is used.
        var managers = departments.Where(d => d.Name.Trim().Length > 0)
            .GroupBy(d => d.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().ManagerName.Trim(), StringComparer.OrdinalIgnoreCase);
        var groups = employees.Where(e => e.Status != left)
            .GroupBy(e => e.Department.Trim().Length > 0 ? e.Department.Trim() : NoDepartment,
                     StringComparer.OrdinalIgnoreCase);
        var result = new List<OrgDepartment>();
        foreach (var g in groups) {
            var dept = new OrgDepartment { Name = g.Key, Manager = managers.GetValueOrDefault(g.Key, "") };
            // People are sorted by last name, then first name. If two people share the manager's
            // name, only the first in this order is taken as the manager.
            foreach (var e in g.OrderBy(e => e.LastName, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.FirstName, StringComparer.OrdinalIgnoreCase)) {
                string person = (e.FirstName + " " + e.LastName).Trim();
                // The match is on the whole name, first name then last name, trimmed of spaces and
                // compared ignoring case.
                if (dept.Manager.Length > 0 && !dept.ManagerIsEmployee && string.Equals(person, dept.Manager, StringComparison.OrdinalIgnoreCase)) {
                    dept.ManagerIsEmployee = true;
                    dept.ManagerPosition = e.Position;
                } else dept.People.Add((person, e.Position));
            }
            result.Add(dept);
        }
        // A recorded manager who leads no one yet still has a place in the chart.
        foreach (var (name, manager) in managers)
            if (manager.Length > 0 && !result.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
                result.Add(new OrgDepartment { Name = name, Manager = manager });
        // False sorts before true, so NoDepartment comes last.
        return result.OrderBy(b => b.Name == NoDepartment).ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
