namespace DataExchange.Versions
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Loader;
    using DataExchange.Root;
    using DataExchange.Types;

    /// <summary>
    /// Manager of the loaded versions: the root version and the sub-versions of setting DEVersions
    /// </summary>
    public class VersionManager : IVersionManager
    {
        /// <summary>
        /// Manager of this copy of the assembly
        /// </summary>
        private static readonly VersionManager current = new VersionManager();

        /// <summary>
        /// Roots of the versions by version, the root version under empty string
        /// </summary>
        private Dictionary<string, IVersionRoot> versionRoots = new Dictionary<string, IVersionRoot>();
        /// <summary>
        /// Sync obj
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// Gets the manager of this copy of the assembly
        /// </summary>
        public static VersionManager Current
        {
            get { return current; }
        }

        /// <summary>
        /// Keeps the root version, then loads, prepares and registers the sub-versions
        /// </summary>
        /// <param name="root">Root of the root version</param>
        public void Initialize(IVersionRoot root)
        {
            lock (syncObj)
            {
                versionRoots[string.Empty] = root;
            }

            string versions = SettingsParser.GetAppSetting<string>("DEVersions", string.Empty);
            foreach (string versionPath in versions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string path = Path.GetFullPath(versionPath.Trim());
                AssemblyLoadContext context = new AssemblyLoadContext(path);
                Assembly assembly = context.LoadFromAssemblyPath(path);
                foreach (Type type in assembly.GetTypes())
                {
                    if (typeof(IVersionStarter).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
                    {
                        IVersionStarter starter = (IVersionStarter)Activator.CreateInstance(type);
                        IRoot versionRoot = starter.PrepareVersion(EntryPoint.Root);
                        if (versionRoot != null)
                        {
                            lock (syncObj)
                            {
                                versionRoots[versionRoot.VersionRoot.VersionProvider.Version] = versionRoot.VersionRoot;
                            }
                        }
                    }
                }
            }
        }

        #region IVersionManager Members
        /// <summary>
        /// Gets the registered sub-versions, without the root version
        /// </summary>
        public string[] RegisteredVersions
        {
            get
            {
                List<string> result = new List<string>();
                lock (syncObj)
                {
                    foreach (string version in versionRoots.Keys)
                    {
                        if (version.Length > 0)
                        {
                            result.Add(version);
                        }
                    }
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Gets the root of the version
        /// </summary>
        /// <param name="version">Version, empty for the root version</param>
        /// <returns>Root of the version or null</returns>
        public IVersionRoot GetVersionRoot(string version)
        {
            IVersionRoot result = null;
            lock (syncObj)
            {
                versionRoots.TryGetValue(version, out result);
            }
            return result;
        }
        #endregion
    }
}
