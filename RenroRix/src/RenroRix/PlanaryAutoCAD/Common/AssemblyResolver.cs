/*
 * Loads assemblies the runtime cannot find by itself from the directory of the assembly that holds
 * this resolver. Register attaches the handler to the current AppDomain and Unregister detaches
 * it; between the two calls, each failed lookup goes through LoadAssembly.
 */
using System;
using System.Reflection;
using System.IO;
using System.Linq;
using StringDecoding;

namespace RenroRix.PlanaryAutoCAD.Common
{
    public class AssemblyResolver
    {
        public static void Register()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        public static void Unregister()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
        }

        static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // A display name looks like "Name, Version=..., Culture=..., PublicKeyToken=...", and
            // only the part before the first comma is kept, so version and key play no part in
            // matching.
            var assemblyName = args.Name.Split(new[] { ',' })[0];

            return LoadAssembly(assemblyName);
        }

        static Assembly LoadAssembly(string name)
        {
            var assembly = Assembly.GetAssembly(typeof(AssemblyResolver));

            // Only files that match the search pattern from StringTable are candidates.
            var files = new DirectoryInfo(Path.GetDirectoryName(assembly.Location))
                .GetFiles(StringTable.껺());

            // The file whose name is the requested name, in any case, is loaded.
            var fileInfo = files.FirstOrDefault(e => Path.GetFileNameWithoutExtension(e.Name).Equals(name, StringComparison.OrdinalIgnoreCase));

            // Returning null tells the runtime that this handler has no assembly for the name, and
            // the load fails as usual.
            if (fileInfo == null)
                return null;

            return Assembly.LoadFile(fileInfo.FullName);
        }
    }
}
