/*
 * A project with an alias is a CMP project; the alias is its task id.
 */
using EPiServer.DataAbstraction;

namespace EPiServer.Cms.CmpIntegration;

internal static class CmpProjectExtensions
{
    extension(Project project)
    {
        public bool IsCmpProject => project.Alias is not null;

        public string? CmpTaskId => project.Alias;
    }
}
