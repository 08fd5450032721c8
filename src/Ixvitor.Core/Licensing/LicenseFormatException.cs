/*
 * Exception for malformed license text; envelope parsing throws it, and readers catch it to return
 * null or false.
 */
namespace Ixvitor.Core.Licensing;

public sealed class LicenseFormatException(string message) : Exception(message);
