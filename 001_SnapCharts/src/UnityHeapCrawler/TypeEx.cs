/*
 * Extension methods that turn a Type into a readable name or a file-name string. A non-generic
 * type returns Type.Name unchanged, and a generic type also appends the Name of each argument.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityHeapCrawler
{
    public static class TypeEx
    {
        public static string GetDisplayName(this Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }

            // Type.Name keeps the backtick arity, and each argument contributes only its Name, so
            // Dictionary<string,int> gives Dictionary`2<String, Int32>.
            var genericArgumentTypeNames = type.GetGenericArguments().Select(g => g.Name).ToArray();
            var genericPartNameList = string.Join(", ", genericArgumentTypeNames);
            return type.Name + "<" + genericPartNameList + ">";
        }

        public static string GetFileName(this Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }

            var genericArgumentTypeNames = type.GetGenericArguments().Select(g => g.Name).ToArray();
            var genericPartNameList = string.Join("_", genericArgumentTypeNames);
            // The same parts are joined with underscores, so Dictionary<string,int> gives
            // Dictionary`2_String_Int32.
            return type.Name + "_" + genericPartNameList;
        }
    }
}
