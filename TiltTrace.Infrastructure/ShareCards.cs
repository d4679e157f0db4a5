/*
 * Enums listing the share card templates and their two formats.
 */
namespace TiltTrace.Infrastructure;

public enum ShareCardTemplate { TiltForensic, ClutchPerformance, HrSpike, MatchSummary }

public enum ShareCardFormat { Landscape, Story }
