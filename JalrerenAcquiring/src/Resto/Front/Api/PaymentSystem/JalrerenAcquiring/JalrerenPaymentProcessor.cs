using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.PaymentSystem.JalrerenAcquiring.Resources;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.PaymentSystem.JalrerenAcquiring
{
    /// <summary>
    /// Card payments through the terminal. The URN that a payment gets is handed back to the host,
    /// which returns it with the payment for a refund.
    /// </summary>
    internal sealed class JalrerenPaymentProcessor : IPaymentProcessor
    {
        private readonly JalrerenDriver driver;

        public JalrerenPaymentProcessor(JalrerenDriver driver)
        {
            this.driver = driver;
        }

        public string PaymentSystemKey => "JalrerenAcquiring";

        public string PaymentSystemName => JalrerenLocalResources.Jalreren;

        public CardPayment Pay(decimal sum, IReceiptPrinter printer, IViewManager viewManager)
        {
            var result = PrintResult(driver.Pay(sum, viewManager), printer, viewManager);
            return new CardPayment { Urn = result.URN, CardNumber = result.CardNumber, CardType = result.CardType };
        }

        public void ReturnPayment(decimal sum, CardPayment payment, IReceiptPrinter printer, IViewManager viewManager)
        {
            PrintResult(driver.PayReturn(sum, payment.Urn, viewManager), printer, viewManager);
        }

        /// <summary>
        /// Prints the slip lines that came, then fails with the error text if there is one.
        /// </summary>
        private static OperationResult PrintResult(OperationResult result, IReceiptPrinter printer, IViewManager viewManager)
        {
            if (result == null)
                throw new PaymentActionFailedException(JalrerenLocalResources.ErrorUnknown);

            if (result.Cheque != null && result.Cheque.HasElements)
            {
                viewManager.ChangeProgressBarMessage(JalrerenLocalResources.JALRERENPrinting);
                printer.Print(new ReceiptSlip { Doc = result.Cheque });
            }

            if (result.ErrorText != null)
                throw new PaymentActionFailedException(result.ErrorText);

            return result;
        }
    }
}
