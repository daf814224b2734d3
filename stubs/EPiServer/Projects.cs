/*
 * Stands in for the CMS host: projects, property definitions, and the project publish that calls
 * the pre-processors, publishes the items, then calls the post-processors.
 */
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer.DataAbstraction
{
    public class Project
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
        public string? Alias { get; set; }
    }

    public record ProjectItem(int ProjectID, ContentReference ContentLink);

    public record ProjectItemPublishResult(IContent Content, bool Success, string? ErrorMessage);

    public class ProjectRepository
    {
        private readonly List<Project> _projects = [];
        private readonly List<ProjectItem> _items = [];

        public Project Save(Project project, params IEnumerable<ContentReference> items)
        {
            lock (_projects)
            {
                if (project.ID == 0)
                {
                    project.ID = _projects.Count + 1;
                    _projects.Add(project);
                }
                _items.AddRange(items.Select(i => new ProjectItem(project.ID, i)));
            }
            return project;
        }

        public Project? Get(int id)
        {
            lock (_projects)
            {
                return _projects.Find(p => p.ID == id);
            }
        }

        public IReadOnlyList<ProjectItem> ListItems(int projectId)
        {
            lock (_projects)
            {
                return _items.FindAll(i => i.ProjectID == projectId);
            }
        }

        public IReadOnlyList<ProjectItem> GetItems(IEnumerable<ContentReference> contentLinks)
        {
            lock (_projects)
            {
                return _items.FindAll(i => contentLinks.Contains(i.ContentLink));
            }
        }
    }

    public interface IProjectPublishPreProcessor
    {
        Task BeforePublishAsync(Project project, IReadOnlyList<IContent> contentItems, CancellationToken cancellationToken);
    }

    public interface IProjectPublishPostProcessor
    {
        Task AfterPublishAsync(Project project, IReadOnlyList<ProjectItemPublishResult> results, string? correlationId, CancellationToken cancellationToken);
    }

    public class ProjectPublisher(
        ProjectRepository projects,
        IContentRepository contentRepository,
        IEnumerable<IProjectPublishPreProcessor> preProcessors,
        IEnumerable<IProjectPublishPostProcessor> postProcessors)
    {
        public async Task<IReadOnlyList<ProjectItemPublishResult>> PublishAsync(Project project, string? correlationId, CancellationToken cancellationToken = default)
        {
            var links = projects.ListItems(project.ID).Select(i => i.ContentLink).ToList();
            IContent[] Load() => [.. links.Select(l => contentRepository.Get(l)!)];
            foreach (var preProcessor in preProcessors)
            {
                await preProcessor.BeforePublishAsync(project, Load(), cancellationToken);
            }
            List<ProjectItemPublishResult> results = [];
            foreach (var content in Load())
            {
                try
                {
                    contentRepository.Save(content, SaveAction.Publish, AccessLevel.Edit);
                    results.Add(new(contentRepository.Get(content.ContentLink)!, true, null));
                }
                catch (Exception ex)
                {
                    results.Add(new(content, false, ex.Message));
                }
            }
            foreach (var postProcessor in postProcessors)
            {
                await postProcessor.AfterPublishAsync(project, results, correlationId, cancellationToken);
            }
            return results;
        }
    }

    public enum PropertyDefinitionKind { Single, List }

    public class PropertyDefinition
    {
        public int ID { get; set; }
        public PropertyDefinitionKind Kind { get; set; }
        public PropertyDataType ItemType { get; set; }
    }

    public interface IPropertyDefinitionRepository
    {
        PropertyDefinition? Load(int id);
    }

    public class PropertyDefinitionRepository : IPropertyDefinitionRepository
    {
        private readonly Dictionary<int, PropertyDefinition> _definitions = [];

        public void Save(PropertyDefinition definition) => _definitions[definition.ID] = definition;

        public PropertyDefinition? Load(int id) => _definitions.GetValueOrDefault(id);
    }
}
