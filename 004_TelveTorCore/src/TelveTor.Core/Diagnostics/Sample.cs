/*
 * Pairs a point in time with a numeric reading that may be absent (null).
 */
using System;

namespace TelveTor.Core.Diagnostics;

public readonly record struct Sample(DateTime Time, double? Value);
