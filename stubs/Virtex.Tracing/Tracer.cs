// Stand-in for the Virtex.Tracing library, which no registry serves: every event becomes one
// line written through System.Diagnostics.Trace.
using System.Collections;
using System.Diagnostics;
using System.Linq;

namespace Virtex.Tracing
{
    /// <summary>
    /// A named source of counter, instant, begin and end events.
    /// </summary>
    public class Tracer
    {
        private readonly string name;

        private Tracer(string name)
        {
            this.name = name;
        }

        public static Tracer GetTracer(string name)
        {
            return new Tracer(name);
        }

        public void CounterEvent(Level level, string eventName, long value)
        {
            Write(level, "Counter", eventName, value);
        }

        public void InstantEvent(Level level, object data, string eventName)
        {
            Write(level, "Instant", eventName, data);
        }

        public void InstantEvent(Level level, string eventName)
        {
            Write(level, "Instant", eventName, null);
        }

        public void BeginEvent(Level level, string eventName, object data)
        {
            Write(level, "Begin", eventName, data);
        }

        public void EndEvent(Level level, string eventName, object data)
        {
            Write(level, "End", eventName, data);
        }

        private void Write(Level level, string kind, string eventName, object data)
        {
            var text = data is IDictionary dictionary
                ? string.Join(", ", dictionary.Keys.Cast<object>().Select(key => $"{key}={dictionary[key]}"))
                : data?.ToString();
            Trace.WriteLine($"{name} {level} {kind} {eventName}: {text}");
        }
    }
}
