// Stand-in for the Virtex.Tracing library, which no registry serves.
namespace Virtex.Tracing
{
    /// <summary>
    /// Detail level of a trace event, from the finest to a warning.
    /// </summary>
    public enum Level
    {
        Finest,
        Finer,
        Fine,
        Info,
        Warning
    }
}
