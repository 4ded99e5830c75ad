/*
 * Stand-in for ReactiveUI.Fody's [Reactive] attribute (ReactiveUI.Fody is not served). There is no
 * weaver here, so the attribute marks a property and does nothing more: a property that must raise
 * change notifications does so by hand.
 */
using System;

namespace ReactiveUI.Fody.Helpers;

/// <summary>
/// Marks a property as reactive; without the weaver it has no effect.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ReactiveAttribute : Attribute
{
}
