namespace StaffFolio;

/// <summary>
/// Starts an email for the user to check and send. Staff Folio itself sends nothing.
/// </summary>
public static class EmailDraft
{
    /// <summary>
    /// Opens an Outlook draft with every attachment and returns true. Without Outlook, starts
    /// the default mail program with the recipients, subject and body, opens the folder so the
    /// files can be dragged in, and returns false. When no mail program can be started either,
    /// the exception goes to the caller.
    /// </summary>
    public static bool Open(IEnumerable<string> to, string subject, string body, IEnumerable<string> attachments, string folder)
    {
        var recipients = to.Where(a => a.Trim().Length > 0).Select(a => a.Trim()).ToList();
        try
        {
            var progId = Type.GetTypeFromProgID("Outlook.Application")
                         ?? throw new InvalidOperationException("Outlook is not installed on this computer.");
            dynamic outlook = Activator.CreateInstance(progId)!;
            // 0 is a mail item.
            dynamic mail = outlook.CreateItem(0);
            mail.To = string.Join("; ", recipients);
            mail.Subject = subject;
            mail.Body = body;
            foreach (var file in attachments)
            {
                mail.Attachments.Add(file);
            }
            // Shown, never sent: the user checks it and presses Send.
            mail.Display(false);
            return true;
        }
        catch (Exception)
        {
            // Outlook is missing or refused, so the default mail program is tried below.
        }

        var link = "mailto:" + string.Join(",", recipients.Select(Uri.EscapeDataString))
            + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true });
        // The path is quoted so that a folder name with spaces reaches Explorer as one argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        return false;
    }
}
