using System.Diagnostics;
using Serilog.Core;
using Serilog.Events;

namespace WelvaNia.Services.Internal;

/// <summary>
/// Adds the property "Caller" to each event: the calling method as "Namespace.Type.Method", with
/// " (file:line)" when includeFileInfo is set, for up to maxDepth stack frames outside the logging
/// libraries and the runtime, innermost first, joined by " &lt;- ". File and line need the app's PDB; without it
/// only the method shows.
/// </summary>
internal class CallerEnricher(bool includeFileInfo, int maxDepth) : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Frame 0 is this method; the frames up to the caller belong to Serilog (or to the
        // Microsoft.Extensions.Logging bridge when the event came through an ILogger). The
        // runtime's own frames (async plumbing, thread pool) are skipped as well.
        var callers = new StackTrace(1, includeFileInfo).GetFrames()
            .Where(frame => frame.GetMethod()?.DeclaringType?.Assembly.GetName().Name is { } assembly
                            && !assembly.StartsWith("Serilog") && !assembly.StartsWith("Microsoft.Extensions.Logging")
                            && !assembly.StartsWith("System."))
            .Take(maxDepth)
            .Select(Describe);
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Caller", string.Join(" <- ", callers)));
    }

    private string Describe(StackFrame frame)
    {
        var method = frame.GetMethod()!;
        var type = method.DeclaringType!;
        var name = method.Name;
        // Async methods run as MoveNext of a generated "<Method>d__N" class, lambdas and local
        // functions as "<Method>b__N" / "<Method>g__Local|N": name the method that holds them.
        if (type.Name.StartsWith('<') && type.DeclaringType is { } outer)
        {
            if (name == "MoveNext")
                name = type.Name;
            type = outer;
        }
        while (name.StartsWith('<') && name.LastIndexOf('>') > 1)
            name = name[1..name.LastIndexOf('>')];

        var caller = $"{type.FullName}.{name}";
        return includeFileInfo && frame.GetFileName() is { } file ? $"{caller} ({file}:{frame.GetFileLineNumber()})" : caller;
    }
}
