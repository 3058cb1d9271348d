// Stand-in for CommonLibrary.NET (ComLib), written for DDSCore from its callers: app frame, arguments, environments, logging, configuration, e-mail and the Database helper.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace ComLib
{
    /// <summary>A success flag with a message and an optional item.</summary>
    public class BoolMessageItem
    {
        public static readonly BoolMessageItem True = new BoolMessageItem(null, true, string.Empty);

        public BoolMessageItem(object item, bool success, string message) { Item = item; Success = success; Message = message ?? string.Empty; }

        public object Item { get; }
        public bool Success { get; }
        public string Message { get; }
    }

    public static class EnumerableExtensions
    {
        /// <summary>The items joined with the delimiter; null items count as empty, null gives "".</summary>
        public static string Join(IEnumerable<string> items, string delimiter)
            => items == null ? string.Empty : string.Join(delimiter ?? string.Empty, items);
    }

    /// <summary>Text to typed value, shared by arguments and configuration (invariant culture).</summary>
    internal static class Conv
    {
        public static object To(Type type, object value)
        {
            if (value == null || value is DBNull) return type.IsValueType ? Activator.CreateInstance(type) : null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value)) return value;
            string s = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, s, true);
            if (type == typeof(bool))
            {
                switch (s.ToLowerInvariant())
                {
                    case "true": case "1": case "yes": case "on": return true;
                    case "false": case "0": case "no": case "off": return false;
                }
                throw new FormatException($"'{s}' is not a boolean");
            }
            return Convert.ChangeType(value is string ? s : value, type, CultureInfo.InvariantCulture);
        }

        public static bool IsNumeric(Type t)
        {
            TypeCode code = Type.GetTypeCode(Nullable.GetUnderlyingType(t) ?? t);
            return code >= TypeCode.SByte && code <= TypeCode.Decimal && !(Nullable.GetUnderlyingType(t) ?? t).IsEnum;
        }
    }
}

namespace ComLib.Arguments
{
    /// <summary>Marks a property that a command-line argument "-name:value" fills.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ArgAttribute : Attribute
    {
        public ArgAttribute(string name, string description, Type dataType, bool isRequired, object defaultValue, string example)
            : this(name, description, dataType, isRequired, defaultValue, example, null) { }

        public ArgAttribute(string name, string description, Type dataType, bool isRequired, object defaultValue, string example, string exampleMultiple)
        {
            Name = name; Description = description; DataType = dataType; IsRequired = isRequired;
            DefaultValue = defaultValue; Example = example; ExampleMultiple = exampleMultiple;
        }

        public string Name { get; }
        public string Description { get; }
        public Type DataType { get; }
        public bool IsRequired { get; }
        /// <summary>Applied when the argument is absent; null or "" means no default.</summary>
        public object DefaultValue { get; }
        public string Example { get; }
        public string ExampleMultiple { get; }
    }

    /// <summary>
    /// A parsed command line. "-name:value" (or "--name:value") is a named argument, the value being
    /// everything after the first ':'; "-name" alone is a flag (true for bool, 1 for numbers, "true"
    /// for text). Every other word fills nothing.
    /// </summary>
    public class Args
    {
        public string[] Raw { get; private set; }
        /// <summary>Named arguments, names case-insensitive; the value is null for a bare flag.</summary>
        public IDictionary<string, string> Named { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Args Parse(string[] args)
        {
            var result = new Args { Raw = args ?? new string[0] };
            foreach (string word in result.Raw)
            {
                if (word == null) continue;
                if (word.Length < 2 || word[0] != '-') continue;
                string body = word.Substring(word.StartsWith("--") ? 2 : 1);
                int colon = body.IndexOf(':');
                if (colon < 0) result.Named[body] = null;
                else result.Named[body.Substring(0, colon)] = body.Substring(colon + 1);
            }
            return result;
        }

        /// <summary>
        /// Fills the [Arg] properties of the receiver: given values, else defaults, converted to the
        /// attribute's data type. Unknown names, unconvertible values and missing required arguments
        /// give a false result listing every problem; Item is the receiver.
        /// </summary>
        public BoolMessageItem ApplyTo(object reciever)
        {
            if (reciever == null) throw new ArgumentNullException(nameof(reciever));
            var props = ArgProperties(reciever.GetType());
            var errors = new List<string>();
            foreach (string name in Named.Keys)
                if (!props.Any(p => string.Equals(p.Attr.Name, name, StringComparison.OrdinalIgnoreCase)))
                    errors.Add($"unknown argument '-{name}'");
            foreach (var (prop, attr) in props)
            {
                Type type = attr.DataType ?? prop.PropertyType;
                object raw;
                if (Named.TryGetValue(attr.Name, out string given))
                    raw = given ?? (type == typeof(bool) ? "true" : Conv.IsNumeric(type) ? "1" : "true");
                else if (attr.IsRequired) { errors.Add($"missing required argument '-{attr.Name}'"); continue; }
                else if (attr.DefaultValue == null || attr.DefaultValue as string == string.Empty) continue;
                else raw = attr.DefaultValue;
                try
                {
                    object value = Conv.To(type, raw);
                    prop.SetValue(reciever, Conv.To(prop.PropertyType, value));
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
                {
                    errors.Add($"argument '-{attr.Name}': '{raw}' is not a valid {type.Name}");
                }
            }
            return new BoolMessageItem(reciever, errors.Count == 0, string.Join(Environment.NewLine, errors));
        }

        /// <summary>The usage text: each argument's name, type, description, default and examples.</summary>
        public static string Usage(Type recieverType)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Usage: {AppDomain.CurrentDomain.FriendlyName} [-name:value ...]");
            foreach (var (prop, a) in ArgProperties(recieverType))
            {
                sb.AppendLine($"  -{a.Name}:<{(a.DataType ?? prop.PropertyType).Name}>  {a.Description}{(a.IsRequired ? " (required)" : "")}");
                string def = a.DefaultValue == null || a.DefaultValue as string == string.Empty ? "(none)" : a.DefaultValue.ToString();
                sb.Append($"        default: {def}");
                if (!string.IsNullOrEmpty(a.Example)) sb.Append($"   example: -{a.Name}:{a.Example}");
                if (!string.IsNullOrEmpty(a.ExampleMultiple)) sb.Append($"   examples: {a.ExampleMultiple}");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private static List<(PropertyInfo Prop, ArgAttribute Attr)> ArgProperties(Type t)
            => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => (Prop: p, Attr: p.GetCustomAttribute<ArgAttribute>(true)))
                .Where(x => x.Attr != null && x.Prop.CanWrite).ToList();
    }
}

namespace ComLib.Environments
{
    public enum EnvType { Dev, Qa, Uat, Prod }

    /// <summary>The environment the program runs in (Prod until Envs.Set).</summary>
    public static class Env
    {
        public static EnvType EnvType { get; internal set; } = EnvType.Prod;
    }

    public static class Envs
    {
        /// <summary>Selects the environment: a name of EnvType, case-insensitive; of a comma-separated list the first counts.</summary>
        public static void Set(string env)
        {
            string first = (env ?? string.Empty).Split(',')[0].Trim();
            string name = Enum.GetNames(typeof(EnvType)).FirstOrDefault(n => string.Equals(n, first, StringComparison.OrdinalIgnoreCase));
            if (name == null)
                throw new ArgumentException($"unknown environment '{env}' (expected {string.Join(", ", Enum.GetNames(typeof(EnvType)))})", nameof(env));
            Env.EnvType = (EnvType)Enum.Parse(typeof(EnvType), name);
        }
    }
}

namespace ComLib.Logging
{
    using ComLib.Environments;

    public enum LogLevel { Debug, Info, Warn, Error }

    public interface ILog
    {
        string Name { get; }
        bool IsEnabled(LogLevel level);
        void Log(LogLevel level, object message, Exception ex = null);
        void Info(object message, Exception ex = null);
    }

    /// <summary>A log that hands every message to each of its targets.</summary>
    public interface ILogMulti : ILog
    {
        /// <summary>Adds a target; one with the same name is replaced.</summary>
        void Append(ILog log);
    }

    public abstract class LogBase : ILog
    {
        protected LogBase(string name) { Name = name ?? string.Empty; }
        public string Name { get; }
        public LogLevel Level { get; set; } = LogLevel.Info;
        public virtual bool IsEnabled(LogLevel level) => level >= Level;
        public void Log(LogLevel level, object message, Exception ex = null) { if (IsEnabled(level)) Write(level, message, ex); }
        public void Info(object message, Exception ex = null) => Log(LogLevel.Info, message, ex);
        protected abstract void Write(LogLevel level, object message, Exception ex);
    }

    internal sealed class LogMulti : LogBase, ILogMulti
    {
        private readonly List<ILog> _targets = new List<ILog>();
        public LogMulti(string name) : base(name) { Level = LogLevel.Debug; }

        private ILog[] Targets { get { lock (_targets) return _targets.ToArray(); } }
        public ILog this[string name] => Targets.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Append(ILog log)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));
            lock (_targets) { _targets.RemoveAll(l => string.Equals(l.Name, log.Name, StringComparison.OrdinalIgnoreCase)); _targets.Add(log); }
        }

        public override bool IsEnabled(LogLevel level) => base.IsEnabled(level) && Targets.Any(l => l.IsEnabled(level));

        protected override void Write(LogLevel level, object message, Exception ex)
        {
            foreach (ILog target in Targets)
            {
                try { target.Log(level, message, ex); }
                catch (Exception failure) { Console.Error.WriteLine($"ComLib.Logging: log '{target.Name}' failed: {failure.Message}"); }
            }
        }
    }

    /// <summary>
    /// Appends timestamped lines to a file. In the path, "{env}" becomes the environment name
    /// (lower case) and "&lt;YYYYMMDD_HHmmss&gt;" the time the log was created; the folder is created.
    /// </summary>
    public class LogFile : LogBase
    {
        private static readonly object _lock = new object();
        private readonly string _filePath;   // the full path of the file written

        public LogFile(string name, string path) : base(name)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("a log file path is required", nameof(path));
            string expanded = path.Replace("{env}", Env.EnvType.ToString().ToLowerInvariant())
                                  .Replace("<YYYYMMDD_HHmmss>", DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
            _filePath = Path.GetFullPath(expanded);
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
        }

        protected override void Write(LogLevel level, object message, Exception ex)
        {
            string line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff", CultureInfo.InvariantCulture)} {level.ToString().ToUpperInvariant(),-5} [{Name}] {message}"
                          + (ex != null ? Environment.NewLine + ex : string.Empty) + Environment.NewLine;
            lock (_lock)
                using (var fs = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                using (var w = new StreamWriter(fs, new UTF8Encoding(false)))
                    w.Write(line);
        }
    }

    /// <summary>The default log of the program: a multi-log to which targets are appended.</summary>
    public static class Logger
    {
        private static readonly LogMulti _default = new LogMulti("default");
        public static ILogMulti Default => _default;

        /// <summary>Whether the named target of Default (null or "default": Default itself) exists and writes that level.</summary>
        public static bool IsEnabled(string name, LogLevel level)
            => (string.IsNullOrEmpty(name) || string.Equals(name, _default.Name, StringComparison.OrdinalIgnoreCase) ? _default : _default[name])?.IsEnabled(level) ?? false;

        public static void Warn(object message, Exception ex = null, string text = null) => Write(LogLevel.Warn, message, ex, text);
        public static void Error(object message, Exception ex = null, string text = null) => Write(LogLevel.Error, message, ex, text);

        private static void Write(LogLevel level, object message, Exception ex, string text)
            => _default.Log(level, text == null ? message : $"{message}: {text}", ex);
    }
}

namespace ComLib.Configuration
{
    /// <summary>The settings of the configuration files; no caller reads a value.</summary>
    public interface IConfigSource
    {
    }

    internal sealed class ConfigSource : IConfigSource
    {
    }

    public static class Configs
    {
        /// <summary>
        /// Reads comma-separated XML files of the form
        /// &lt;config&gt;&lt;section name="S"&gt;&lt;key name="k" value="v"/&gt;&lt;/section&gt;&lt;/config&gt;.
        /// Relative paths are taken from the current directory. A missing file: FileNotFoundException;
        /// a file that is no XML: XmlException.
        /// </summary>
        public static IConfigSource LoadFiles(string files)
        {
            if (string.IsNullOrWhiteSpace(files)) throw new ArgumentException("no configuration file given", nameof(files));
            var paths = files.Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).Select(Path.GetFullPath).ToList();
            foreach (string path in paths)
            {
                if (!File.Exists(path)) throw new FileNotFoundException($"configuration file not found: {path}", path);
                new XmlDocument().Load(path);
            }
            return new ConfigSource();
        }
    }

    /// <summary>The program's current configuration.</summary>
    public static class Config
    {
        public static IConfigSource Current { get; private set; }
        public static void Init(IConfigSource source) => Current = source ?? throw new ArgumentNullException(nameof(source));
    }
}

namespace ComLib.EmailSupport
{
    using ComLib.Configuration;

    public interface IEmailService
    {
    }

    /// <summary>The e-mail service of one configuration section; it sends nothing, as no caller sends mail.</summary>
    public class EmailService : IEmailService
    {
        public EmailService(IConfigSource config, string section)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
        }
    }
}

namespace ComLib.Application
{
    using ComLib.Arguments;
    using ComLib.Configuration;
    using ComLib.EmailSupport;
    using ComLib.Logging;

    /// <summary>How App.Run treats the command line.</summary>
    public class AppConfig
    {
        public bool ArgsAppliedToReciever { get; set; }   // fill ArgsReciever's [Arg] properties from the command line
        public bool ArgsRequired { get; set; }            // an empty command line shows the usage and runs nothing
        public object ArgsReciever { get; set; }
        public bool SendEmailOnCompletion { get; set; }   // no completion mail is sent either way
    }

    /// <summary>An application frame: Run parses the arguments, then calls Init, Execute and ShutDown.</summary>
    public class App
    {
        protected ILogMulti _log;
        protected IConfigSource _config;
        protected IEmailService _emailer;
        protected BoolMessageItem _result;

        public App() { }

        public AppConfig Settings { get; set; } = new AppConfig();
        /// <summary>The app's log: _log, or Logger.Default while _log is unset.</summary>
        public ILog Log => (ILog)_log ?? Logger.Default;
        /// <summary>The parsed command line (its named arguments).</summary>
        public Args Args { get; private set; }

        public virtual void Init() { }
        public virtual BoolMessageItem Execute() => _result ?? BoolMessageItem.True;
        public virtual void ShutDown() { }

        /// <summary>
        /// Runs the app with the command line. Bad arguments (or none, when ArgsRequired) print the
        /// usage and return a false result without calling Init. Decorations (comma-separated):
        /// "log" logs start and end, "diagnostics" logs a line about the machine and process.
        /// An exception from Init or Execute is logged and printed and becomes a false result whose
        /// Item is the exception; ShutDown runs in any case once Init was called.
        /// </summary>
        public static BoolMessageItem Run(App app, string[] args, string decorations)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            var settings = app.Settings ?? new AppConfig();
            app.Args = Args.Parse(args);
            object reciever = settings.ArgsReciever;
            BoolMessageItem accepted = null;
            if (settings.ArgsRequired && app.Args.Raw.Length == 0)
                accepted = new BoolMessageItem(reciever, false, "arguments are required");
            else if (settings.ArgsAppliedToReciever && reciever != null)
                accepted = app.Args.ApplyTo(reciever);
            if (accepted != null && !accepted.Success)
            {
                Console.WriteLine(accepted.Message);
                if (reciever != null) Console.WriteLine(Args.Usage(reciever.GetType()));
                return accepted;
            }

            var decos = new HashSet<string>((decorations ?? "").Split(',').Select(d => d.Trim()), StringComparer.OrdinalIgnoreCase);
            string appName = app.GetType().Name;
            var started = DateTime.Now;
            BoolMessageItem result;
            try
            {
                app.Init();
                if (decos.Contains("log")) app.Log.Info($"{appName} started with arguments: {string.Join(" ", app.Args.Raw)}");
                if (decos.Contains("diagnostics"))
                    app.Log.Info($"{appName} diagnostics: machine={Environment.MachineName}, user={Environment.UserName}, os={Environment.OSVersion}, "
                                 + $"clr={Environment.Version}, 64bit={Environment.Is64BitProcess}, pid={System.Diagnostics.Process.GetCurrentProcess().Id}, "
                                 + $"cwd={Environment.CurrentDirectory}, env={ComLib.Environments.Env.EnvType}");
                result = app.Execute() ?? BoolMessageItem.True;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{appName} failed: {ex}");
                Logger.Error($"{appName} failed", ex);
                result = new BoolMessageItem(ex, false, ex.Message);
            }
            finally
            {
                try { app.ShutDown(); }
                catch (Exception ex) { Logger.Error($"{appName} shut-down failed", ex); }
            }
            app._result = result;

            if (decos.Contains("log"))
                app.Log.Info($"{appName} ended: success={result.Success}, message={result.Message}, elapsed={DateTime.Now - started}");
            return result;
        }
    }
}

namespace ComLib.Data
{
    public class DbSettings
    {
        /// <summary>Put before parameter names by BuildInParam/BuildOutParam (":" as in Oracle-style SQL).</summary>
        public string ParamPrefix { get; set; } = ":";
    }

    /// <summary>
    /// Runs one command per call on a connection from the factory: opened for the call (unless the
    /// factory hands it over already open) and closed afterwards. The caller's parameters are
    /// attached for the call only, so output parameters carry their values back and the same
    /// parameter objects can be passed again.
    /// </summary>
    public class Database
    {
        private readonly Func<DbConnection> _factory;
        private DbConnection _connection;

        public Database(Func<DbConnection> factory) { _factory = factory ?? throw new ArgumentNullException(nameof(factory)); }

        public DbSettings Settings { get; } = new DbSettings();

        /// <summary>A connection from the factory, made once and not opened: for its connection string and provider.</summary>
        public DbConnection Connection => _connection ??= NewConnection();

        /// <summary>The provider factory of the connection; one built on the connection when the provider names none.</summary>
        public DbProviderFactory GetFactory() => DbProviderFactories.GetFactory(Connection) ?? new ConnectionFactory(this);

        public DbParameter BuildInParam(string name, DbType dbType, object value)
            => BuildParam(name, dbType, ParameterDirection.Input, value ?? DBNull.Value);

        public DbParameter BuildOutParam(string name, DbType dbType)
        {
            DbParameter p = BuildParam(name, dbType, ParameterDirection.Output, null);
            if (new[] { DbType.String, DbType.AnsiString, DbType.StringFixedLength, DbType.AnsiStringFixedLength, DbType.Binary, DbType.Xml }.Contains(dbType))
                p.Size = 4000;   // variable-length outputs need a size
            return p;
        }

        public object ExecuteScalarText(string sql, params DbParameter[] parameters) => Execute(CommandType.Text, sql, parameters, c => c.ExecuteScalar());
        public object ExecuteScalarProc(string procName, params DbParameter[] parameters) => Execute(CommandType.StoredProcedure, procName, parameters, c => c.ExecuteScalar());
        public int ExecuteNonQueryText(string sql, params DbParameter[] parameters) => Execute(CommandType.Text, sql, parameters, c => c.ExecuteNonQuery());
        public DataSet ExecuteDataSetText(string sql, params DbParameter[] parameters) => Execute(CommandType.Text, sql, parameters, c => Fill(c, true));

        /// <summary>
        /// Reads the whole result into memory, closes the connection, then hands the action a reader
        /// over that copy; the reader therefore stays readable after the call returns.
        /// </summary>
        public void ExecuteReaderText(string sql, Action<IDataReader> action, params DbParameter[] parameters)
        {
            DataSet ds = Execute(CommandType.Text, sql, parameters, c => Fill(c, false));
            if (ds.Tables.Count == 0) ds.Tables.Add(new DataTable());
            action?.Invoke(ds.CreateDataReader());
        }

        private DbConnection NewConnection() => _factory() ?? throw new InvalidOperationException("the connection factory returned null");

        private DbParameter BuildParam(string name, DbType dbType, ParameterDirection direction, object value)
        {
            DbParameter p = GetFactory().CreateParameter();
            string prefix = Settings.ParamPrefix ?? string.Empty;
            p.ParameterName = name != null && name.StartsWith(prefix) ? name : prefix + name;
            p.DbType = dbType;
            p.Direction = direction;
            if (direction != ParameterDirection.Output) p.Value = value;
            return p;
        }

        private T Execute<T>(CommandType type, string text, DbParameter[] parameters, Func<DbCommand, T> run)
        {
            DbConnection conn = NewConnection();
            bool opened = false;
            try
            {
                if (conn.State == ConnectionState.Broken) conn.Close();
                if (conn.State == ConnectionState.Closed) { conn.Open(); opened = true; }
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = type;
                    cmd.CommandText = text;
                    foreach (DbParameter p in parameters ?? new DbParameter[0])
                        if (p != null) cmd.Parameters.Add(p);
                    try { return run(cmd); }
                    finally { cmd.Parameters.Clear(); }
                }
            }
            finally { if (opened) conn.Close(); }
        }

        private DataSet Fill(DbCommand cmd, bool useAdapter)
        {
            var ds = new DataSet();
            DbDataAdapter adapter = useAdapter ? GetFactory().CreateDataAdapter() : null;
            if (adapter != null)
                using (adapter) { adapter.SelectCommand = cmd; adapter.Fill(ds); }
            else
                using (DbDataReader reader = cmd.ExecuteReader())
                    do { var table = new DataTable(ds.Tables.Count == 0 ? "Table" : "Table" + ds.Tables.Count); table.Load(reader); ds.Tables.Add(table); }
                    while (!reader.IsClosed);
            return ds;
        }

        /// <summary>Provider factory for connections whose provider names none: commands and parameters come from the connection.</summary>
        private sealed class ConnectionFactory : DbProviderFactory
        {
            private readonly Database _db;
            public ConnectionFactory(Database db) { _db = db; }
            public override DbCommand CreateCommand() => _db.Connection.CreateCommand();
            public override DbParameter CreateParameter() { using (DbCommand c = _db.Connection.CreateCommand()) return c.CreateParameter(); }
        }
    }
}
