/*
 * Owns a Ninject StandardKernel built from a module and lets callers rebuild it. ResetModule
 * recreates the kernel from the constructor's module and SetModule from another module; both
 * dispose the previous kernel first. Disposing releases the current kernel and the constructor's
 * module.
 */
using System;
using Ninject;
using Ninject.Modules;

namespace Plugin.Ixtano.App.DependencyInjection.Modules
{
    public class NinjectController : IDisposable
    {
        private readonly NinjectModule _module;
        public IKernel Kernel { get; private set; }
        public NinjectController(NinjectModule module)
        {
            _module = module;
            ResetModule();
        }

        public void ResetModule()
        {
            Kernel?.Dispose();
            Kernel = new StandardKernel(_module);
        }

        /// <summary>
        /// SetModule does not replace _module, so a later ResetModule goes back to the
        /// constructor's module.
        /// </summary>
        public void SetModule(NinjectModule ninjectModule)
        {
            Kernel?.Dispose();
            Kernel = new StandardKernel(ninjectModule);
        }

        #region «Disposable Pattern»

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Kernel?.Dispose();
                _module?.Dispose();
            }
        }

        ~NinjectController()
        {
            Dispose(false);
        }

        #endregion
    }
}
