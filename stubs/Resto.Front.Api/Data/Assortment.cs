/*
 * Stand-in for the host's API: products with their article number and optional size scale.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Assortment;

/// <summary>A product.</summary>
public interface IProduct
{
    /// <summary>Product id.</summary>
    Guid Id { get; }

    /// <summary>Article number (SKU).</summary>
    string Number { get; }

    /// <summary>Product name.</summary>
    string Name { get; }

    /// <summary>Size scale, or null for a product without sizes.</summary>
    IProductScale Scale { get; }
}

/// <summary>A scale of product sizes.</summary>
public interface IProductScale
{
    /// <summary>The size used when none is chosen, or null.</summary>
    IProductSize DefaultSize { get; }

    /// <summary>All sizes of the scale.</summary>
    IReadOnlyList<IProductSize> Sizes { get; }
}

/// <summary>A product size.</summary>
public interface IProductSize
{
    /// <summary>Size id.</summary>
    Guid Id { get; }

    /// <summary>Size name.</summary>
    string Name { get; }
}
