// Stands in for Prism (Prism.Modularity): a module that registers its services and views when initialised.
namespace Prism.Modularity
{
    public interface IModule
    {
        void Initialize();
    }
}
