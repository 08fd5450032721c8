/*
 * Raised by LoadAsync when the map's project row is gone.
 */
namespace Ixvitor.Core.Maps;

public sealed class MapNotFoundException(string message) : Exception(message);
