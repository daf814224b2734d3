/*
 * Stands in for the CMS host: content items, bindings and property types.
 */
using System.Collections;
using System.Globalization;
using EPiServer.ContentBindings;
using EPiServer.Core.Transfer;
using EPiServer.Data.Entity;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Data.Entity
{
    /// <summary>
    /// Content is never made read-only here, so stored items stay writable, whereas the CMS throws
    /// when read-only content is changed and asks for CreateWritableClone first.
    /// </summary>
    public interface IReadOnly
    {
        object CreateWritableClone();
    }
}

namespace EPiServer.ContentBindings
{
    public record ContentBinding(Guid ContentGuid);

    public interface IContentBindable
    {
        ContentBinding? Binding { get; set; }
    }
}

namespace EPiServer.Core.Transfer
{
    public interface IReferenceMap
    {
        void RemapPermanentLinkReferences(IDictionary<Guid, Guid> idMap, ref bool remapped);
    }
}

namespace EPiServer.Core
{
    public record ContentReference(int ID)
    {
        public static readonly ContentReference EmptyReference = new(0);

        public static bool IsNullOrEmpty(ContentReference? contentLink) => contentLink is null || contentLink.ID == 0;

        public override string ToString() => ID.ToString(CultureInfo.InvariantCulture);
    }

    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
        ContentReference ContentLink { get; set; }
        Guid ContentGuid { get; set; }
        string Name { get; set; }
    }

    public interface ILocalizable
    {
        CultureInfo Language { get; }
    }

    public interface IVersionable
    {
        DateTime? StartPublish { get; set; }
    }

    public class BlockData : IContentData
    {
        public PropertyDataCollection Property { get; init; } = [];
    }

    public class PageData : IContent, ILocalizable, IVersionable, IContentBindable, IReadOnly
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set; }
        public string Name { get; set; } = "";
        public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
        public DateTime? StartPublish { get; set; }
        public ContentBinding? Binding { get; set; }
        public PropertyDataCollection Property { get; private set; } = [];

        public object CreateWritableClone()
        {
            var clone = (PageData)MemberwiseClone();
            clone.Property = [.. Property.Select(p => p.Clone())];
            return clone;
        }
    }

    public class PropertyDataCollection : List<PropertyData>
    {
        public PropertyData? this[string name] => Find(p => p.Name == name);
    }

    public enum PropertyDataType { ContentReference, Block }

    public abstract class PropertyData
    {
        public string Name { get; init; } = "";
        public int PropertyDefinitionID { get; init; }
        public bool IsModified { get; set; }
        public abstract object? Value { get; set; }
        public virtual bool IsNull => Value is null;

        public virtual PropertyData Clone() => (PropertyData)MemberwiseClone();
    }

    public class PropertyContentReference : PropertyData, IReferenceMap
    {
        public ContentReference? ContentLink { get; set; }
        public override object? Value { get => ContentLink; set { ContentLink = (ContentReference?)value; IsModified = true; } }

        // Looks up the referenced content's GUID and points at the content that the map gives for it.
        public void RemapPermanentLinkReferences(IDictionary<Guid, Guid> idMap, ref bool remapped)
        {
            var repository = ServiceLocator.Current.GetRequiredService<IContentRepository>();
            if (ContentLink is not null && repository.Get(ContentLink) is { } target
                && idMap.TryGetValue(target.ContentGuid, out var mapped) && repository.Get(mapped) is { } replacement)
            {
                Value = replacement.ContentLink;
                remapped = true;
            }
        }
    }

    public class ContentAreaItem
    {
        public IContentData? InlineBlock { get; set; }
    }

    public class ContentArea
    {
        public List<ContentAreaItem> Items { get; init; } = [];
    }

    public class PropertyContentArea : PropertyData
    {
        public ContentArea ContentArea { get; set; } = new();
        public override object? Value { get => ContentArea; set => ContentArea = (ContentArea)value!; }
    }

    public class PropertyContentAreaItem : PropertyData
    {
        public ContentAreaItem? Item { get; set; }
        public override object? Value { get => Item; set => Item = (ContentAreaItem?)value; }
    }

    public interface IPropertyBlock
    {
        IContentData? Block { get; }
    }

    public class PropertyBlock : PropertyData, IPropertyBlock
    {
        public IContentData? Block { get; set; }
        public override object? Value { get => Block; set => Block = (IContentData?)value; }
    }
}

namespace EPiServer.SpecializedProperties
{
    using EPiServer.Core;

    public class PropertyCollection : PropertyData
    {
        public IList ListValues { get; private set; } = new List<object?>();
        public override object? Value { get => ListValues; set => ListValues = (IList)value!; }
        public override bool IsNull => ListValues.Count == 0;

        public override PropertyData Clone() => new PropertyCollection { Name = Name, PropertyDefinitionID = PropertyDefinitionID, ListValues = new List<object?>(ListValues.Cast<object?>()) };
    }

    public class PropertyContentReferenceList : PropertyData
    {
        public List<ContentReference> List { get; private set; } = [];
        public override object? Value { get => List; set => List = (List<ContentReference>)value!; }
        public override bool IsNull => List.Count == 0;

        public override PropertyData Clone() => new PropertyContentReferenceList { Name = Name, List = [.. List] };
    }
}

namespace EPiServer.Construction
{
    using EPiServer.Core;
    using EPiServer.DataAbstraction;

    public interface IPropertyDataFactory
    {
        PropertyData CreateInstance(PropertyDataType type);
        PropertyData CreateItemProperty(PropertyDefinition definition);
    }

    public class PropertyDataFactory : IPropertyDataFactory
    {
        public PropertyData CreateInstance(PropertyDataType type)
            => type == PropertyDataType.ContentReference ? new PropertyContentReference() : new PropertyBlock();

        public PropertyData CreateItemProperty(PropertyDefinition definition) => CreateInstance(definition.ItemType);
    }
}
