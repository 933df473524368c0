/*
 * Each test feeds newline-separated commands to FrontHost.Run and checks the captured output and
 * log text. State carries over between runs: the settings seeded once by the static constructor,
 * the terminal's counters and day list, and the cheque file on disk. For that reason the
 * assertions match patterns and counts, not fixed cheque numbers.
 */
using System.IO;
using System.Text.RegularExpressions;
using Stubs;
using Xunit;

namespace Resto.Front.Api.PaymentSystem.JalrerenAcquiring.Tests
{
    /// <summary>
    /// Each test runs the host program stand-in on its commands, with the plugin and the one
    /// terminal stand-in of this process behind it. The driver's real pauses make each take seconds.
    /// </summary>
    public class JobTests
    {
        static JobTests()
        {
            // Under the test runner Mono reads no config file for the plugin: set what Host.exe.config sets.
            Properties.Settings.Default["TerminalId"] = 42;
            Properties.Settings.Default["Directory"] = ".";
            Properties.Settings.Default["Config"] = "jalreren.cfg";
        }

        /// <summary>
        /// The reader runs out after the last command, which ends the loop as quit would, so the
        /// plugin is disposed before either string is read.
        /// </summary>
        private static (string Output, string Log) Run(string commands)
        {
            var output = new StringWriter();
            var log = new StringWriter();
            FrontHost.Run(new StringReader(commands), output, log);
            return (output.ToString(), log.ToString());
        }

        /// <summary>
        /// Regex.Escape makes characters such as [ or * in the part count as plain text.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void StartLogsInRegistersAndStopRemovesAll()
        {
            // With only quit, the startup lines and the stop line still show that disposing the
            // plugin removed its four buttons and the payment system. A 31 in the log is the
            // terminal's reply to a login.
            var (output, log) = Run("quit");
            Assert.Contains("Output:\t31", log);
            Assert.Contains("Payment system: JALREREN", output);
            Assert.Contains("button 4: JALREREN: cheque copy", output);
            Assert.Contains("Plugin stopped: 0 buttons, payment system removed.", output);
        }

        [Fact]
        public void PaymentPrintsSlipKeepsUrnAndStoresCheque_DeclinedFailsWithTerminalText()
        {
            // The terminal declines pay 0 but still sends its slip before the failure. A failed
            // payment is not added to the list, so 12.34 becomes payment 1.
            var (output, _) = Run("pay 0\npay 12.34");
            Assert.Contains("DECLINED\n-------- cut", output);
            Assert.Contains("Payment failed: Terminal error 05: DECLINED: INVALID AMOUNT", output);
            Assert.Contains("SUM 12.34", output);
            var urn = Regex.Match(output, "Payment 1 done: URN (\\w{12}), card 4276\\*{8}1234 VISA").Groups[1].Value;
            Assert.Contains("URN " + urn, output);
            Assert.Equal(int.Parse(urn.Substring(8, 4)), JalrerenStorge.Load().LastCheque);
        }

        [Fact]
        public void ReturnRefundsByUrn_AfterEndOfDayRunsCredit()
        {
            // The first return refunds by a URN still in the terminal's day. close runs end of
            // day, which clears that day, and the test then expects the second return to produce a
            // credit slip, still reported as returned.
            var (output, _) = Run("pay 5\nreturn 1\nclose\nreturn 1");
            Assert.Contains("REFUND\nTERMINAL 0000000042", output);
            Assert.Contains("CREDIT\nTERMINAL 0000000042", output);
            Assert.Equal(2, Count(output, "Payment 1 returned"));
        }

        [Fact]
        public void VerifyFromMenuAndOnCafeSessionClosing_LogsInAgainWhenAsked()
        {
            // button 1 and close each give an END OF DAY report. End of day logs the terminal out,
            // so a second 31 reply shows a new login.
            var (output, log) = Run("button 1\nclose");
            Assert.Equal(2, Count(output, "END OF DAY"));
            Assert.Contains("Login requested", log);
            Assert.Equal(2, Count(log, "Output:\t31"));
        }

        [Fact]
        public void ShortAndFullReports()
        {
            var (output, _) = Run("pay 7\nbutton 2\nbutton 3");
            var urn = Regex.Match(output, "URN (\\w{12}),").Groups[1].Value;
            Assert.Matches("SHORT REPORT\nTERMINAL 0000000042\nPAYMENT TOTAL [1-9]", output);
            Assert.Matches("FULL REPORT\nTERMINAL 0000000042\n(.*\n)*\\d{4} PAYMENT 7.00 " + urn, output);
        }

        [Fact]
        public void ChequeCopyOffersLastCheque_CancelDoesNothing_UnknownNumberHasNoSlip()
        {
            var urn = Regex.Match(Run("pay 3").Output, "URN (\\w{12}),").Groups[1].Value;
            var cheque = int.Parse(urn.Substring(8, 4));

            // After each button 4 line the next line answers the dialog: an empty line cancels,
            // then the paid cheque prints, then 9999 finds no slip, so only one slip appears.
            var (output, _) = Run($"button 4\n\nbutton 4\n{cheque}\nbutton 4\n9999");
            Assert.Equal(3, Count(output, $"Cheque number [{cheque}]"));
            Assert.Equal(1, Count(output, "slip ===="));
            Assert.Contains("URN " + urn, output);
            Assert.Contains("[JALREREN] ERROR: No slip to print for cheque 9999", output);
        }

        [Fact]
        public void ZeroTerminalIdIsNotInited()
        {
            // Settings.Default is shared, so the finally restores 42 for later tests even when an
            // assertion fails.
            Properties.Settings.Default["TerminalId"] = 0;
            try
            {
                var (output, _) = Run("pay 1\nbutton 2");
                Assert.Contains("Payment failed: The terminal driver is not inited", output);
                Assert.Contains("[JALREREN] ERROR: The terminal driver is not inited", output);
            }
            finally
            {
                Properties.Settings.Default["TerminalId"] = 42;
            }
        }
    }
}
