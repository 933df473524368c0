// Stand-in for the point-of-sale host program, which can't be had here: it does the host's part for
// the plugin and no more. It registers the terminal stand-in, creates the plugin and runs the
// commands read from its input, one a line: pay SUM, return N, button N, close, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.PaymentSystem.JalrerenAcquiring;
using Resto.Front.Api.UI;

namespace Stubs
{
    public sealed class FrontHost : IOperationService, INotificationService, IViewManager, IReceiptPrinter, ILog
    {
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly TextWriter log;
        private readonly List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> buttons =
            new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly List<(decimal Sum, CardPayment Payment)> payments = new List<(decimal, CardPayment)>();
        private IPaymentProcessor paymentSystem;

        private FrontHost(TextReader input, TextWriter output, TextWriter log)
        {
            this.input = input;
            this.output = output;
            this.log = log;
        }

        public static void Main()
        {
            Run(Console.In, Console.Out, Console.Error);
        }

        public static void Run(TextReader input, TextWriter output, TextWriter log)
        {
            var host = new FrontHost(input, output, log);
            PluginContext.Log = host;
            PluginContext.Operations = host;
            PluginContext.Notifications = host;
            Terminal.Register();

            using (new JalrerenAcquiringPlugin())
            {
                output.WriteLine("Payment system: " + host.paymentSystem?.PaymentSystemName);
                for (var i = 0; i < host.buttons.Count; i++)
                    output.WriteLine("button {0}: {1}", i + 1, host.buttons[i].Caption);

                string line;
                while ((line = input.ReadLine()) != null && line != "quit")
                    host.Execute(line.Split(' '));
            }

            output.WriteLine("Plugin stopped: {0} buttons, payment system {1}.", host.buttons.Count,
                host.paymentSystem == null ? "removed" : "registered");
        }

        private void Execute(string[] command)
        {
            try
            {
                switch (command[0])
                {
                    case "pay":
                        var sum = decimal.Parse(command[1], CultureInfo.InvariantCulture);
                        var payment = paymentSystem.Pay(sum, this, this);
                        payments.Add((sum, payment));
                        output.WriteLine("Payment {0} done: URN {1}, card {2} {3}", payments.Count, payment.Urn, payment.CardNumber, payment.CardType);
                        break;
                    case "return":
                        var (paidSum, paid) = payments[int.Parse(command[1]) - 1];
                        paymentSystem.ReturnPayment(paidSum, paid, this, this);
                        output.WriteLine("Payment {0} returned", command[1]);
                        break;
                    case "button":
                        buttons[int.Parse(command[1]) - 1].Callback((this, this));
                        break;
                    case "close":
                        cafeSessionClosing.OnNext((this, this));
                        output.WriteLine("Cafe session closed");
                        break;
                    default:
                        output.WriteLine("Commands: pay SUM, return N, button N, close, quit");
                        break;
                }
            }
            catch (PaymentActionFailedException e)
            {
                output.WriteLine("Payment failed: " + e.Message);
            }
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            buttons.Add(button);
            return Disposable.Create(() => buttons.Remove(button));
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            paymentSystem = paymentProcessor;
            return Disposable.Create(() => paymentSystem = null);
        }

        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => cafeSessionClosing;

        public void AddErrorMessage(string message, string source, string details) => output.WriteLine("[{0}] ERROR: {1}", source, message);

        public void AddWarningMessage(string message, string source) => output.WriteLine("[{0}] WARNING: {1}", source, message);

        public void ChangeProgressBarMessage(string message) => output.WriteLine("... " + message);

        public object ShowInputDialog(string title, InputDialogTypes type, int initialValue)
        {
            output.WriteLine("{0} [{1}], an empty line cancels:", title, initialValue);
            var answer = input.ReadLine();
            return string.IsNullOrEmpty(answer) ? null : new NumberInputDialogResult(int.Parse(answer));
        }

        public void Print(ReceiptSlip slip)
        {
            output.WriteLine("======== slip ========");
            foreach (var element in slip.Doc.Elements())
                output.WriteLine(element.Name == "pagecut" ? "-------- cut ---------" : element.Value);
        }

        public void Info(string message) => log.WriteLine("INFO  " + message);

        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void WarnFormat(string format, params object[] args) => log.WriteLine("WARN  " + string.Format(format, args));

        public void Error(string message) => log.WriteLine("ERROR " + message);

        public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));
    }
}
