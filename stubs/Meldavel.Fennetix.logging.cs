// Stand-in for the platform's logging module (Meldavel.Fennetix.logging): a Logger that writes
// errors and fatal messages to standard error and drops the method entry/exit trace.
using System;

namespace Meldavel.Fennetix.logging
{
    public class Logger
    {
        private readonly string name;
        public Logger(Type type) : this(type.Name) { }
        public Logger(string name) { this.name = name; }
        public void LogMethodEntry(params object[] args) { }
        public void LogMethodExit(object returnValue = null, string message = null) { }
        public void LogVariableState(string name, object value) { }
        public void Debug(object message, Exception exception = null) { }
        public void Info(object message, Exception exception = null) { }
        public void Error(object message, Exception exception = null) { Console.Error.WriteLine(name + ": " + message + (exception == null ? "" : " " + exception.Message)); }
        public void Fatal(object message, Exception exception = null) { Error(message, exception); }
    }
}
