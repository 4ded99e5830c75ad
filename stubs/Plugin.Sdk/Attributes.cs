/*
 * Stand-in for the maker's SDK: the attribute that marks event handlers to be created when the
 * plugin starts.
 */
using System;

namespace Plugin.Sdk.Attributes;

/// <summary>Marks a class the plugin creates at start-up, before anything asks for it.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class PrecreationAttribute : Attribute
{
}
