// Stand-in for Spring.NET's IoC container (Spring.Core), written for DDSCore from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Xml;
using Spring.Context.Events;
using Spring.Context.Support;
using Spring.Core.IO;
using Spring.Objects.Events;
using Spring.Objects.Factory;
using Spring.Objects.Factory.Support;
using Spring.Objects.Factory.Xml;

namespace Spring.Core.IO
{
    /// <summary>Something that can be read as a stream.</summary>
    public interface IInputStreamSource
    {
        Stream InputStream { get; }
    }

    /// <summary>A resource of object definitions; custom protocols implement it (see ResourceHandlersSectionHandler).</summary>
    public interface IResource : IInputStreamSource
    {
    }
}

namespace Spring.Objects.Events
{
    public interface IEventRegistry
    {
        /// <summary>Every public method (object, ApplicationEventArgs) of the subscriber receives the published events.</summary>
        void Subscribe(object subscriber);
    }
}

namespace Spring.Objects.Factory
{
    public interface IObjectFactory
    {
        /// <summary>
        /// Only these two members exist here. Spring.NET's IObjectFactory also has ContainsObject,
        /// IsSingleton, generic GetObject overloads and more.
        /// </summary>
        object GetObject(string name);

        /// <summary>Creates the object with the given arguments in place of its definition's constructor-args.</summary>
        object GetObject(string name, object[] arguments);
    }

    /// <summary>An object could not be created; InnerException holds the cause.</summary>
    [Serializable]
    public class ObjectCreationException : Exception
    {
        /// <summary>
        /// Spring.NET's ObjectCreationException derives from FatalObjectException. Here it derives
        /// straight from Exception, as ObjectDefinitionStoreException does.
        /// </summary>
        public ObjectCreationException(string objectName, string message, Exception innerException = null)
            : base($"Error creating object '{objectName}': {message}", innerException)
        {
            ObjectName = objectName;
        }

        protected ObjectCreationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            ObjectName = info.GetString("ObjectName");
        }

        public string ObjectName { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ObjectName", ObjectName);
        }
    }

    /// <summary>Object definitions could not be read (missing resource, malformed XML, bad definition).</summary>
    [Serializable]
    public class ObjectDefinitionStoreException : Exception
    {
        public ObjectDefinitionStoreException(string message, Exception innerException = null) : base(message, innerException) { }

        protected ObjectDefinitionStoreException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

namespace Spring.Objects.Factory.Support
{
    /// <summary>Something that object definitions can be registered into.</summary>
    public interface IObjectDefinitionRegistry
    {
        /// <summary>Registers the object and alias definitions below an &lt;objects&gt; element; returns how many objects.</summary>
        int RegisterObjectDefinitions(XmlElement objects);
    }
}

namespace Spring.Objects.Factory.Xml
{
    /// <summary>Reads an &lt;objects&gt; document from a resource URI into a registry.</summary>
    public class XmlObjectDefinitionReader
    {
        private readonly IObjectDefinitionRegistry registry;

        public XmlObjectDefinitionReader(IObjectDefinitionRegistry registry)
        {
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <summary>URIs: file://path (relative to the AppDomain's base directory), assembly://Assembly/name/space/file,
        /// or protocol://... with a handler configured in spring/resourceHandlers.</summary>
        public int LoadObjectDefinitions(string uri)
        {
            try
            {
                var document = new XmlDocument();
                using (Stream stream = Resources.Open(uri))
                    document.Load(stream);
                if (document.DocumentElement?.LocalName != "objects")
                    throw new XmlException("the root element is not <objects>.");
                return registry.RegisterObjectDefinitions(document.DocumentElement);
            }
            catch (Exception e)
            {
                throw new ObjectDefinitionStoreException($"Cannot load object definitions from '{uri}': {e.Message}", e);
            }
        }
    }

    /// <summary>Opens the resource URIs the reader is given.</summary>
    internal static class Resources
    {
        public static Stream Open(string uri)
        {
            int sep = uri.IndexOf("://", StringComparison.Ordinal);
            string protocol = sep < 0 ? "file" : uri.Substring(0, sep);
            string rest = sep < 0 ? uri : uri.Substring(sep + 3);
            if (ResourceHandlersSectionHandler.Current.TryGetValue(protocol, out string handler))
            {
                Type type = TypeLoader.Load(handler);
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                if (!(Activator.CreateInstance(type, flags, null, new object[] { uri }, null) is IResource resource))
                    throw new ObjectDefinitionStoreException($"The handler {type} of protocol '{protocol}' is not an IResource.");
                return resource.InputStream ?? throw new ObjectDefinitionStoreException($"The handler {type} gave no stream.");
            }
            switch (protocol.ToLowerInvariant())
            {
                case "file":
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rest);
                    if (!System.IO.File.Exists(path))
                        throw new ObjectDefinitionStoreException($"The file '{path}' does not exist.");
                    return System.IO.File.OpenRead(path);
                case "assembly":
                    string[] parts = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                        throw new ObjectDefinitionStoreException("Expected assembly://<assembly>/<namespace path>/<file>.");
                    string resourceName = string.Join(".", parts.Skip(1));
                    return Assembly.Load(parts[0]).GetManifestResourceStream(resourceName)
                        ?? throw new ObjectDefinitionStoreException($"The assembly '{parts[0]}' has no resource '{resourceName}'.");
                default:
                    throw new ObjectDefinitionStoreException($"No handler for protocol '{protocol}'.");
            }
        }
    }
}

namespace Spring.Context
{
    [Serializable]
    public class ApplicationEventArgs : EventArgs
    {
        public ApplicationEventArgs() { }
    }

    public interface IApplicationContext : IObjectFactory, IEventRegistry
    {
        string Name { get; }
        IApplicationContext ParentContext { get; }

        /// <summary>Calls the event methods of every subscriber with the sender and the event.</summary>
        void PublishEvent(object sender, ApplicationEventArgs e);
    }

    public interface IApplicationContextAware
    {
        IApplicationContext ApplicationContext { set; }
    }
}

namespace Spring.Context.Events
{
    public enum ContextEvent
    {
        /// <summary>
        /// Spring.NET also has Closed. Here Refreshed is the only event, and
        /// ContextRegistry.GetContext publishes it once, after the eager singletons are made.
        /// </summary>
        Refreshed,
    }

    [Serializable]
    public class ContextEventArgs : Spring.Context.ApplicationEventArgs
    {
        public ContextEventArgs(ContextEvent e)
        {
            Event = e;
        }

        public ContextEvent Event { get; }

        public override string ToString() => $"ContextEventArgs[{Event}]";
    }
}

namespace Spring.Context.Support
{
    /// <summary>Holds the context of this AppDomain, built from the configuration section spring/context.</summary>
    public static class ContextRegistry
    {
        private static readonly object sync = new object();
        private static volatile XmlContext context;
        private static IApplicationContext parent;

        public static IApplicationContext GetContext()
        {
            if (context != null) return context;
            lock (sync)
            {
                if (context != null) return context;
                var settings = ConfigurationManager.GetSection("spring/context") as ContextSectionHandler.Settings
                    ?? throw new ConfigurationErrorsException("The configuration file has no spring/context section (see ContextSectionHandler).");
                var built = new XmlContext(settings.Name, parent);
                foreach (string uri in settings.Resources)
                    new XmlObjectDefinitionReader(built).LoadObjectDefinitions(uri);
                context = built; // visible before the singletons are made, so their code may ask for it
                try
                {
                    built.CreateEagerSingletons();
                }
                catch
                {
                    context = null;
                    throw;
                }
                built.PublishEvent(built, new ContextEventArgs(ContextEvent.Refreshed));
                return built;
            }
        }

        /// <summary>The parent context of this AppDomain's context; names it does not define are asked of the parent.</summary>
        public static IApplicationContext ParentForAPD
        {
            set
            {
                lock (sync)
                {
                    parent = value;
                    if (context != null) context.Parent = value;
                }
            }
        }
    }

    /// <summary>Section handler for &lt;context name="..."&gt;&lt;resource uri="..."/&gt;...&lt;/context&gt;; resources are read in order.</summary>
    public class ContextSectionHandler : IConfigurationSectionHandler
    {
        internal sealed class Settings
        {
            public string Name;
            public List<string> Resources = new List<string>();
        }

        public object Create(object parent, object configContext, XmlNode section)
        {
            var settings = new Settings { Name = section.Attributes?["name"]?.Value ?? "spring.root" };
            foreach (XmlElement e in section.ChildNodes.OfType<XmlElement>())
            {
                string uri = e.GetAttribute("uri");
                // Spring.NET reads nested <context> elements as child contexts, but here they
                // throw, as does any element other than <resource>. The context's type and
                // caseSensitive attributes are ignored.
                if (e.LocalName != "resource" || uri.Length == 0)
                    throw new ConfigurationErrorsException("Expected <resource uri=\"...\"/>.", e);
                settings.Resources.Add(uri);
            }
            return settings;
        }
    }

    /// <summary>Section handler for &lt;resourceHandlers&gt;&lt;handler protocol="..." type="..."/&gt;...; the type
    /// is an IResource built with the resource's full URI.</summary>
    public class ResourceHandlersSectionHandler : IConfigurationSectionHandler
    {
        internal static Dictionary<string, string> Current =>
            ConfigurationManager.GetSection("spring/resourceHandlers") as Dictionary<string, string>
            ?? new Dictionary<string, string>();

        public object Create(object parent, object configContext, XmlNode section)
        {
            var handlers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement e in section.ChildNodes.OfType<XmlElement>())
            {
                string protocol = e.GetAttribute("protocol"), type = e.GetAttribute("type");
                if (e.LocalName != "handler" || protocol.Length == 0 || type.Length == 0)
                    throw new ConfigurationErrorsException("Expected <handler protocol=\"...\" type=\"...\"/>.", e);
                handlers[protocol] = type;
            }
            return handlers;
        }
    }

    /// <summary>One &lt;object&gt; element.</summary>
    internal sealed class ObjectDefinition
    {
        public sealed class Arg
        {
            public string Name, Value, Ref;
            public int Index = -1;
        }

        public string Name, TypeName, FactoryMethod, FactoryObject;
        public bool Singleton = true, LazyInit;
        public readonly List<Arg> ConstructorArgs = new List<Arg>();
        public readonly List<Arg> Properties = new List<Arg>();
        public bool Created; // singleton made; Instance holds it
        public object Instance;
    }

    /// <summary>The container: definitions by name, aliases, cached singletons, event subscribers.</summary>
    internal sealed class XmlContext : MarshalByRefObject, IApplicationContext, IObjectDefinitionRegistry
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, ObjectDefinition> definitions = new Dictionary<string, ObjectDefinition>();
        private readonly Dictionary<string, string> aliases = new Dictionary<string, string>();
        private readonly List<KeyValuePair<object, MethodInfo>> handlers = new List<KeyValuePair<object, MethodInfo>>();
        private volatile IApplicationContext parent;
        [ThreadStatic] private static List<ObjectDefinition> inCreation;

        public XmlContext(string name, IApplicationContext parent)
        {
            Name = name;
            this.parent = parent;
        }

        public string Name { get; }

        public IApplicationContext ParentContext => parent;

        internal IApplicationContext Parent { set => parent = value; }

        public override object InitializeLifetimeService() => null;

        public int RegisterObjectDefinitions(XmlElement objects)
        {
            bool defaultLazy = objects.GetAttribute("default-lazy-init") == "true";
            int count = 0;
            foreach (XmlElement e in objects.ChildNodes.OfType<XmlElement>())
            {
                if (e.LocalName == "alias")
                {
                    string name = Required(e, "name"), alias = Required(e, "alias");
                    lock (sync) aliases[alias] = name;
                    continue;
                }
                // Only <alias> and <object> are read. Spring.NET's <import>, <description> and
                // other top-level elements throw here.
                if (e.LocalName != "object")
                    throw new ObjectDefinitionStoreException($"Unknown element <{e.LocalName}>.");
                var names = e.GetAttribute("name").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (e.HasAttribute("id")) names.Insert(0, e.GetAttribute("id"));
                // Spring.NET honours attributes such as init-method, destroy-method, depends-on,
                // parent, abstract and autowire, but here they are ignored. An object with neither
                // id nor name takes its type string as its name, with no counter suffix.
                var def = new ObjectDefinition
                {
                    Name = names.FirstOrDefault() ?? Required(e, "type"),
                    TypeName = NullIfEmpty(e.GetAttribute("type")),
                    FactoryMethod = NullIfEmpty(e.GetAttribute("factory-method")),
                    FactoryObject = NullIfEmpty(e.GetAttribute("factory-object")),
                    Singleton = e.GetAttribute("singleton") != "false",
                    LazyInit = e.HasAttribute("lazy-init") && e.GetAttribute("lazy-init") != "default"
                        ? e.GetAttribute("lazy-init") == "true" : defaultLazy,
                };
                if (def.TypeName == null && def.FactoryObject == null)
                    throw new ObjectDefinitionStoreException($"Object '{def.Name}' has neither type nor factory-object.");
                if (def.FactoryObject != null && def.FactoryMethod == null)
                    throw new ObjectDefinitionStoreException($"Object '{def.Name}' has a factory-object but no factory-method.");
                foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>())
                {
                    // Values come only from the value and ref attributes. Spring.NET's child forms
                    // (<value>, <ref object="..."/>, <list>, <dictionary>, an inner <object>) are
                    // not read here, so such an element leaves both null and fails the exactly-one
                    // check below.
                    var arg = new ObjectDefinition.Arg
                    {
                        Name = NullIfEmpty(c.GetAttribute("name")),
                        Value = c.HasAttribute("value") ? c.GetAttribute("value") : null,
                        Ref = NullIfEmpty(c.GetAttribute("ref")),
                    };
                    if ((arg.Value == null) == (arg.Ref == null))
                        throw new ObjectDefinitionStoreException($"<{c.LocalName}> of object '{def.Name}' needs exactly one of value and ref.");
                    if (c.LocalName == "constructor-arg")
                    {
                        // Spring.NET can also match a constructor-arg by its type attribute. Here
                        // that attribute is ignored, and only index, name and the
                        // fewest-conversions rule in Invoke choose the parameter.
                        if (c.HasAttribute("index")) arg.Index = int.Parse(c.GetAttribute("index"), CultureInfo.InvariantCulture);
                        def.ConstructorArgs.Add(arg);
                    }
                    else if (c.LocalName == "property" && arg.Name != null)
                        def.Properties.Add(arg);
                    else
                        throw new ObjectDefinitionStoreException($"Unexpected <{c.LocalName}> in object '{def.Name}'.");
                }
                lock (sync)
                {
                    definitions[def.Name] = def;
                    aliases.Remove(def.Name);
                    foreach (string alias in names.Skip(1)) aliases[alias] = def.Name;
                }
                count++;
            }
            return count;
        }

        private static string Required(XmlElement e, string attribute) =>
            NullIfEmpty(e.GetAttribute(attribute)) ?? throw new ObjectDefinitionStoreException($"<{e.LocalName}> needs attribute '{attribute}'.");

        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        internal void CreateEagerSingletons()
        {
            List<ObjectDefinition> eager;
            lock (sync) eager = definitions.Values.Where(d => d.Singleton && !d.LazyInit).ToList();
            foreach (var def in eager) GetObject(def.Name);
        }

        public object GetObject(string name) => GetObject(name, null);

        public object GetObject(string name, object[] arguments)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            ObjectDefinition def = Find(name);
            if (def == null)
            {
                var p = parent;
                if (p == null) throw new ObjectCreationException(name, "no such object is defined.");
                try
                {
                    return p.GetObject(name, arguments);
                }
                catch (Exception e) when (!(e is ObjectCreationException))
                {
                    throw new ObjectCreationException(name, "the parent context failed: " + e.Message, e);
                }
            }
            if (!def.Singleton || arguments != null) return Create(def, arguments);
            lock (def)
            {
                if (!def.Created)
                {
                    def.Instance = Create(def, null);
                    def.Created = true;
                }
                return def.Instance;
            }
        }

        private ObjectDefinition Find(string name)
        {
            lock (sync)
            {
                for (int hops = 0; aliases.TryGetValue(name, out string target) && hops < 100; hops++) name = target;
                return definitions.TryGetValue(name, out var def) ? def : null;
            }
        }

        private object Create(ObjectDefinition def, object[] arguments)
        {
            var creating = inCreation ?? (inCreation = new List<ObjectDefinition>());
            if (creating.Contains(def))
                throw new ObjectCreationException(def.Name, "it depends on itself through " + string.Join(" -> ", creating.Select(d => d.Name)));
            creating.Add(def);
            try
            {
                List<KeyValuePair<string, object>> args = arguments != null
                    ? arguments.Select(a => new KeyValuePair<string, object>(null, a)).ToList()
                    : Order(def.ConstructorArgs).Select(a => new KeyValuePair<string, object>(a.Name, Resolve(a))).ToList();
                object instance;
                if (def.FactoryObject != null)
                {
                    object factory = GetObject(def.FactoryObject);
                    if (factory == null) throw new ObjectCreationException(def.Name, $"the factory object '{def.FactoryObject}' is null.");
                    var methods = factory.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(m => m.Name == def.FactoryMethod && !m.ContainsGenericParameters);
                    instance = Invoke(def, methods, args, (m, a) => ((MethodInfo)m).Invoke(factory, a));
                }
                else
                {
                    Type type = TypeLoader.Load(def.TypeName);
                    var flags = BindingFlags.Public | BindingFlags.NonPublic;
                    if (def.FactoryMethod != null)
                    {
                        var methods = type.GetMethods(flags | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                            .Where(m => m.Name == def.FactoryMethod && !m.ContainsGenericParameters);
                        instance = Invoke(def, methods, args, (m, a) => ((MethodInfo)m).Invoke(null, a));
                    }
                    else
                        instance = Invoke(def, type.GetConstructors(flags | BindingFlags.Instance), args, (c, a) => ((ConstructorInfo)c).Invoke(a));
                }
                foreach (var property in def.Properties) SetProperty(def, instance, property);
                if (instance is IApplicationContextAware aware) aware.ApplicationContext = this;
                return instance;
            }
            catch (ObjectCreationException e) when (e.ObjectName == def.Name) { throw; }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                throw new ObjectCreationException(def.Name, e.Message, e);
            }
            finally
            {
                creating.Remove(def);
            }
        }

        /// <summary>Indexed args go to their position, the others keep their order.</summary>
        private static IEnumerable<ObjectDefinition.Arg> Order(List<ObjectDefinition.Arg> args)
        {
            if (args.All(a => a.Index < 0)) return args;
            var slots = new ObjectDefinition.Arg[args.Count];
            foreach (var a in args.Where(a => a.Index >= 0))
            {
                if (a.Index >= slots.Length || slots[a.Index] != null) throw new ArgumentException($"Bad constructor-arg index {a.Index}.");
                slots[a.Index] = a;
            }
            var rest = new Queue<ObjectDefinition.Arg>(args.Where(a => a.Index < 0));
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] == null) slots[i] = rest.Dequeue();
            return slots;
        }

        private object Resolve(ObjectDefinition.Arg arg) => arg.Ref != null ? GetObject(arg.Ref) : arg.Value;

        /// <summary>Calls the constructor or method whose parameters take the arguments with the fewest conversions.</summary>
        private static object Invoke(ObjectDefinition def, IEnumerable<MethodBase> candidates, List<KeyValuePair<string, object>> args,
            Func<MethodBase, object[], object> call)
        {
            MethodBase best = null;
            object[] bestArgs = null;
            int bestCost = int.MaxValue;
            foreach (var candidate in candidates)
            {
                ParameterInfo[] parameters = candidate.GetParameters();
                if (parameters.Length != args.Count) continue;
                var values = new object[parameters.Length];
                var filled = new bool[parameters.Length];
                bool fits = true;
                foreach (var named in args.Where(a => a.Key != null))
                {
                    int i = Array.FindIndex(parameters, p => p.Name == named.Key);
                    if (i < 0 || filled[i]) { fits = false; break; }
                    values[i] = named.Value;
                    filled[i] = true;
                }
                int next = 0;
                foreach (var positional in args.Where(a => a.Key == null))
                {
                    while (filled[next]) next++;
                    values[next] = positional.Value;
                    filled[next] = true;
                }
                int cost = 0;
                for (int i = 0; fits && i < parameters.Length; i++)
                    fits = TypeLoader.TryConvert(values[i], parameters[i].ParameterType, out values[i], ref cost);
                if (fits && cost < bestCost)
                {
                    best = candidate;
                    bestArgs = values;
                    bestCost = cost;
                }
            }
            if (best == null)
            {
                string what = def.FactoryMethod != null ? $"method '{def.FactoryMethod}'" : $"constructor of {def.TypeName}";
                throw new ObjectCreationException(def.Name, $"no {what} takes these {args.Count} argument(s).");
            }
            return call(best, bestArgs);
        }

        private void SetProperty(ObjectDefinition def, object instance, ObjectDefinition.Arg arg)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo property = instance?.GetType().GetProperty(arg.Name, flags);
            if (property == null || !property.CanWrite)
                throw new ObjectCreationException(def.Name, $"it has no writable property '{arg.Name}'.");
            int cost = 0;
            if (!TypeLoader.TryConvert(Resolve(arg), property.PropertyType, out object value, ref cost))
                throw new ObjectCreationException(def.Name, $"the value of property '{arg.Name}' does not fit {property.PropertyType}.");
            property.SetValue(instance, value, null);
        }

        public void Subscribe(object subscriber)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            var methods = subscriber.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m =>
            {
                var ps = m.GetParameters();
                return ps.Length == 2 && ps[0].ParameterType == typeof(object) && ps[1].ParameterType == typeof(ApplicationEventArgs);
            });
            lock (sync)
                foreach (var m in methods) handlers.Add(new KeyValuePair<object, MethodInfo>(subscriber, m));
        }

        public void PublishEvent(object sender, ApplicationEventArgs e)
        {
            KeyValuePair<object, MethodInfo>[] targets;
            lock (sync) targets = handlers.ToArray();
            foreach (var target in targets)
            {
                try
                {
                    target.Value.Invoke(target.Key, new[] { sender, e });
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }
    }

    /// <summary>Type loading by assembly-qualified name and conversion of argument values.</summary>
    internal static class TypeLoader
    {
        public static Type Load(string name)
        {
            Type type = Type.GetType(name, false);
            if (type != null) return type;
            int comma = name.IndexOf(',');
            if (comma < 0)
                return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null)
                    ?? throw new TypeLoadException($"Type '{name}' not found in the loaded assemblies.");
            return Assembly.Load(name.Substring(comma + 1).Trim()).GetType(name.Substring(0, comma).Trim(), true);
        }

        /// <summary>Fits a value to a parameter type: as it is when it is an instance, else converted from
        /// a string (numbers, bool, enums, ...) or between numbers; each conversion adds 1 to cost.</summary>
        public static bool TryConvert(object value, Type type, out object result, ref int cost)
        {
            result = value;
            if (type.IsByRef) return false;
            if (value == null) return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            if (type.IsInstanceOfType(value)) return true;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (value is string s)
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(target);
                    if (!converter.CanConvertFrom(typeof(string))) return false;
                    result = converter.ConvertFromInvariantString(s);
                }
                else if (value is IConvertible && (target.IsPrimitive || target == typeof(decimal)))
                    result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            cost++;
            return result != null;
        }
    }
}
