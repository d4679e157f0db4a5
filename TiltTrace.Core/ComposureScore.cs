/*
 * Immutable records carry a score result with its confidence, band, explanation and weighted
 * contributing factors.
 */
using System.Collections.Generic;

namespace TiltTrace.Core;

public sealed record ComposureScore(
    int Score,
    double Confidence,
    string Band,
    string Explanation,
    IReadOnlyList<ComposureFactor> Factors,
    string AlgorithmVersion = "Composure-v1.2")
{
    /// <summary>
    /// The bound is strict: confidence 0.19 is indeterminate, but 0.20 is not.
    /// </summary>
    public bool IsIndeterminate => Confidence < 0.20;
}

public sealed record ComposureFactor(
    string Name,
    double Value,
    double Weight,
    string Detail);
