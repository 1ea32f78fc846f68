// Stand-ins for the host framework's foundation (torneTec.Common.Foundation.*, torneTec.Common.AssemblyLoader):
// steerer, licence manager, pairs and the assembly loader. None of them can be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace torneTec.Common.Foundation.BasicDataStructureInterfaces
{
    public delegate TResult Functor<T1, T2, T3, TResult>(T1 arg1, T2 arg2, T3 arg3);

    /// <summary>Answers named queries and takes named information.</summary>
    public interface ISteerer
    {
        object Query(string name);
        T Query<T>(string name, params object[] args);
        void Info(string name, params object[] args);
    }

    /// <summary>
    /// Stand-in for the licence manager. There is no licence server here, so every licence
    /// request is refused; nothing lets it pass.
    /// </summary>
    public static class LManager
    {
        public static IDisposable Group(Action<IDisposable> releaseAction, string groupId = null)
        {
            return new LicenceGroup(releaseAction);
        }

        public static bool ApplySimple(IDisposable group)
        {
            return false;
        }

        public static bool ApplyComplex(IDisposable group)
        {
            return false;
        }

        private sealed class LicenceGroup : IDisposable
        {
            private Action<IDisposable> releaseAction;

            internal LicenceGroup(Action<IDisposable> releaseAction)
            {
                this.releaseAction = releaseAction;
            }

            public void Dispose()
            {
                var action = this.releaseAction;
                this.releaseAction = null;
                action?.Invoke(this);
            }
        }
    }
}

namespace torneTec.Common.Foundation.BasicDataStructures.Steerer
{
    using torneTec.Common.Foundation.BasicDataStructureInterfaces;

    /// <summary>A steerer that calls the functor registered under a query's name.</summary>
    public class SimpleSteerer : ISteerer
    {
        private readonly Dictionary<string, Functor<ISteerer, string, ICollection, object>> functors =
            new Dictionary<string, Functor<ISteerer, string, ICollection, object>>();

        public Action<ISteerer, string, object[]> InfoFunctor { get; set; }

        /// <summary>Creates a steerer that passes information on to <paramref name="steerer"/> and
        /// answers the queries by the functors given as name, functor, name, functor, ...</summary>
        public static ISteerer CreateFromNamedFunctors(ISteerer steerer, object[] namedFunctors)
        {
            var result = new SimpleSteerer { InfoFunctor = (s, name, args) => steerer.Info(name, args) };
            for (int i = 0; i < namedFunctors.Length; i += 2)
            {
                result.functors[(string)namedFunctors[i]] =
                    (Functor<ISteerer, string, ICollection, object>)namedFunctors[i + 1];
            }

            return result;
        }

        public object Query(string name)
        {
            return this.functors[name](this, name, new object[0]);
        }

        public T Query<T>(string name, params object[] args)
        {
            return (T)this.functors[name](this, name, args);
        }

        public void Info(string name, params object[] args)
        {
            this.InfoFunctor?.Invoke(this, name, args);
        }
    }
}

namespace torneTec.Common.Foundation.FundamentalTypes
{
    public class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second)
        {
            this.First = first;
            this.Second = second;
        }

        public T1 First { get; }
        public T2 Second { get; }
    }

    public static class FTuple
    {
        public static Pair<T1, T2> Get<T1, T2>(T1 first, T2 second)
        {
            return new Pair<T1, T2>(first, second);
        }
    }
}

namespace torneTec.Common.AssemblyLoader
{
    /// <summary>Creates objects of types found by reflection over the loaded assemblies.</summary>
    public static class AssemblyLoad
    {
        /// <summary>Creates the type of that name; the plug-in names no assembly file, so the loaded ones are searched.</summary>
        public static T CreateObjectFromAssemblyEx<T>(string typeName, string assemblyFile)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            if (type == null)
            {
                throw new TypeLoadException("Type not found: " + typeName);
            }

            return (T)Activator.CreateInstance(type);
        }

        public static T CreateObjectHavingAttribute<T>(Attribute attribute)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                Type type = types.FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract &&
                    t.GetCustomAttributes(attribute.GetType(), false).Contains(attribute));
                if (type != null)
                {
                    return (T)Activator.CreateInstance(type);
                }
            }

            throw new TypeLoadException("No " + typeof(T).Name + " having " + attribute);
        }
    }
}
