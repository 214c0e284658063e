/*
 * Stands in for Paint.NET's plug-in information: the attribute that names the class describing a
 * plug-in, what that class tells, and the service lookup effects call.
 */
using System;

namespace PaintDotNet;

public interface IPluginSupportInfo
{
    string Author { get; }
    string Copyright { get; }
    string DisplayName { get; }
    Version Version { get; }
    Uri WebsiteUri { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class PluginSupportInfoAttribute(Type type) : Attribute
{
    public Type Type { get; } = type;
}

public static class ServiceProviderExtensions
{
    public static T GetService<T>(this IServiceProvider services) => (T)services.GetService(typeof(T));
}
