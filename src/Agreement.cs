using System;
using System.IO.Compression;
using System.Windows;
using Microsoft.Win32;

namespace StaffFolio;

/// <summary>The terms of an employment agreement and who has signed off on them.</summary>
public class Agreement
{
    /// <summary>
    /// Fields from here down to Other are the terms. TermsOnly copies exactly these, so a new term
    /// field has to be added there as well.
    /// </summary>
    public long? DocumentId { get; set; }
    public DateTime? CreatedDate { get; set; }

    public string Pay { get; set; } = "";
    public string Hours { get; set; } = "";
    public string Classification { get; set; } = "";
    public string Probation { get; set; } = "";
    public string Notice { get; set; } = "";
    public string NonCompete { get; set; } = "";
    public string Bonus { get; set; } = "";
    public string Other { get; set; } = "";

    /// <summary>Fingerprint of the terms when they went out ("" = not sent yet).</summary>
    public string SentHash { get; set; } = "";
    /// <summary>
    /// These sign-off names and dates are reset together by ClearApprovals, along with SentDate and
    /// SentHash.
    /// </summary>
    public string ManagerName { get; set; } = "";
    public string HrName { get; set; } = "";
    public DateTime? SentDate { get; set; }
    public DateTime? ManagerDate { get; set; }
    public DateTime? HrDate { get; set; }

    /// <summary>Clears the current send and both sides' sign-offs.</summary>
    public void ClearApprovals()
    {
        // The terms are left untouched. An empty SentHash marks the agreement as not sent yet.
        SentDate = null;
        SentHash = "";
        ManagerName = HrName = "";
        HrDate = ManagerDate = null;
    }

    /// <summary>The terms only, without the send and sign-off details.</summary>
    public Agreement TermsOnly() => new()
    {
        Pay = Pay, Hours = Hours, Classification = Classification, Probation = Probation,
        Notice = Notice, NonCompete = NonCompete, Bonus = Bonus, Other = Other,
    };
}
