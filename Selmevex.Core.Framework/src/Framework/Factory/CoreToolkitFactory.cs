using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Factory
{
    /// <summary>
    /// The shared registry of the core: the CAD document being worked on, the installed format
    /// adapters and attribute data connectors, and the variables recipes are preprocessed with.
    /// Formats and connectors are the public classes with a parameterless constructor that
    /// implement <see cref="IFormat"/> or <see cref="IAttributeDataConnector"/>, found in the
    /// assemblies of the root and format folders and those already loaded. One instance of each is
    /// created when <see cref="Instance"/> is first used.
    /// </summary>
    public sealed partial class CoreToolkitFactory : ISelmevexFormatProvider
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// The format each factory role stands for.
        /// </summary>
        private static readonly Dictionary<EFactoryTypes, FormatId> FactoryTypeFormats = new Dictionary<EFactoryTypes, FormatId>
        {
            { EFactoryTypes.CGX_FORMAT, FormatIds.CgxFileFormat },
            { EFactoryTypes.CgxFileFormat, FormatIds.CgxFileFormat },
            { EFactoryTypes.CaxFormat, FormatIds.CaxFileFormat },
            { EFactoryTypes.ICadScriptFormat, FormatIds.CaxFileFormat },
            { EFactoryTypes.XpertCpxFile, FormatIds.CpxFileFormat },
            { EFactoryTypes.EftFileFormat, FormatIds.StepFileFormat },
            { EFactoryTypes.JtFileFormat, FormatIds.JtFileFormat },
            { EFactoryTypes.Pdf, FormatIds.PdfFileFormat },
            { EFactoryTypes.XT_FORMAT, FormatIds.XtFileFormat },
        };

        private static CoreToolkitFactory instance;

        private readonly List<IFormat> formats;

        private readonly List<IAttributeDataConnector> dataConnectors;

        private readonly Dictionary<string, string> preprocessorVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private ICadDocument cadDocument;

        private CoreToolkitFactory()
        {
            formats = new List<IFormat>();
            dataConnectors = new List<IAttributeDataConnector>();
        }

        /// <summary>
        /// Creates the plug-ins once the factory is the instance, so that a format whose
        /// constructor asks the factory for another format gets this (still filling) factory.
        /// </summary>
        private void CreatePlugIns()
        {
            List<Type> plugInTypes = FindPlugInTypes();
            formats.AddRange(CreatePlugIns<IFormat>(plugInTypes));
            dataConnectors.AddRange(CreatePlugIns<IAttributeDataConnector>(plugInTypes));
            sdkPlugIns.AddRange(CreateSdkPlugIns(plugInTypes));
        }

        /// <summary>
        /// The factory of this process, created on first use.
        /// </summary>
        public static CoreToolkitFactory Instance
        {
            get
            {
                lock (Sync)
                {
                    if (instance == null)
                    {
                        instance = new CoreToolkitFactory();
                        instance.CreatePlugIns();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Drops the factory, e.g. after the root folder changed; the next use of
        /// <see cref="Instance"/> finds the formats again.
        /// </summary>
        public static void ClearInstance()
        {
            lock (Sync)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Whether tessellation keeps optimized meshes in the mesh cache.
        /// </summary>
        public bool EnableMeshOptimizationCache { get; set; }

        /// <summary>
        /// The geometry kernel shared by the toolkits of this client; set by the kernel on first use.
        /// </summary>
        public Kernel.ICadKernel CadKernel { get; set; }

        /// <summary>
        /// The variables, such as "projectroot", that recipe steps are preprocessed with.
        /// </summary>
        public IDictionary<string, string> PreprocessorVariables => preprocessorVariables;

        /// <summary>
        /// The CAD document being worked on; null before anything has been imported.
        /// </summary>
        public ICadDocument GetCadDocument()
        {
            return cadDocument;
        }

        public void SetCadDocument(ICadDocument document)
        {
            cadDocument = document;
            CadDocumentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The installed format with this id; null for an invalid id or a format that is not
        /// installed.
        /// </summary>
        public IFormat GetFormat(FormatId formatId)
        {
            if (formatId == null || formatId == FormatId.InvalidId)
            {
                return null;
            }

            return formats.FirstOrDefault(format => format.Id == formatId);
        }

        /// <summary>
        /// The installed format for this role; null when it is not installed.
        /// </summary>
        public IFormat GetFormat(EFactoryTypes factoryType)
        {
            return FactoryTypeFormats.TryGetValue(factoryType, out FormatId formatId) ? GetFormat(formatId) : null;
        }

        /// <summary>
        /// The installed formats, in the order they were found.
        /// </summary>
        public IEnumerable<IFormat> GetAllFormats()
        {
            return formats.AsReadOnly();
        }

        /// <summary>
        /// The installed attribute data connector with this id; null when it is not installed.
        /// </summary>
        public IAttributeDataConnector GetAttributeDataConnector(AttributeDataConnectorId dataConnectorId)
        {
            return dataConnectors.FirstOrDefault(connector => Equals(connector.Id, dataConnectorId));
        }

        /// <summary>
        /// The settings of every installed format (import and export) and data connector, one
        /// item per settings group that exists.
        /// </summary>
        public IEnumerable<PreferencesItem> GetPreferenceItems()
        {
            var items = new List<PreferencesItem>();
            foreach (IFormat format in formats)
            {
                if (format.ImportPreferences != null)
                {
                    items.Add(new PreferencesItem(format.GetPopularName(), "Import", format.ImportPreferences));
                }
                if (format.ExportPreferences != null)
                {
                    items.Add(new PreferencesItem(format.GetPopularName(), "Export", format.ExportPreferences));
                }
            }

            foreach (IAttributeDataConnector connector in dataConnectors)
            {
                if (connector.Preferences != null)
                {
                    items.Add(new PreferencesItem(connector.DisplayName, "Attributes", connector.Preferences));
                }
            }

            return items;
        }

        /// <summary>
        /// The public concrete classes, in assemblies that build on the core, that could be
        /// plug-ins. The assemblies of the root and format folders are loaded first.
        /// </summary>
        private static List<Type> FindPlugInTypes()
        {
            Assembly coreAssembly = typeof(CoreToolkitFactory).Assembly;
            string coreName = coreAssembly.GetName().Name;

            foreach (string folder in new[] { CoreFileUtility.GetRootPath(), CoreFileUtility.GetFormatPath() }.Distinct())
            {
                LoadAssemblies(folder);
            }

            var types = new List<Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }

                bool buildsOnCore = assembly == coreAssembly
                    || assembly.GetReferencedAssemblies().Any(reference => reference.Name == coreName);
                if (!buildsOnCore)
                {
                    continue;
                }

                Type[] assemblyTypes;
                try
                {
                    assemblyTypes = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Types whose dependencies are missing are left out; the rest still count.
                    assemblyTypes = e.Types.Where(type => type != null).ToArray();
                }

                types.AddRange(assemblyTypes.Where(IsPlugInCandidate));
            }
            return types;
        }

        /// <summary>
        /// Whether the type is a public concrete class with a parameterless constructor. A type
        /// whose base or members come from an assembly that is not installed is not.
        /// </summary>
        private static bool IsPlugInCandidate(Type type)
        {
            try
            {
                return type.IsClass && !type.IsAbstract && type.IsVisible && !type.ContainsGenericParameters
                       && type.GetConstructor(Type.EmptyTypes) != null;
            }
            catch (Exception e) when (e is TypeLoadException || e is FileNotFoundException || e is FileLoadException)
            {
                Trace.TraceInformation("Skipped '{0}' while looking for format adapters: {1}", type.FullName, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads the managed assemblies of the folder that are not loaded yet. Native libraries
        /// and files that cannot be loaded are skipped.
        /// </summary>
        private static void LoadAssemblies(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            var loadedNames = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetName().Name),
                                                  StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(file);
                    if (loadedNames.Add(name.Name))
                    {
                        Assembly.LoadFrom(file);
                    }
                }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException || e is IOException)
                {
                    Trace.TraceInformation("Skipped '{0}' while looking for format adapters: {1}", file, e.Message);
                }
            }
        }

        /// <summary>
        /// One instance of each type that implements T. A plug-in whose constructor fails is left
        /// out and reported to the trace.
        /// </summary>
        private static List<T> CreatePlugIns<T>(IEnumerable<Type> types) where T : class
        {
            var plugIns = new List<T>();
            foreach (Type type in types.Where(typeof(T).IsAssignableFrom))
            {
                try
                {
                    plugIns.Add((T)Activator.CreateInstance(type));
                }
                catch (Exception e) when (e is TargetInvocationException || e is TypeLoadException || e is FileNotFoundException
                                          || e is FileLoadException || e is MissingMethodException)
                {
                    Trace.TraceWarning("Could not create '{0}': {1}", type.FullName, e.InnerException?.Message ?? e.Message);
                }
            }
            return plugIns;
        }

        /// <summary>
        /// Whether inspection planning (Qip) is on: imports then keep annotation envelopes and
        /// split annotations that share graphics, and Qip attributes are named without prefixes.
        /// </summary>
        public bool IsQipEnabled { get; set; }
    }
}
