// Stand-in for the SharePoint 2010 Management Shell: runs one cmdlet by its verb-noun with named
// (or positional) parameters, the way a farm administrator types it, and writes what the cmdlet
// writes. Cmdlets come from the assemblies that the hive's CONFIG\POWERSHELL\Registration\*.xml
// files name, and from Microsoft.SharePoint (SharePoint's own verbs).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Xml.Linq;

namespace SPShell
{
    public static class Program
    {
        private static string Bin
        {
            get { return Path.GetDirectoryName(typeof(Program).Assembly.Location); }
        }

        public static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string path = Path.Combine(Bin, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: SPShell Verb-Noun [-Name value | value]...");
                return 2;
            }
            Type type = FindCmdlet(args[0]);
            if (type == null)
            {
                Console.Error.WriteLine("The term '" + args[0] + "' is not recognized as the name of a cmdlet.");
                return 2;
            }
            try
            {
                Cmdlet cmdlet = (Cmdlet)Activator.CreateInstance(type, true);
                Bind(cmdlet, args.Skip(1).ToArray());
                return Write(cmdlet.Invoke());
            }
            catch (PipelineStoppedException e)
            {
                Console.Error.WriteLine(args[0] + " : " + e.ErrorRecord);
                return 1;
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException ? e.InnerException : e;
                Console.Error.WriteLine(args[0] + " : " + inner.Message);
                return 1;
            }
        }

        private static IEnumerable<Assembly> CmdletAssemblies()
        {
            yield return Assembly.Load("Microsoft.SharePoint");
            string hive = Environment.GetEnvironmentVariable("SHAREPOINT_HIVE") ?? Path.Combine(Bin, "..");
            string registration = Path.Combine(hive, "CONFIG", "POWERSHELL", "Registration");
            foreach (string file in Directory.Exists(registration) ? Directory.GetFiles(registration, "*.xml") : new string[0])
            {
                foreach (XElement assembly in XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == "Assembly"))
                {
                    yield return Assembly.Load((string)assembly.Attribute("Name"));
                }
            }
        }

        private static Type FindCmdlet(string verbNoun)
        {
            foreach (Assembly assembly in CmdletAssemblies())
            {
                foreach (Type type in assembly.GetTypes().Where(t => typeof(Cmdlet).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var attribute = type.GetCustomAttribute<CmdletAttribute>();
                    if (attribute != null && string.Equals(attribute.VerbName + "-" + attribute.NounName, verbNoun, StringComparison.OrdinalIgnoreCase))
                    {
                        return type;
                    }
                }
            }
            return null;
        }

        /// <summary>Sets -Name value pairs, then the remaining values by Position; checks Mandatory and Validate* attributes.</summary>
        public static void Bind(Cmdlet cmdlet, string[] args)
        {
            var parameters = cmdlet.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.IsDefined(typeof(ParameterAttribute))).ToList();
            var bound = new HashSet<MemberInfo>();
            var positional = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-") || args[i].Length < 2 || char.IsDigit(args[i][1]))
                {
                    positional.Add(args[i]);
                    continue;
                }
                string[] nameValue = args[i].Substring(1).Split(new[] { ':' }, 2);
                if (nameValue[0].Equals("WhatIf", StringComparison.OrdinalIgnoreCase))
                {
                    cmdlet.WhatIf = true;
                    continue;
                }
                // Real PowerShell prompts before each change under -Confirm; here the switch is
                // accepted and dropped.
                if (nameValue[0].Equals("Confirm", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Needs the full parameter name, ignoring case, while PowerShell also accepts any
                // unambiguous prefix and declared aliases.
                MemberInfo member = parameters.FirstOrDefault(m => m.Name.Equals(nameValue[0], StringComparison.OrdinalIgnoreCase));
                if (member == null)
                {
                    throw new ArgumentException("A parameter cannot be found that matches parameter name '" + nameValue[0] + "'.");
                }
                // A bool parameter given with no value is treated like a switch and becomes true,
                // whereas PowerShell requires an argument for a [bool] parameter.
                string value = nameValue.Length > 1 ? nameValue[1]
                    : MemberType(member) == typeof(bool) && (i + 1 >= args.Length || args[i + 1].StartsWith("-")) ? "$true" : args[++i];
                Set(cmdlet, member, value);
                bound.Add(member);
            }
            // ParameterSetName and ValueFromPipeline are ignored, so positions run across all
            // parameter sets, and no value comes from pipeline input.
            var byPosition = parameters.Where(m => !bound.Contains(m) && m.GetCustomAttribute<ParameterAttribute>().Position != int.MinValue)
                .OrderBy(m => m.GetCustomAttribute<ParameterAttribute>().Position).ToList();
            for (int i = 0; i < positional.Count; i++)
            {
                if (i >= byPosition.Count)
                {
                    throw new ArgumentException("A positional parameter cannot be found that accepts argument '" + positional[i] + "'.");
                }
                Set(cmdlet, byPosition[i], positional[i]);
                bound.Add(byPosition[i]);
            }
            // Real PowerShell prompts interactively for a missing mandatory parameter; here
            // binding fails at once.
            MemberInfo missing = parameters.FirstOrDefault(m => !bound.Contains(m) && m.GetCustomAttribute<ParameterAttribute>().Mandatory);
            if (missing != null)
            {
                throw new ArgumentException("Missing an argument for mandatory parameter '" + missing.Name + "'.");
            }
        }

        private static Type MemberType(MemberInfo member)
        {
            return member is PropertyInfo ? ((PropertyInfo)member).PropertyType : ((FieldInfo)member).FieldType;
        }

        private static void Set(Cmdlet cmdlet, MemberInfo member, string text)
        {
            object value = Convert(MemberType(member), text);
            foreach (ValidateArgumentsAttribute validate in member.GetCustomAttributes<ValidateArgumentsAttribute>())
            {
                validate.Validate(member.Name, value);
            }
            if (member is PropertyInfo)
            {
                ((PropertyInfo)member).SetValue(cmdlet, value);
            }
            else
            {
                ((FieldInfo)member).SetValue(cmdlet, value);
            }
        }

        private static object Convert(Type type, string text)
        {
            if (type == typeof(bool))
            {
                return text.TrimStart('$').Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1";
            }
            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertFrom(typeof(string)))
            {
                return converter.ConvertFromInvariantString(text);
            }
            ConstructorInfo fromString = type.GetConstructor(new[] { typeof(string) });
            if (fromString != null)
            {
                return fromString.Invoke(new object[] { text });
            }
            throw new ArgumentException("Cannot convert '" + text + "' to " + type.Name + ".");
        }

        private static int Write(CommandOutput output)
        {
            foreach (object o in output.Objects)
            {
                // Each object is printed by its ToString; real PowerShell renders it through its
                // formatting and output system.
                Console.WriteLine(o);
            }
            foreach (string warning in output.Warnings)
            {
                Console.WriteLine("WARNING: " + warning);
            }
            foreach (ErrorRecord error in output.Errors)
            {
                Console.Error.WriteLine(error);
            }
            return output.Errors.Count == 0 ? 0 : 1;
        }
    }
}
