// Stand-in for the Torritix client framework's common and helper assemblies: logging, the plug-in attributes,
// event arguments, XML serialization, and an in-memory registry in place of the Windows registry.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml.Serialization;

namespace Torritix.Client.Framework.Common
{
    /// <summary>The level of a log entry.</summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug,
        Trace
    }

    /// <summary>A plug-in's logger.</summary>
    public interface ILog
    {
        void Error(string message);
        void Warning(string message);
        void Info(string message);
        void Debug(string message);
        void Trace(string message);
        void Write(LogLevel level, string message);
    }

    /// <summary>A logger that writes a line an entry to the console's error stream.</summary>
    public class ConsoleLog : ILog
    {
        private readonly string name;

        public ConsoleLog(string name)
        {
            this.name = name;
        }

        public void Error(string message) => Write(LogLevel.Error, message);
        public void Warning(string message) => Write(LogLevel.Warning, message);
        public void Info(string message) => Write(LogLevel.Info, message);
        public void Debug(string message) => Write(LogLevel.Debug, message);
        public void Trace(string message) => Write(LogLevel.Trace, message);

        public void Write(LogLevel level, string message) =>
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {name} {level}: {message}");
    }

    /// <summary>The arguments of an agent event: the object that the event carries to its receivers.</summary>
    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(object data)
        {
            Data = data;
        }

        public object Data { get; }
    }

    /// <summary>Names a plug-in that a plug-in needs.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }

    /// <summary>The registry's local machine hive, kept in memory: values are set by a caller.</summary>
    public class RegistryWrapper
    {
        private readonly ConcurrentDictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

        public static RegistryWrapper LocalMachine { get; } = new RegistryWrapper();

        /// <summary>Sets a value; null deletes it.</summary>
        public void SetValue(string path, string name, object value)
        {
            if (value == null)
            {
                values.TryRemove(path + "\\" + name, out _);
            }
            else
            {
                values[path + "\\" + name] = value;
            }
        }

        public object GetValue(string path, string name, object defaultValue) =>
            values.TryGetValue(path + "\\" + name, out var value) ? value : defaultValue;

        public int GetRegKeyInt(string path, string name, int defaultValue) =>
            Convert.ToInt32(GetValue(path, name, defaultValue));
    }

    public static class RegistryHelper
    {
        public static string GetRegKeyString(string path, string name, string defaultValue) =>
            RegistryWrapper.LocalMachine.GetValue(path, name, defaultValue)?.ToString();
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>Marks a class as an agent plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string guid, string name)
        {
        }

        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Helper
{
    public static class XmlHelper
    {
        /// <summary>Serializes an object to XML text; throws when XmlSerializer can't handle it.</summary>
        public static string SerializeObject(object value)
        {
            using var writer = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(writer, value);
            return writer.ToString();
        }
    }
}

namespace Torritix.Client.Framework.Helper.Logging
{
    using Torritix.Client.Framework.Common;

    /// <summary>A log entry that framework code hands to whoever subscribes.</summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(LogLevel entryType, string log)
        {
            EntryType = entryType;
            Log = log;
        }

        public LogLevel EntryType { get; }
        public string Log { get; }
    }

    public static class LogNotifier
    {
        public static event EventHandler<LogEventArgs> SubscribeToLogs;

        public static void Notify(object sender, LogEventArgs e) => SubscribeToLogs?.Invoke(sender, e);
    }
}
