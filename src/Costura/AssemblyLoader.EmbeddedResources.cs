/*
 * Resolves assemblies for the loader, either by finding one already loaded in the current
 * AppDomain or by reading it from the executing assembly's manifest resources. A requested
 * AssemblyName becomes a lower-case key, optionally prefixed with its culture. The key is looked
 * up in the name-to-resource dictionaries that the caller passes in. The matching resource is
 * opened, inflated with Deflate when its name ends in ".compressed", and read into a byte array.
 * That array is loaded as an assembly, together with symbol bytes when a symbol resource exists
 * under the same key.
 */
using System;

namespace Costura
{
    static partial class AssemblyLoader
    {
        static string CultureToString(System.Globalization.CultureInfo culture)
        {
            // A null culture maps to the empty string, the same as the invariant culture's Name,
            // so a null culture and the invariant culture compare equal in the name checks below.
            if (culture == null)
            {
                return string.Empty;
            }
            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly in GetAssemblies order whose simple name and culture
        /// both match, ignoring case; version and public key are not compared, so any loaded
        /// version satisfies the request. Returns null when nothing matches.
        /// </summary>
        static System.Reflection.Assembly ReadExistingAssembly(System.Reflection.AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
     String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static string GetAssemblyResourceName(System.Reflection.AssemblyName requestedAssemblyName)
        {
            // The key is the lower-cased simple name, prefixed with the culture name and a dot
            // when the culture is non-empty. For example, name
            // "Microsoft.Data.SqlClient.resources" with culture "de" gives
            // "de.microsoft.data.sqlclient.resources", while a neutral culture gives just
            // "microsoft.data.sqlclient.resources".
            var resourceName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                resourceName = (CultureToString(requestedAssemblyName.CultureInfo) + "." + resourceName).ToLowerInvariant();
            }
            return resourceName;
        }

        static void CopyTo(System.IO.Stream source, System.IO.Stream destination)
        {
            // Copies in 81920-byte chunks until Read returns 0, writing only the bytes actually
            // read on each pass.
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        static System.IO.Stream LoadStream(string fullName)
        {
            var current = System.Reflection.Assembly.GetExecutingAssembly();

            // Resources ending in ".compressed" are inflated in full into a MemoryStream, and its
            // position is reset to 0 so the caller reads from the start. The DeflateStream and the
            // resource stream are disposed here, and the returned MemoryStream belongs to the
            // caller.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = current.GetManifestResourceStream(fullName))
                using (var gz = new System.IO.Compression.DeflateStream(stream, System.IO.Compression.CompressionMode.Decompress))
                {
                    var ms = new System.IO.MemoryStream();
                    CopyTo(gz, ms);
                    ms.Position = 0;
                    return ms;
                }
            }

            return current.GetManifestResourceStream(fullName);
        }

        static System.IO.Stream LoadStream(System.Collections.Generic.Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // A key missing from the dictionary yields null rather than throwing; the caller's
            // using statement tolerates the null.
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        static byte[] ReadStream(System.IO.Stream stream)
        {
            // The buffer is sized from stream.Length, so the stream must report a length, as the
            // inflated MemoryStream does.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static System.Reflection.Assembly ReadFromEmbeddedResources(System.Collections.Generic.Dictionary<string, string> assemblyNames, System.Collections.Generic.Dictionary<string, string> symbolNames, System.Reflection.AssemblyName requestedAssemblyName)
        {
            var resourceName = GetAssemblyResourceName(requestedAssemblyName);

            byte[] assemblyData;
            using (var assemblyStream = LoadStream(assemblyNames, resourceName))
            {
                // Returns null when no resource is registered for the key, which the resolver
                // treats as a miss.
                if (assemblyStream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(assemblyStream);
            }

            // Symbols are looked up with the same key as the assembly. When they exist, both byte
            // arrays are loaded together; otherwise only the assembly bytes are loaded.
            using (var symbolsStream = LoadStream(symbolNames, resourceName))
            {
                if (symbolsStream != null)
                {
                    var symbolsData = ReadStream(symbolsStream);
                    return System.Reflection.Assembly.Load(assemblyData, symbolsData);
                }
            }

            return System.Reflection.Assembly.Load(assemblyData);
        }
    }
}
