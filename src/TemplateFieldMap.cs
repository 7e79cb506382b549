namespace StaffFolio;

/// <summary>Links a field of the agreement template to a tag.</summary>
public class TemplateFieldMap
{
    /// <summary>
    /// The template field's name and its linked tag. Both start empty.
    /// </summary>
    public string FieldName { get; set; } = "";
    public string Tag { get; set; } = "";
}
