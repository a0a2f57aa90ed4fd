// Stand-in for the host's logger: writes each line, with its category and level, to standard error.
using System;

namespace Dazzle.Logger
{
    public class Tracer
    {
        public static readonly Tracer AADSSO = new Tracer("AADSSO");
        public static readonly Tracer Launch = new Tracer("Launch");
        private readonly string category;

        private Tracer(string category)
        {
            this.category = category;
        }

        public void Trace(string message)
        {
            Write("Trace", message);
        }

        public void Error(string message)
        {
            Write("Error", message);
        }

        public void AOLogUserActivityError(string message)
        {
            Write("UserActivityError", message);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine($"[{category}] {level}: {message}");
        }
    }
}
