/*
 * Withholds the wrapped publish transition from content in an active CMP task.
 */
using EPiServer.Cms.Shell.UI.Rest.StatusTransition;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Cms.CmpIntegration;

/// <summary>
/// Only IsAvailableAsync differs from the wrapped transition; Name and Execute pass straight
/// through.
/// </summary>
internal sealed class CmpPublishTransitionDecorator : IStatusTransition
{
    private readonly IStatusTransition _inner;

    public CmpPublishTransitionDecorator(IStatusTransition inner)
    {
        _inner = inner;
    }

    public string Name => _inner.Name;

    public async Task<bool> IsAvailableAsync(IContent content)
    {
        // The services are resolved through ServiceLocator on each call rather than injected.
        var cmpTasksService = ServiceLocator.Current.GetRequiredService<ICmpTasksService>();
        // The three checks run in order and each async call is made only if the previous one
        // passed: the content's project has a CMP task id, CMP lists the content in that task, and
        // the task's status counts as active.
        if (ServiceLocator.Current.GetRequiredService<TasksService>().TryGetCmpTaskId(content.ContentLink, out var taskId)
            && await cmpTasksService.IsContentInTaskAsync(taskId, content.ContentGuid)
            && CmpTaskStatuses.IsActive(await cmpTasksService.GetTaskStatusAsync(taskId)))
        {
            return false;
        }
        return await _inner.IsAvailableAsync(content);
    }

    public ContentReference Execute(IContent content) => _inner.Execute(content);
}
