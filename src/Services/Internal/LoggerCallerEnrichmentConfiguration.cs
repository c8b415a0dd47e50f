/*
 * Adds a WithCaller extension so Serilog configuration can attach a CallerEnricher built from
 * includeFileInfo and maxDepth (defaults false and 1).
 */
using Serilog;
using Serilog.Configuration;

namespace WelvaNia.Services.Internal;

internal static class LoggerCallerEnrichmentConfiguration
{
    internal static LoggerConfiguration WithCaller(
             this LoggerEnrichmentConfiguration enrichmentConfiguration,
             bool includeFileInfo = false, int maxDepth = 1)
    {
        return enrichmentConfiguration.With(new CallerEnricher(includeFileInfo, maxDepth));
    }
}
