/*
 * Before a task project is published, rewrites GUID references in its content items using a map
 * from the tasks service. BeforePublishAsync fetches the map once per publish and clones each
 * item. RemapContentDataReferences then walks the clone: the content binding, every property that
 * can remap permanent links, list-shaped properties through RemapListItemReferences, and nested
 * blocks from GetNestedContentData, which it recurses into. A clone is saved only if one of these
 * steps reports a change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Construction;
using EPiServer.ContentBindings;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.SpecializedProperties;

namespace EPiServer.Cms.CmpIntegration.AssetMapping
{
    // Internal preprocessor that performs idempotent ContentReference remapping of bindings,
    // permanent-link references, and general content references before publishing content from a CMP task project.
    internal sealed class CmpAssetRemapPublishPreProcessor : IProjectPublishPreProcessor
    {
        /// <summary>
        /// Supplies the GUID remap for a task id.
        /// </summary>
        private readonly ICmpTasksService _tasksService;
        private readonly IContentRepository _contentRepository;
        /// <summary>
        /// Creates the single-item properties used to run remapping on individual list values.
        /// </summary>
        private readonly IPropertyDataFactory _propertyDataFactory;
        /// <summary>
        /// Loads property definitions, both to spot list-kind collections and to create their item
        /// properties.
        /// </summary>
        private readonly IPropertyDefinitionRepository _propertyDefinitionRepository;

        public CmpAssetRemapPublishPreProcessor(
            ICmpTasksService tasksService,
            IContentRepository contentRepository,
            IPropertyDataFactory propertyDataFactory,
            IPropertyDefinitionRepository propertyDefinitionRepository)
        {
            _tasksService = tasksService;
            _contentRepository = contentRepository;
            _propertyDataFactory = propertyDataFactory;
            _propertyDefinitionRepository = propertyDefinitionRepository;
        }

        public async Task BeforePublishAsync(Project project, IReadOnlyList<IContent> contentItems, CancellationToken cancellationToken)
        {
            // Projects not tied to a task pass through without contacting the tasks service.
            if (!project.IsCmpProject)
            {
                return;
            }

            // The exception goes to the caller rather than letting a task project continue without
            // remapping.
            if (string.IsNullOrEmpty(project.CmpTaskId))
            {
                throw new InvalidOperationException(
                    "Cannot remap CMP task assets: project.Alias (task key) is null or empty.");
            }

            // Keys are the GUIDs to replace and values their replacements. An empty map means
            // there is nothing to rewrite, so no item is cloned or saved.
            var idMap = await _tasksService.BuildAssetRemapAsync(project.CmpTaskId!, cancellationToken);
            if (idMap.Count == 0)
            {
                return;
            }

            foreach (var contentData in contentItems)
            {
                // Edits are made on a writable clone, and that clone is what gets saved.
                var writableClone = (IContent)((IReadOnly)contentData).CreateWritableClone();
                if (RemapContentDataReferences(writableClone, idMap))
                {
                    // Saves as a forced new version that is also marked current, skipping
                    // validation, with the delayed-publish flag and requiring no access level.
                    _contentRepository.Save(
                        writableClone,
                        SaveAction.ForceNewVersion | SaveAction.ForceCurrentVersion | SaveAction.SkipValidation | SaveAction.DelayedPublish,
                        AccessLevel.NoAccess);
                }
            }
        }

        /// <summary>
        /// Returns true if this content or any content nested in it changed. For example, with the
        /// map {A→B}, a binding on A becomes B and the result is true. Every property is still
        /// visited after the first change, because updated only accumulates.
        /// </summary>
        private bool RemapContentDataReferences(IContentData content, IDictionary<Guid, Guid> idMap)
        {
            var updated = false;

            if (content is IContentBindable bindable)
            {
                var binding = bindable.Binding;
                // A binding whose GUID is not a map key stays as it is; `with` replaces only
                // ContentGuid and keeps the other binding members.
                if (binding is not null && idMap.TryGetValue(binding.ContentGuid, out var mapped))
                {
                    bindable.Binding = binding with { ContentGuid = mapped };
                    updated = true;
                }
            }

            foreach (var property in content.Property)
            {
                if (property is IReferenceMap referenceMap)
                {
                    var remapped = false;
                    referenceMap.RemapPermanentLinkReferences(idMap, ref remapped);
                    if (remapped)
                    {
                        updated = true;
                    }
                }

                // This runs independently of the IReferenceMap check above, so a property can
                // count as updated through either path.
                if (RemapListItemReferences(property, idMap))
                {
                    updated = true;
                }

                foreach (var nestedContent in GetNestedContentData(property))
                {
                    // Changes inside inline blocks and collection items count toward this item's
                    // result, so they trigger the save.
                    if (RemapContentDataReferences(nestedContent, idMap))
                    {
                        updated = true;
                    }
                }
            }

            return updated;
        }

        // Remaps ContentReferences stored in list-shaped properties.
        private bool RemapListItemReferences(PropertyData property, IDictionary<Guid, Guid> idMap)
        {
            if (property.IsNull || !TryGetRemappableListItems(property, out var values, out var createItemProperty))
            {
                return false;
            }

            var anyRemapped = false;
            // Each non-null value is wrapped in a fresh item property so that the property type's
            // own remapping runs on it. Only changed values are written back, at the same index.
            for (var index = 0; index < values.Count; index++)
            {
                var value = values[index];
                if (value is null)
                {
                    continue;
                }

                var itemProperty = createItemProperty();
                itemProperty.Value = value;
                var remapped = false;
                ((IReferenceMap)itemProperty).RemapPermanentLinkReferences(idMap, ref remapped);
                if (remapped)
                {
                    values[index] = itemProperty.Value;
                    anyRemapped = true;
                }
            }

            if (anyRemapped)
            {
                // The list was edited in place rather than through Value, so the property is
                // flagged as modified explicitly.
                property.IsModified = true;
            }

            return anyRemapped;
        }

        /// <summary>
        /// Gives a list-shaped property's mutable values plus a factory for single-item properties.
        /// A PropertyCollection qualifies only if its definition is of List kind, and it uses that
        /// definition's item property. A PropertyContentReferenceList uses plain ContentReference
        /// properties. On every failure both outputs are null.
        /// </summary>
        private bool TryGetRemappableListItems(
            PropertyData property,
            [NotNullWhen(true)] out IList? values,
            [NotNullWhen(true)] out Func<PropertyData>? createItemProperty)
        {
            switch (property)
            {
                case PropertyCollection collection:
                    var propertyDefinition = _propertyDefinitionRepository.Load(property.PropertyDefinitionID);
                    if (propertyDefinition is null || !PropertyDefinitionKind.List.Equals(propertyDefinition.Kind))
                    {
                        values = null;
                        createItemProperty = null;
                        return false;
                    }
                    values = collection.ListValues;
                    createItemProperty = () => _propertyDataFactory.CreateItemProperty(propertyDefinition);
                    break;
                case PropertyContentReferenceList listProperty:
                    values = (IList)listProperty.List;
                    createItemProperty = () => _propertyDataFactory.CreateInstance(PropertyDataType.ContentReference);
                    break;
                default:
                    values = null;
                    createItemProperty = null;
                    return false;
            }
            // One throwaway item property serves as a probe: the list counts as remappable only if
            // its item type implements IReferenceMap.
            if (createItemProperty() is IReferenceMap)
            {
                return true;
            }
            values = null;
            createItemProperty = null;
            return false;
        }

        /// <summary>
        /// Yields the content data nested in a property. That is the inline blocks of a content
        /// area, a single area item's inline block, a block property's block, or collection values
        /// that are content data. A null or other property yields nothing.
        /// </summary>
        private static IEnumerable<IContentData> GetNestedContentData(PropertyData property)
        {
            if (property.IsNull)
            {
                return [];
            }

            return property switch
            {
                PropertyContentArea area => area.ContentArea.Items
                    .Where(i => i.InlineBlock is not null)
                    .Select(i => i.InlineBlock),
                PropertyContentAreaItem { Item.InlineBlock: { } inline } => [inline],
                IPropertyBlock { Block: { } block } => [block],
                PropertyCollection { ListValues: var values } => values.OfType<IContentData>(),
                _ => [],
            };
        }
    }
}
