using System;
using Ninject;
using Ninject.Modules;

namespace Plugin.Ixtano.App.DependencyInjection.Modules
{
    public class NinjectController : IDisposable
    {
        private readonly NinjectModule Module;
        public IKernel Kernel { get; private set; }
        public NinjectController(NinjectModule modul)
        {
            Module = modul;
            ResetModule();
        }

        public void ResetModule()
        {
            Kernel?.Dispose();
            Kernel = new StandardKernel(Module);
        }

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
                Module?.Dispose();
            }
        }

        ~NinjectController()
        {
            Dispose(false);
        }

        #endregion
    }
}
