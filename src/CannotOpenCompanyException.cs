/*
 * Defines the exception thrown when a company cannot be opened, carrying a message.
 */
namespace StaffFolio;

public class CannotOpenCompanyException : Exception
{
    public CannotOpenCompanyException(string message) : base(message)
    {
    }
}
