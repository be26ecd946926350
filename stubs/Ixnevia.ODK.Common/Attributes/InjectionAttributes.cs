// Replacement of the client's Ixnevia.ODK.Common library attributes that steer how API types are
// injected into pages: names, related types, enum value forms, namespaces, features, folders,
// dynamic APIs and required permissions (the client's own library, not in this repository).
using System;
using IxneVia.BL.Interfaces.Enums;
using IxneVia.BL.Interfaces.ODKv2;

namespace Ixnevia.ODK.Common.Attributes
{
    /// <summary>The method answers synchronously instead of through the browser process.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SyncMethodAttribute : Attribute
    {
    }

    /// <summary>The name the type takes in the page instead of its .NET name.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Struct)]
    public sealed class InjectedNameAttribute : Attribute
    {
        public InjectedNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>A type (usually an enum) that is injected along with the member it marks.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class RelatedTypeAttribute : Attribute
    {
        public RelatedTypeAttribute(Type relatedType)
        {
            RelatedType = relatedType;
        }

        public Type RelatedType { get; }
    }

    /// <summary>The enum's members are injected as their numeric values.</summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class InjectValuesAttribute : Attribute
    {
    }

    /// <summary>The enum's members are injected as their JSON property names.</summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class InjectjsonValuesAttribute : Attribute
    {
    }

    /// <summary>The enum is injected only under this API namespace.</summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct)]
    public sealed class InjectionNamespaceAttribute : Attribute
    {
        public InjectionNamespaceAttribute(string @namespace)
        {
            Namespace = @namespace;
        }

        public string Namespace { get; }
    }

    /// <summary>The member is injected only when this feature is enabled.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public sealed class InjectionByFeatureAttribute : Attribute
    {
        public InjectionByFeatureAttribute(string feature)
        {
            Feature = feature;
        }

        public string Feature { get; }
    }

    /// <summary>A string property whose value is a folder of this machine.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SystemFolderAttribute : Attribute
    {
        public SystemFolderAttribute(Environment.SpecialFolder folder)
        {
            Folder = folder;
        }

        public Environment.SpecialFolder Folder { get; }

        /// <summary>The folder's path on this machine (empty when the system has none).</summary>
        public string Path => Environment.GetFolderPath(Folder);
    }

    /// <summary>A string property whose value is one of the client's folders.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CustomFolderAttribute : Attribute
    {
        public CustomFolderAttribute(CustomFolder folder)
        {
            Folder = folder;
        }

        public CustomFolder Folder { get; }
    }

    /// <summary>A class of this assembly that serves the dynamic API of this namespace.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DynamicApi : Attribute
    {
        public DynamicApi(string apiNamespace)
        {
            ApiNamespace = apiNamespace;
        }

        public string ApiNamespace { get; }
    }

    /// <summary>The permissions a page must hold to call the member.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public sealed class RequiredPermissionsAttribute : Attribute
    {
        public RequiredPermissionsAttribute(Permissions permissions)
        {
            Permissions = permissions;
        }

        public Permissions Permissions { get; }
    }
}
