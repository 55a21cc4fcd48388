/*
 * Maps each parameters type to the runnable type that implements IParametrizableRunnable for it,
 * learned by scanning assemblies. Create builds a runnable from a parameters object through that
 * map. Lookup uses the exact runtime type, so a derived parameters type needs its own runnable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BraroTec.ProcessingService.TaskDefinitions;

namespace BraroTec.ProcessingService.Core
{
    public static class RunnableFactory
    {
        private static readonly Dictionary<Type, Type> parametersTypesToRunnableTypes =
            new Dictionary<Type, Type>();

        public static void AddAssembly(Assembly assembly)
        {
            Type[] types = null;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the ones that did load are still scanned.
                types = ex.Types.Where(t => t != null).ToArray();
            }

            if (types != null)
                FilterTypes(types);
        }

        public static IParametrizableRunnable<TaskParameters> Create(TaskParameters parameters)
        {
            if (parametersTypesToRunnableTypes.ContainsKey(parameters.GetType()))
            {
                var type = parameters.GetType();
                // Needs a public parameterless constructor; the new runnable is filled from the
                // parameters before it is returned.
                var runnable = Activator.CreateInstance(parametersTypesToRunnableTypes[type])
                    as IParametrizableRunnable<TaskParameters>;
                runnable.FromParameters(parameters);
                return runnable;
            }
            return null;
        }

        private static void FilterTypes(Type[] types)
        {
            foreach (var type in types)
            {
                foreach (var interfaceImplemented in type.GetInterfaces())
                {
                    if (interfaceImplemented.IsGenericType && interfaceImplemented.GetGenericTypeDefinition() == typeof(IParametrizableRunnable<>))
                    {
                        var genericType = interfaceImplemented.GetGenericArguments()[0];

                        // A later type for the same parameters type overwrites the earlier one,
                        // and only the first matching interface of each type is used.
                        parametersTypesToRunnableTypes[genericType] = type;
                        break;
                    }
                }
            }
        }


    }


}
