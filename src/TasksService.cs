/*
 * Finds the CMP task id of the host project that holds a content item.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Cms.CmpIntegration;

internal sealed class TasksService
{
    private readonly ProjectRepository _projectRepository;

    public TasksService(ProjectRepository projectRepository)
    {
        _projectRepository = projectRepository;
    }

    public bool TryGetCmpTaskId(ContentReference contentLink, out string taskId)
    {
        var project = _projectRepository.GetItems([contentLink])
            .Select(i => _projectRepository.Get(i.ProjectID))
            .FirstOrDefault(p => p is not null && p.IsCmpProject);
        taskId = project?.CmpTaskId ?? string.Empty;
        return taskId.Length > 0;
    }
}
