// Stands in for Prism (Prism.Modularity): the ordered list of modules the bootstrapper initialises.
using System;
using System.Collections.Generic;

namespace Prism.Modularity
{
    public class ModuleInfo
    {
        public ModuleInfo(string moduleName, Type moduleType)
        {
            ModuleName = moduleName;
            ModuleType = moduleType;
        }

        public string ModuleName { get; private set; }

        public Type ModuleType { get; private set; }
    }

    public interface IModuleCatalog
    {
        IEnumerable<ModuleInfo> Modules { get; }

        void AddModule(ModuleInfo moduleInfo);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<ModuleInfo> modules = new List<ModuleInfo>();

        public IEnumerable<ModuleInfo> Modules
        {
            get { return modules; }
        }

        public void AddModule(ModuleInfo moduleInfo)
        {
            modules.Add(moduleInfo);
        }

        // Modules are initialised in the order they are added.
        public ModuleCatalog AddModule(Type moduleType)
        {
            AddModule(new ModuleInfo(moduleType.Name, moduleType));
            return this;
        }
    }
}
