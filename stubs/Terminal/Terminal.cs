// Stand-in for the card terminal and its vendor driver, which can't be had here: one simulated
// terminal that answers JalrerenDriver's protocol, computing each answer from the request and its
// own state. Register() hands it to the ole32 stand-in (ole32.c), so that the driver's own
// new NorneMex.JALREREN_MAClass() reaches it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Stubs
{
    public sealed class Terminal : NorneMex._DUCS_MA
    {
        private const string ContinueReading = "0";
        private const string EndOperation = "9";
        private const char Separator = (char)27;
        private const string CardNumber = "4276********1234";
        private const string CardType = "VISA";

        private readonly Queue<string> blocks = new Queue<string>();
        private readonly List<(int Cheque, string Urn, string Kind, decimal Sum)> day = new List<(int, string, string, decimal)>();
        private readonly Dictionary<int, List<string>> slips = new Dictionary<int, List<string>>();
        private bool loggedIn;
        private int chequeCounter;
        private int sessions;

        [DllImport("ole32.dll")]
        private static extern void RegisterObject(IntPtr unknown);

        private static readonly Terminal Instance = new Terminal();

        /// <summary>
        /// Plugs the terminal in: every driver object created from now on talks to it. There is one
        /// terminal a process, so its state outlives each plugin.
        /// </summary>
        public static void Register()
        {
            RegisterObject(Marshal.GetIUnknownForObject(Instance));
        }

        public string Load(string FullPath) => "0";

        public string Free() => "0";

        public string eftp_create(string Cfg) => (++sessions).ToString(CultureInfo.InvariantCulture);

        public void eftp_destroy(string pvSelf)
        {
        }

        /// <summary>
        /// A request queues all the blocks of its answer and gets the first; an empty request gets
        /// the next. "0" means more blocks follow, "9" that this is the last.
        /// </summary>
        public string eftp_do(string Self, string InBuffer, ref string OutBuffer)
        {
            if (InBuffer.Length > 0)
            {
                blocks.Clear();
                Answer(InBuffer.Substring(0, 2), InBuffer.Substring(2, 10), InBuffer.Substring(12));
            }

            OutBuffer = blocks.Count > 0 ? blocks.Dequeue() : string.Empty;
            return blocks.Count > 0 ? ContinueReading : EndOperation;
        }

        public string eftp_do_fr(string Self, string InBuffer)
        {
            var outBuffer = string.Empty;
            eftp_do(Self, InBuffer, ref outBuffer);
            return outBuffer;
        }

        private void Answer(string operation, string terminal, string arguments)
        {
            if (operation == "30")
            {
                loggedIn = true;
                blocks.Enqueue("31" + terminal + "00");
                blocks.Enqueue(string.Empty);
                return;
            }

            if (!loggedIn)
            {
                blocks.Enqueue("51" + terminal);
                return;
            }

            switch (operation + arguments.Substring(0, 2))
            {
                case "100C":
                    Transaction(terminal, "PAYMENT", Sum(arguments.Substring(2)));
                    break;
                case "140C":
                    Transaction(terminal, "CREDIT", Sum(arguments.Substring(2)));
                    break;
                case "1A18":
                    var urn = arguments.Substring(2, 12);
                    if (day.Any(o => o.Urn == urn))
                        Transaction(terminal, "REFUND", Sum(arguments.Substring(14)));
                    else
                        blocks.Enqueue("54" + terminal);
                    break;
                case "200C":
                    if (slips.TryGetValue(int.Parse(arguments.Substring(2)), out var slip))
                        slip.ForEach(blocks.Enqueue);
                    else
                        blocks.Enqueue("54" + terminal);
                    break;
                case "2100":
                    Report(terminal, "END OF DAY", false);
                    day.Clear();
                    loggedIn = false;
                    break;
                case "2501":
                    Report(terminal, arguments == "013" ? "FULL REPORT" : "SHORT REPORT", arguments == "013");
                    break;
                default:
                    blocks.Enqueue("5X" + terminal + "00" + "01");
                    break;
            }
        }

        /// <summary>
        /// PIN and authorisation, the slip, the transaction info block and a page cut. The URN
        /// carries the cheque number at its characters 8 to 11; a zero sum is declined.
        /// </summary>
        private void Transaction(string terminal, string kind, decimal sum)
        {
            var cheque = ++chequeCounter;
            var urn = DateTime.Now.ToString("yyMMddHH", CultureInfo.InvariantCulture) + cheque.ToString("D4");
            var approved = sum > 0;
            var slip = SlipLines(terminal, kind, "TERMINAL " + terminal, "CHEQUE " + cheque.ToString("D4"),
                "SUM " + sum.ToString("0.00", CultureInfo.InvariantCulture), "CARD " + CardNumber + " " + CardType,
                "URN " + urn, approved ? "APPROVED" : "DECLINED");
            slips[cheque] = slip;
            if (approved)
                day.Add((cheque, urn, kind, sum));

            blocks.Enqueue("52" + terminal);
            blocks.Enqueue("53" + terminal);
            slip.Take(slip.Count - 1).ToList().ForEach(blocks.Enqueue);
            blocks.Enqueue(("60" + terminal + kind + " " + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)).PadRight(59)
                + urn + (approved ? "00" : "05") + Separator + CardNumber + Separator + CardType + Separator
                + (approved ? "APPROVED" : "DECLINED: INVALID AMOUNT"));
            blocks.Enqueue(slip.Last());
        }

        private void Report(string terminal, string title, bool eachOperation)
        {
            var lines = new List<string> { title, "TERMINAL " + terminal };
            if (eachOperation)
                lines.AddRange(day.Select(o => o.Cheque.ToString("D4") + " " + o.Kind + " " + o.Sum.ToString("0.00", CultureInfo.InvariantCulture) + " " + o.Urn));
            lines.AddRange(new[] { "PAYMENT", "REFUND", "CREDIT" }.Select(kind => kind + " TOTAL "
                + day.Count(o => o.Kind == kind) + " " + day.Where(o => o.Kind == kind).Sum(o => o.Sum).ToString("0.00", CultureInfo.InvariantCulture)));
            SlipLines(terminal, lines.ToArray()).ForEach(blocks.Enqueue);
        }

        /// <summary>
        /// Slip line blocks ending in a page cut.
        /// </summary>
        private static List<string> SlipLines(string terminal, params string[] lines)
        {
            return lines.Append("\r").Select((line, i) => "32" + terminal + i.ToString("D3") + line).ToList();
        }

        private static decimal Sum(string hundredths) => long.Parse(hundredths) / 100m;
    }
}
