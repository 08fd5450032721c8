namespace Ixvitor.Core.Maps;

/// <summary>Signing in to the web console failed.</summary>
public sealed class WebSignInException(string message) : Exception(message);
