/*
 * Holds a task's id, name and reference, and tests status strings against the active set.
 */
namespace EPiServer.Cms.CmpIntegration;

internal record TaskDto(string Id, string Name, string TaskReference);

/// <summary>
/// CMP task statuses that count as active.
/// </summary>
internal static class CmpTaskStatuses
{
    public static readonly string[] Active = new[] { "Overdue", "Not Started", "In Progress", "On Hold" };

    /// <summary>
    /// Null gives false, and case is ignored, so "in progress" is active but "Completed" is not.
    /// </summary>
    public static bool IsActive(string? status) => status is not null && Array.Exists(Active, s => string.Equals(s, status, StringComparison.OrdinalIgnoreCase));
}
