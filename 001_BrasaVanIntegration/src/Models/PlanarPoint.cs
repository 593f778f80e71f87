/*
 * Two-dimensional point used for panel outlines and hole rings.
 */
namespace BrasaVan.Integration.Models;
public readonly record struct PlanarPoint(double X, double Y);
