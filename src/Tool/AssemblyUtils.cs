using System;

namespace Telnefen.Editor.SharedLibary
{
    public class AssemblyUtils
    {
        /// <summary>
        /// The type with that full name from the loaded assemblies, or null.
        /// </summary>
        public static Type GetType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName);
                if (type != null)
                    return type;
            }
            return null;
        }
    }
}
