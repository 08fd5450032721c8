/*
 * Defines the exception the Visio reader throws for inputs it rejects.
 */
namespace Ixvitor.Core.Visio;

public sealed class VisioFormatException : Exception
{
    public VisioFormatException(string message) : base(message) { }
}
