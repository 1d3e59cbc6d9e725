// A stand-in for the Dorvalix host's plugin SDK: only the members the plugin and the example call.
namespace Dorvalix.Sdk.Plugins.Diagnostics;

/// <summary>Marks a member that holds a secret.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SecretMemberAttribute : Attribute;
