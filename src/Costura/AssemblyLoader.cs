/*
 * Hooks assembly resolution so that dependencies stored as manifest resources can be loaded on
 * demand. The static constructor fills two tables before any member runs: lower-case assembly
 * keys, some prefixed with a culture, map to ".compressed" resource names, and a smaller table
 * maps some of the same keys to symbol resources. The module initializer calls Attach(true), which
 * subscribes ResolveAssembly to the default AssemblyLoadContext's Resolving event only once. Each
 * resolution tries a cache of earlier misses first, then already-loaded assemblies, then the
 * embedded resources. Misses are recorded, and names flagged Retargetable fall back to a normal
 * Assembly.Load.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading;

namespace Costura
{
    static partial class AssemblyLoader
    {
        /// <summary>
        /// The lock guards only reads and writes of nullCache; resolution work itself runs outside
        /// it.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Holds simple names that could not be resolved. It is keyed by AssemblyName.Name alone,
        /// with the default case-sensitive comparer, and its values are never read, only whether a
        /// key is present.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps resource keys as built by GetAssemblyResourceName to manifest resource names, and
        /// symbolNames maps the same kind of keys to symbol resources. Both are filled once by the
        /// static constructor and only read afterwards.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Keys must be lower-case and, for satellite assemblies, carry the culture prefix, because
        /// lookups use the key GetAssemblyResourceName builds. Add duplicate keys here throw, which
        /// fails the type's initialization.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("azure.core", "costura.azure.core.dll.compressed");
            assemblyNames.Add("azure.identity", "costura.azure.identity.dll.compressed");
            assemblyNames.Add("bouncycastle.cryptography", "costura.bouncycastle.cryptography.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("cs.microsoft.data.sqlclient.resources", "costura.cs.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("de.microsoft.data.sqlclient.resources", "costura.de.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("es.microsoft.data.sqlclient.resources", "costura.es.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("fr.microsoft.data.sqlclient.resources", "costura.fr.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("google.protobuf", "costura.google.protobuf.dll.compressed");
            symbolNames.Add("google.protobuf", "costura.google.protobuf.pdb.compressed");
            assemblyNames.Add("grpc.core.api", "costura.grpc.core.api.dll.compressed");
            symbolNames.Add("grpc.core.api", "costura.grpc.core.api.pdb.compressed");
            assemblyNames.Add("grpc.net.client", "costura.grpc.net.client.dll.compressed");
            symbolNames.Add("grpc.net.client", "costura.grpc.net.client.pdb.compressed");
            assemblyNames.Add("grpc.net.common", "costura.grpc.net.common.dll.compressed");
            symbolNames.Add("grpc.net.common", "costura.grpc.net.common.pdb.compressed");
            assemblyNames.Add("it.microsoft.data.sqlclient.resources", "costura.it.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("ja.microsoft.data.sqlclient.resources", "costura.ja.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("ko.microsoft.data.sqlclient.resources", "costura.ko.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("mailkit", "costura.mailkit.dll.compressed");
            symbolNames.Add("mailkit", "costura.mailkit.pdb.compressed");
            assemblyNames.Add("microsoft.bcl.asyncinterfaces", "costura.microsoft.bcl.asyncinterfaces.dll.compressed");
            assemblyNames.Add("microsoft.bcl.cryptography", "costura.microsoft.bcl.cryptography.dll.compressed");
            assemblyNames.Add("microsoft.data.sqlclient", "costura.microsoft.data.sqlclient.dll.compressed");
            assemblyNames.Add("microsoft.extensions.caching.abstractions", "costura.microsoft.extensions.caching.abstractions.dll.compressed");
            assemblyNames.Add("microsoft.extensions.caching.memory", "costura.microsoft.extensions.caching.memory.dll.compressed");
            assemblyNames.Add("microsoft.extensions.configuration.abstractions", "costura.microsoft.extensions.configuration.abstractions.dll.compressed");
            assemblyNames.Add("microsoft.extensions.configuration.binder", "costura.microsoft.extensions.configuration.binder.dll.compressed");
            assemblyNames.Add("microsoft.extensions.configuration", "costura.microsoft.extensions.configuration.dll.compressed");
            assemblyNames.Add("microsoft.extensions.dependencyinjection.abstractions", "costura.microsoft.extensions.dependencyinjection.abstractions.dll.compressed");
            assemblyNames.Add("microsoft.extensions.logging.abstractions", "costura.microsoft.extensions.logging.abstractions.dll.compressed");
            assemblyNames.Add("microsoft.extensions.options.configurationextensions", "costura.microsoft.extensions.options.configurationextensions.dll.compressed");
            assemblyNames.Add("microsoft.extensions.options", "costura.microsoft.extensions.options.dll.compressed");
            assemblyNames.Add("microsoft.extensions.primitives", "costura.microsoft.extensions.primitives.dll.compressed");
            assemblyNames.Add("microsoft.identity.client", "costura.microsoft.identity.client.dll.compressed");
            assemblyNames.Add("microsoft.identity.client.extensions.msal", "costura.microsoft.identity.client.extensions.msal.dll.compressed");
            assemblyNames.Add("microsoft.identitymodel.abstractions", "costura.microsoft.identitymodel.abstractions.dll.compressed");
            assemblyNames.Add("microsoft.identitymodel.jsonwebtokens", "costura.microsoft.identitymodel.jsonwebtokens.dll.compressed");
            assemblyNames.Add("microsoft.identitymodel.logging", "costura.microsoft.identitymodel.logging.dll.compressed");
            assemblyNames.Add("microsoft.identitymodel.protocols", "costura.microsoft.identitymodel.protocols.dll.compressed");
            assemblyNames.Add("microsoft.identitymodel.protocols.openidconnect", "costura.microsoft.identitymodel.protocols.openidconnect.dll.compressed");
            assemblyNames.Add("microsoft.identitymodel.tokens", "costura.microsoft.identitymodel.tokens.dll.compressed");
            assemblyNames.Add("microsoft.sqlserver.server", "costura.microsoft.sqlserver.server.dll.compressed");
            symbolNames.Add("microsoft.sqlserver.server", "costura.microsoft.sqlserver.server.pdb.compressed");
            assemblyNames.Add("mimekit", "costura.mimekit.dll.compressed");
            symbolNames.Add("mimekit", "costura.mimekit.pdb.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("pl.microsoft.data.sqlclient.resources", "costura.pl.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("pt-br.microsoft.data.sqlclient.resources", "costura.pt-br.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("ru.microsoft.data.sqlclient.resources", "costura.ru.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("serilog", "costura.serilog.dll.compressed");
            assemblyNames.Add("serilog.sinks.console", "costura.serilog.sinks.console.dll.compressed");
            assemblyNames.Add("serilog.sinks.email", "costura.serilog.sinks.email.dll.compressed");
            assemblyNames.Add("serilog.sinks.eventlog", "costura.serilog.sinks.eventlog.dll.compressed");
            assemblyNames.Add("serilog.sinks.file", "costura.serilog.sinks.file.dll.compressed");
            assemblyNames.Add("serilog.sinks.file.gzip", "costura.serilog.sinks.file.gzip.dll.compressed");
            assemblyNames.Add("serilog.sinks.map", "costura.serilog.sinks.map.dll.compressed");
            assemblyNames.Add("serilog.sinks.mssqlserver", "costura.serilog.sinks.mssqlserver.dll.compressed");
            assemblyNames.Add("serilog.sinks.opentelemetry", "costura.serilog.sinks.opentelemetry.dll.compressed");
            assemblyNames.Add("system.clientmodel", "costura.system.clientmodel.dll.compressed");
            assemblyNames.Add("system.configuration.configurationmanager", "costura.system.configuration.configurationmanager.dll.compressed");
            assemblyNames.Add("system.diagnostics.eventlog", "costura.system.diagnostics.eventlog.dll.compressed");
            assemblyNames.Add("system.identitymodel.tokens.jwt", "costura.system.identitymodel.tokens.jwt.dll.compressed");
            assemblyNames.Add("system.memory.data", "costura.system.memory.data.dll.compressed");
            assemblyNames.Add("system.security.cryptography.pkcs", "costura.system.security.cryptography.pkcs.dll.compressed");
            assemblyNames.Add("system.security.cryptography.protecteddata", "costura.system.security.cryptography.protecteddata.dll.compressed");
            assemblyNames.Add("tr.microsoft.data.sqlclient.resources", "costura.tr.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("zh-hans.microsoft.data.sqlclient.resources", "costura.zh-hans.microsoft.data.sqlclient.resources.dll.compressed");
            assemblyNames.Add("zh-hant.microsoft.data.sqlclient.resources", "costura.zh-hant.microsoft.data.sqlclient.resources.dll.compressed");
        }

        /// <summary>
        /// Set to 1 by the first Attach call; it is never reset, so attaching is one-shot for the
        /// process.
        /// </summary>
        static int isAttached;

        /// <summary>
        /// The module initializer runs when the module loads, and because the class has an explicit
        /// static constructor, both tables are filled before Attach executes.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize() => Attach(true);

        public static void Attach(bool subscribe)
        {
            // Interlocked.Exchange lets exactly one caller see 0. Every later call, from any
            // thread, returns here, so Attach(false) made first would also block any later
            // subscription.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                // Resolving is raised only after the default context fails to find an assembly on
                // its own, so this handler sees only otherwise unresolved names.
                AssemblyLoadContext.Default.Resolving += ResolveAssembly;
            }
        }

        /// <summary>
        /// Returns the assembly to use, or null so the runtime reports its usual load failure. The
        /// order is: known misses, already-loaded assemblies, embedded resources, then the
        /// Retargetable fallback.
        /// </summary>
        public static Assembly ResolveAssembly(AssemblyLoadContext assemblyLoadContext, AssemblyName assemblyName)
        {
            var requestedFullName = assemblyName.Name;

            lock (nullCacheLock)
            {
                // A name that failed before is answered with null at once, without scanning loaded
                // assemblies or resources again.
                if (nullCache.ContainsKey(requestedFullName))
                {
                    return null;
                }
            }

            Assembly assembly;
            // An assembly already loaded with a matching name and culture is reused, so the same
            // assembly is not loaded from the embedded bytes a second time.
            assembly = ReadExistingAssembly(assemblyName);
            if (assembly != null)
            {
                return assembly;
            }

            // Loads from the embedded resource tables. The result is null only when no resource is
            // registered under the requested key.
            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, assemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The miss is cached before the Retargetable fallback, so even if that
                    // fallback succeeds, later requests for this name return null from the cache
                    // check.
                    nullCache[requestedFullName] = true;
                }

                // Only names carrying the Retargetable flag are handed to Assembly.Load; any other
                // miss returns null.
                if ((assemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(assemblyName);
                }
            }

            return assembly;
        }
    }
}
