/*
 * Holds a driver operation's outcome: non-null ErrorText marks failure; otherwise Cheque is
 * printed as a receipt.
 */
using System.Xml.Linq;

namespace Resto.Front.Api.PaymentSystem.JalrerenAcquiring
{
    internal sealed class OperationResult
    {
        public XElement Cheque { get; set; }
        public string URN { get; set; }
        public string CardNumber { get; set; }
        public string CardType { get; set; }
        public string ErrorText { get; set; }
    }
}
