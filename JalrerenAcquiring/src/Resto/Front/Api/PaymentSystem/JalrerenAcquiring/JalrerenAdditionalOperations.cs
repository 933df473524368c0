/*
 * Adds plugin-menu buttons that run the driver's end-of-day, short report, full report and
 * cheque-copy operations, and runs end of day when the cafe session is closing. Every path goes
 * through DoOperation, which calls the operation with the view manager, reports failures through
 * the operation service and otherwise prints the returned cheque document. All registrations live
 * in one CompositeDisposable, so Dispose removes buttons and subscription together.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.PaymentSystem.JalrerenAcquiring.Resources;

namespace Resto.Front.Api.PaymentSystem.JalrerenAcquiring
{
    internal sealed class JalrerenAdditionalOperations : IDisposable
    {
        private readonly IOperationService operationService;
        private readonly JalrerenStorge storage;
        private readonly CompositeDisposable disposable;

        public JalrerenAdditionalOperations(IOperationService operationService, JalrerenDriver driver, JalrerenStorge storage)
        {
            this.operationService = operationService;
            this.storage = storage;

            disposable = new CompositeDisposable();
            
            // Menu button callbacks deliver the view manager as Item1 and the printer as Item2.
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu(JalrerenLocalResources.VerifyButtonTitle,
                x => DoOperation(x.Item2, x.Item1, driver.EndOfDay)));
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu(JalrerenLocalResources.ShortReportButtonTitle,
                x => DoOperation(x.Item2, x.Item1, driver.ShortReport)));
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu(JalrerenLocalResources.FullReportButtonTitle,
                x => DoOperation(x.Item2, x.Item1, driver.FullReport)));
            
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                JalrerenLocalResources.ChequeCopyButtonTitle,
                x => ChequeCopy(x.Item2, x.Item1, driver)));
            // Here the tuple order is reversed: Item1 is the printer and Item2 the view manager.
            disposable.Add(PluginContext.Notifications.CafeSessionClosing
                .Subscribe(x => DoOperation(x.Item1, x.Item2, driver.EndOfDay)));
        }

        private void ChequeCopy(IReceiptPrinter printer, Front.Api.UI.IViewManager viewManager, JalrerenDriver driver)
        {
            // The stored last cheque number prefills the dialog as its default value.
            var lastCheque = storage.LastCheque;
            var number = viewManager.ShowInputDialog(
                JalrerenLocalResources.ChequeCopyNumber,
                Front.Api.Data.View.InputDialogTypes.Number,
                lastCheque) as Front.Api.Data.View.NumberInputDialogResult;
            // The as cast yields null for any dialog result that is not a number result, and then
            // no operation runs.
            if (number == null)
            {
                return;
            }

            DoOperation(printer, viewManager, pb => driver.GetChequeCopy(number.Number, pb));
        }


        private void DoOperation(IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager,
            Func<Front.Api.UI.IViewManager, OperationResult> operation)
        {
            OperationResult result;
            try
            {
                // Only PaymentActionFailedException is turned into an error message; any other
                // exception propagates to the caller.
                result = operation(viewManager);
            }
            catch (Front.Api.Exceptions.PaymentActionFailedException e)
            {
                operationService.AddErrorMessage(e.Message, JalrerenLocalResources.Jalreren, null);
                return;
            }

            if (result == null)
            {
                operationService.AddErrorMessage(
                    JalrerenLocalResources.ErrorUnknown,
                    JalrerenLocalResources.Jalreren,
                    null);
                return;
            }

            // Any non-null error text is reported, and the cheque is then not printed.
            if (result.ErrorText != null)
            {
                operationService.AddErrorMessage(
                    result.ErrorText,
                    JalrerenLocalResources.Jalreren,
                    null);
                return;
            }

            viewManager.ChangeProgressBarMessage(JalrerenLocalResources.JALRERENPrinting);

            // The cheque XML from the result becomes the receipt slip document.
            printer.Print(new Front.Api.Data.Cheques.ReceiptSlip {Doc = result.Cheque});
        }

        public void Dispose()
        {
            disposable.Dispose();
        }
    }
}
