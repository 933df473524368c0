using System.Reactive.Disposables;

namespace Resto.Front.Api.PaymentSystem.JalrerenAcquiring
{
    /// <summary>
    /// Created by the host. Disposing it removes the payment system, the menu buttons and the
    /// session-closing subscription.
    /// </summary>
    public sealed class JalrerenAcquiringPlugin : IFrontPlugin
    {
        private readonly CompositeDisposable disposable = new CompositeDisposable();

        public JalrerenAcquiringPlugin()
        {
            var storage = JalrerenStorge.Load();
            var driver = new JalrerenDriver(storage);

            disposable.Add(PluginContext.Operations.RegisterPaymentSystem(new JalrerenPaymentProcessor(driver)));
            disposable.Add(new JalrerenAdditionalOperations(PluginContext.Operations, driver, storage));
        }

        public void Dispose()
        {
            disposable.Dispose();
        }
    }
}
