using System.IO.Compression;

namespace StaffFolio;

/// <summary>What a backup file will be restored as.</summary>
public record BackupInfo(string CompanyName, DateTime Made, int SchemaVersion, int Documents);

/// <summary>
/// A restore was refused because the password is missing or wrong, kept apart from
/// any other failure.
/// </summary>
public class BackupPasswordException : InvalidOperationException
{
    /// <summary>
    /// Being an InvalidOperationException too, it must be caught before any general handler for
    /// that type.
    /// </summary>
    public BackupPasswordException(string message) : base(message) { }
}

/// <summary>How a backup file is locked, as LockOf reads it.</summary>
public enum BackupLock
{
    /// <summary>The backup is not encrypted.</summary>
    None,
    /// <summary>This computer's key opens it.</summary>
    ThisComputer,
    /// <summary>Its own password is needed.</summary>
    Password
}
