// Stand-in for the point-of-sale host's plugin API: only the members that the plugin calls, written
// from its callers. The host program stand-in (stubs/Host) sets PluginContext and implements the
// interfaces.
using System;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// The host creates the plugin and disposes it when the plugin is unloaded.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        void AddErrorMessage(string message, string source, string details);
        void AddWarningMessage(string message, string source);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
    }

    public interface INotificationService
    {
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    /// <summary>
    /// A payment system: the host keeps what Pay returns with the payment and hands it back to
    /// ReturnPayment. A failure is a PaymentActionFailedException.
    /// </summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        CardPayment Pay(decimal sum, IReceiptPrinter printer, IViewManager viewManager);
        void ReturnPayment(decimal sum, CardPayment payment, IReceiptPrinter printer, IViewManager viewManager);
    }

    public sealed class CardPayment
    {
        public string Urn { get; set; }
        public string CardNumber { get; set; }
        public string CardType { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        /// <summary>Returns null when the cashier cancels the dialog.</summary>
        object ShowInputDialog(string title, InputDialogTypes type, int initialValue);
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Number
    }

    public sealed class NumberInputDialogResult
    {
        public NumberInputDialogResult(int number)
        {
            Number = number;
        }

        public int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public sealed class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}
