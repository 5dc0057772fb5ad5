/*
 * Expands environment variable references in a string by calling
 * System.Environment.ExpandEnvironmentVariables through reflection.
 */
using System;
using System.Reflection;

namespace Reflector.Metadata
{
	internal static class EnvironmentVariableExpander {
        public static string ExpandEnvironmentVariables(string value) {
            // When the core library lacks the type or the method, the input is returned unchanged.
            Type type = typeof(object).Assembly.GetType("System.Environment");
            if (type != null) {
                MethodInfo method = type.GetMethod("ExpandEnvironmentVariables", new[] { typeof(string) });
                if (method != null) {
                    return (string)method.Invoke(null, new object[] { value });
                }
            }
            return value;
        }
    }
}
