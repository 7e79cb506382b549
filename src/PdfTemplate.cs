using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace StaffFolio;

/// Works with the text boxes of a PDF form used as a template.
///
/// PDF form fields are plain dictionaries, walked here directly: a field's name
/// is joined to its parents' names with dots, and a field without its own /FT
/// takes the type of its parent.
public static class PdfTemplate
{
    public static List<string> ListBoxes(string pdfPath)
    {
        var names = new List<string>();
        using PdfDocument document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        VisitBoxes(document, (name, _) => names.Add(name));
        return names;
    }

    public static void Fill(string templatePath, string outputPath,
        IReadOnlyDictionary<string, string> boxValues)
    {
        using PdfDocument document = PdfReader.Open(templatePath);
        // If the template has no /AcroForm, no box is filled and the file is saved unchanged.
        PdfDictionary? acroForm = VisitBoxes(document, (name, box) =>
        {
            if (!boxValues.TryGetValue(name, out string? value))
            {
                return;
            }

            // Unicode encoding keeps characters outside ASCII intact.
            box.Elements["/V"] = new PdfString(value, PdfStringEncoding.Unicode);
            // The widget comes from the template, and a stale /AP would keep
            // showing the old text until a viewer regenerated it.
            box.Elements.Remove("/AP");
            // Widgets kept as kids carry their own /AP, which would go stale in the same way.
            foreach (PdfDictionary child in Children(box))
            {
                child.Elements.Remove("/AP");
            }
        });

        if (acroForm is not null)
        {
            // With /AP removed, this asks the viewer to draw the new values itself.
            acroForm.Elements["/NeedAppearances"] = new PdfBoolean(true);
        }

        document.Save(outputPath);
    }

    private static PdfDictionary? VisitBoxes(PdfDocument document, Action<string, PdfDictionary> visit)
    {
        var catalog = (PdfDictionary)document.Internals.Catalog;
        if (Resolve(catalog.Elements["/AcroForm"]) is not PdfDictionary acroForm)
        {
            return null;
        }

        if (Resolve(acroForm.Elements["/Fields"]) is PdfArray fields)
        {
            foreach (PdfItem item in fields)
            {
                if (Resolve(item) is PdfDictionary field)
                {
                    Visit(field, "", "", visit);
                }
            }
        }

        return acroForm;
    }

    private static void Visit(PdfDictionary field, string prefix, string inheritedType,
        Action<string, PdfDictionary> visit)
    {
        string name = field.Elements.GetString("/T");
        // Example: a field "name" under a parent "employee" becomes "employee.name".
        string fullName = prefix.Length == 0 ? name : prefix + "." + name;

        string type = field.Elements.GetName("/FT");
        if (string.IsNullOrEmpty(type))
        {
            type = inheritedType;
        }

        // Kids that carry a /T are fields of their own; the rest are widgets
        // of this field.
        bool hasChildFields = false;
        foreach (PdfDictionary child in Children(field))
        {
            if (child.Elements.ContainsKey("/T"))
            {
                hasChildFields = true;
                Visit(child, fullName, type, visit);
            }
        }

        // Only leaf text fields with a name are reported; a field with child fields is reached
        // through its children.
        if (!hasChildFields && type == "/Tx" && !string.IsNullOrEmpty(fullName))
        {
            visit(fullName, field);
        }
    }

    private static IEnumerable<PdfDictionary> Children(PdfDictionary field)
    {
        if (Resolve(field.Elements["/Kids"]) is not PdfArray kids)
        {
            yield break;
        }

        foreach (PdfItem item in kids)
        {
            if (Resolve(item) is PdfDictionary child)
            {
                yield return child;
            }
        }
    }

    private static PdfItem? Resolve(PdfItem? item)
    {
        // Arrays and entries can hold indirect references, which must be followed to reach the
        // dictionary.
        return item is PdfReference reference ? reference.Value : item;
    }
}
