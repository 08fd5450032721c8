/*
 * Contract for checking whether a map name is in use and creating a project from an id and name.
 */
namespace Ixvitor.Core.Maps;

public interface IWebMaps
{
    Task<bool> NameTakenAsync(string name, CancellationToken ct = default);

    Task<string> CreateProjectAsync(string projectId, string name, CancellationToken ct = default);
}
