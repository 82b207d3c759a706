using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

using melvania.lib.HWEnv;
using melvania.sc.SurphBridge;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// Builds the module set of the calibration file: for each module and block description, in
    /// the file's order, the builder class it names is created and run before the next is created.
    /// </summary>
    public class ModuleManagerBuilder
    {
        private static readonly string[] BuilderNamespaces = { "melvania.sc.InitModules", "melvania.sc.Deflection" };

        public ModuleManager Manager { get; private set; }

        public ModuleManagerBuilder() : this(new ModuleManager())
        {
        }

        protected ModuleManagerBuilder(ModuleManager mm)
        {
            Manager = mm;
        }

        /// <summary>
        /// Each entry is a builder class name and the description handed to it. A builder's
        /// exception is not caught.
        /// </summary>
        public ModuleManager InstantiateModules(object map, IEnumerable<KeyValuePair<string, object>> descriptions)
        {
            ModuleManager.Instance = Manager;
            foreach (var d in descriptions)
            {
                Type t = FindBuilder(d.Key);
                if (t == null)
                    throw new ApplicationException("Unknown module builder: " + d.Key);
                HWEnv.WriteLine("Building {0}", d.Key);
                object builder = Create(t, new[] { map, d.Value, Manager });
                MethodInfo run = t.GetMethod("InitModule", Type.EmptyTypes) ?? t.GetMethod("InstantiateFB", Type.EmptyTypes);
                if (run == null)
                    throw new ApplicationException("Not a module builder: " + d.Key);
                Invoke(() => run.Invoke(builder, null));
            }
            return Manager;
        }

        private static Type FindBuilder(string name)
        {
            var assemblies = new[] { typeof(ModuleManagerBuilder).Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies());
            foreach (Assembly a in assemblies)
                foreach (string ns in BuilderNamespaces)
                {
                    Type t = a.GetType(ns + "." + name);
                    if (t != null && !t.IsAbstract)
                        return t;
                }
            return null;
        }

        /// <summary>
        /// Uses the constructor with the most parameters that the given objects fill by type.
        /// </summary>
        private static object Create(Type t, object[] available)
        {
            foreach (ConstructorInfo c in t.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                ParameterInfo[] ps = c.GetParameters();
                object[] args = ps.Select(p => available.FirstOrDefault(a => a != null && p.ParameterType.IsInstanceOfType(a))).ToArray();
                if (args.All(a => a != null))
                    return Invoke(() => c.Invoke(args));
            }
            throw new ApplicationException("No usable constructor for module builder " + t.Name);
        }

        private static object Invoke(Func<object> f)
        {
            try
            {
                return f();
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// ScannerEnv.Modules is the manager under construction while the builders run, as they
        /// read it.
        /// </summary>
        public ModuleManager InstantiateModules(CBUSMapper map)
        {
            ScannerEnv.Modules = Manager;
            ModuleManager mm = InstantiateModules(map, ScannerEnv.PrvContent.ModuleBuilders());
            FBlockCollection fb = mm.Fblocks;
            fb.AddFunctionalBlock(FBRole.Laser, new FBLaserAggregateNoShutter(fb[FBRole.FBLaser] as ILaser, fb[FBRole.FBLaserShutter] as IShutter,
                (fb[FBRole.FBAPD_Shutter] ?? fb[FBRole.Shutter]) as IShutter, fb[FBRole.LSFTYBuilder] as FBLaserSafetyNoDeflection));
            return mm;
        }
    }
}
