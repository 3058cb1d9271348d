using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace vs.com.dalbero.gdsbg.telrerel.dci.ped.reflection.wrapper
{
    /// <summary>Runs the calls of a console call chain on an object of a module.</summary>
    public static class ReflectionHelper
    {
        /// <summary>
        /// Applies one call to oTarget: "method(args)" with literal arguments (numbers, true/false, null,
        /// quoted or bare text), or "prop#", which reads a property. The member is looked up on the
        /// interface sInterfaceName (with the interfaces it extends, and object) when it is given, else on the object's type.
        /// </summary>
        public static object invoke(string sInterfaceName, string sCall, object oTarget)
        {
            if (oTarget == null) throw new ArgumentNullException(nameof(oTarget), "no object for " + sCall);
            Type t = oTarget.GetType();
            Type[] atLookup = { t };
            if (!string.IsNullOrEmpty(sInterfaceName)) {
                Type tItf = t.GetInterfaces().FirstOrDefault(i => i.Name == sInterfaceName) ?? throw new MissingMemberException(t.Name, sInterfaceName);
                atLookup = new[] { tItf }.Concat(tItf.GetInterfaces()).Concat(new[] { typeof(object) }).ToArray();
            }

            Match m = Regex.Match(sCall.Trim(), @"^(?<name>\w+)\s*(#|\((?<args>.*)\))$");
            if (!m.Success) throw new FormatException("not a call: " + sCall);
            string sName = m.Groups["name"].Value;
            if (!m.Groups["args"].Success) {
                PropertyInfo pi = atLookup.Select(x => x.GetProperty(sName)).FirstOrDefault(x => x != null) ?? throw new MissingMemberException(t.Name, sName);
                return pi.GetValue(oTarget, null);
            }

            string[] asArg = Regex.Matches(m.Groups["args"].Value, @"""[^""]*""|[^,\s][^,]*").Cast<Match>().Select(x => x.Value.Trim()).ToArray();
            MethodInfo mi = atLookup.SelectMany(x => x.GetMethods()).FirstOrDefault(x => x.Name == sName && x.GetParameters().Length == asArg.Length)
                ?? throw new MissingMethodException(t.Name, sName);
            ParameterInfo[] api = mi.GetParameters();
            object[] aoArg = new object[asArg.Length];
            for (int i = 0; i < asArg.Length; i++)
                aoArg[i] = literal(asArg[i], api[i].ParameterType);
            return mi.Invoke(oTarget, aoArg);
        }

        private static object literal(string s, Type t)
        {
            if (s == "null") return null;
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(object)) return s;
            return Convert.ChangeType(s, Nullable.GetUnderlyingType(t) ?? t, CultureInfo.InvariantCulture);
        }
    }
}
