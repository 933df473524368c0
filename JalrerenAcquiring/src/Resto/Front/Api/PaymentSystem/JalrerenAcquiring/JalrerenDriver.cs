/*
 * Drives a card terminal through an external driver object by turning payment, return, credit,
 * report and slip-copy requests into fixed-width command strings and reading the terminal's
 * replies in a loop. Each public operation waits out any pending pause and opens a fresh driver
 * session. It sends its command through RequestWithRetryAfterLogin, which logs in again when the
 * terminal asks, then passes the first reply to ReadResult, which keeps polling while the result
 * code is "0". Replies are sorted by prefix into slip lines, console messages, error texts and
 * card/URN data. FixTimeout, SetTimeout and Wait share lastWaitTimeout and lastOperation to space
 * commands apart.
 */
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace Resto.Front.Api.PaymentSystem.JalrerenAcquiring
{
    /// <summary>
    /// интеграция с JALREREN-терминалом
    /// </summary>
    internal sealed class JalrerenDriver
    {
        /// <summary>
        /// Receives the slip number parsed from each URN and is saved right away; it stays unset
        /// when the constructor returns early on a bad terminal id.
        /// </summary>
        private readonly JalrerenStorge storage;
        /// <summary>
        /// Terminal id from settings; every command embeds it as ten zero-padded digits.
        /// </summary>
        private readonly int terminalId;
        /// <summary>
        /// Prefix that marks slip-text replies; for id 42 it is "32" followed by "0000000042".
        /// </summary>
        private readonly string chequeStrPrefix;
        private readonly string endOfDayOperation;
        private readonly string shortReportOperation;
        private readonly string fullReportOperation;
        /// <summary>
        /// Prefix that marks replies carrying the card data, URN and response code.
        /// </summary>
        private readonly string additionalInfoPrefix;
        private readonly string loginOperation;

        #region DICTIONARY

        /// <summary>
        /// Result codes returned by Do: "0" means more reply chunks are waiting and "9" means the
        /// operation is finished; anything else is a driver-level failure.
        /// </summary>
        private const string SuccessContinueReading = "0";
        private const string SuccessEndOperation = "9";

        private const string ChequeFormat = "32{0:D10}";
        /// <summary>
        /// Slip text starts after the first 15 characters, so three characters beyond the
        /// 12-character prefix are skipped.
        /// </summary>
        private const int ChequeLinePrefixLength = 15;
        /// <summary>
        /// A slip chunk holding only a carriage return becomes a page cut rather than a text line.
        /// </summary>
        private const string ChequeCut = "\r";

        private const string EndOfDayFormat = "21{0:D10}00";
        private const string ShortReportFormat = "25{0:D10}012";
        private const string FullReportFormat = "25{0:D10}013";

        private const string AdditionalInfoFormat = "60{0:D10}";
        private const string LoginFormat = "30{0:D10}00";
        /// <summary>
        /// A login reply chunk starting with this marks the login as accepted.
        /// </summary>
        private const string SuccessfulLoginPrefix = "31";
        /// <summary>
        /// Empty command used to poll the terminal for the next chunk of an ongoing operation.
        /// </summary>
        private const string ResetBuffer = "";

        /// <summary>
        /// A reply with this prefix to any command sends RequestWithRetryAfterLogin down its
        /// re-login path.
        /// </summary>
        private const string RequiresLoginPrefix = "51";
        /// <summary>
        /// In PayReturn this prefix switches to a credit operation; in FindErrorResponse it yields
        /// the "no slip" message.
        /// </summary>
        private const string NoTransactionPrefix = "54";
        private const string ErrorPrefix = "5X";
        private const string SuccessResponseCode = "00";
        /// <summary>
        /// The two characters at this position of an additional-info reply hold the response code,
        /// where "00" means approved.
        /// </summary>
        private const int ResponseCodeIndex = 71;
        /// <summary>
        /// Character 27 separates the additional-info fields: field 1 is the card number, field 2
        /// the card type and field 3 the message text.
        /// </summary>
        private const int AdditionalInfoSeparator = 27;

        private const string EnterPinPrefix = "52";
        private const string OnlineAuthRequest = "53";
        private const string MessagePrefix = "5M";
        /// <summary>
        /// Both "5M" messages and "5X" errors read their payload from this position; for "5X" the
        /// two characters here are the error code.
        /// </summary>
        private const int MessagePrefixLength = 14;

        /// <summary>
        /// For id 42 and sum 12.34 the payment command is "10", "0000000042", "0C", then
        /// "000000001234"; the copy and credit formats follow the same layout.
        /// </summary>
        private const string PaymentFormat = "10{0:D10}0C{1:D12}";
        private const string ChequeCopyFormat = "20{0:D10}0C{1:D12}";
        /// <summary>
        /// The return command embeds the caller's URN as given, between "18" and the twelve-digit
        /// amount.
        /// </summary>
        private const string ReturnFormat = "1A{0:D10}18{1}{2:D12}";
        private const string CreditFormat = "14{0:D10}0C{1:D12}";

        /// <summary>
        /// Amounts are sent in hundredths of the currency unit.
        /// </summary>
        private const int Multiplier = 100;

        /// <summary>
        /// Returned by RequestWithRetryAfterLogin when re-login fails; ReadResult checks it before
        /// the resultErrors lookup.
        /// </summary>
        private const string ErrorLogin = "-1";

        /// <summary>
        /// Maps the result code of a Do call to text; codes not listed fall back to ErrorUnknown
        /// through GetErrorText.
        /// </summary>
        private readonly Dictionary<string, string> resultErrors = new Dictionary<string, string>
        {
            { ErrorLogin, Resources.JalrerenLocalResources.ErrorResMinus1 },
            { "1", Resources.JalrerenLocalResources.ErrorRes1 },
            { "2", Resources.JalrerenLocalResources.ErrorUnknown },
            { "3", Resources.JalrerenLocalResources.ErrorRes3 },
            { "4", Resources.JalrerenLocalResources.ErrorRes4 },
            { "5", Resources.JalrerenLocalResources.ErrorRes5 },
            { "6", Resources.JalrerenLocalResources.ErrorRes6 },
            { "7", Resources.JalrerenLocalResources.ErrorRes7 },
            { "8", Resources.JalrerenLocalResources.ErrorRes8 },
            { "10", Resources.JalrerenLocalResources.ErrorRes10 },
            { "65535", Resources.JalrerenLocalResources.ErrorRes65535 }
        };

        /// <summary>
        /// Maps the two-character code of a "5X" reply to text, used only when the reply carries no
        /// text of its own after position 16.
        /// </summary>
        private readonly Dictionary<string, string> outErrors = new Dictionary<string, string>
        {
            { "01", Resources.JalrerenLocalResources.ErrorOut01 },
            { "02", Resources.JalrerenLocalResources.ErrorOut02 },
            { "03", Resources.JalrerenLocalResources.ErrorOut03 },
            { "04", Resources.JalrerenLocalResources.ErrorOut04 },
            { "05", Resources.JalrerenLocalResources.ErrorOut05 },
            { "06", Resources.JalrerenLocalResources.ErrorOut06 },
            { "07", Resources.JalrerenLocalResources.ErrorOut07 },
            { "08", Resources.JalrerenLocalResources.ErrorOut08 },
            { "09", Resources.JalrerenLocalResources.ErrorOut09 },
            { "10", Resources.JalrerenLocalResources.ErrorOut10 },
            { "11", Resources.JalrerenLocalResources.ErrorOut11 },
            { "12", Resources.JalrerenLocalResources.ErrorOut12 },
            { "13", Resources.JalrerenLocalResources.ErrorOut13 },
            { "14", Resources.JalrerenLocalResources.ErrorOut14 },
            { "15", Resources.JalrerenLocalResources.ErrorOut15 },
            { "A1", Resources.JalrerenLocalResources.ErrorOutA1 },
            { "E1", Resources.JalrerenLocalResources.ErrorOutE1 },
            { "E2", Resources.JalrerenLocalResources.ErrorOutE2 },
            { "E3", Resources.JalrerenLocalResources.ErrorOutE3 },
            { "E4", Resources.JalrerenLocalResources.ErrorOutE4 },
            { "E5", Resources.JalrerenLocalResources.ErrorOutE5 },
            { "E6", Resources.JalrerenLocalResources.ErrorOutE6 },
            { "E7", Resources.JalrerenLocalResources.ErrorOutE7 },
            { "E8", Resources.JalrerenLocalResources.ErrorOutE8 },
            { "I1", Resources.JalrerenLocalResources.ErrorOutI1 },
            { "I2", Resources.JalrerenLocalResources.ErrorOutI2 },
            { "I3", Resources.JalrerenLocalResources.ErrorOutI3 },
            { "I4", Resources.JalrerenLocalResources.ErrorOutI4 },
            { "I5", Resources.JalrerenLocalResources.ErrorOutI5 },
            { "I6", Resources.JalrerenLocalResources.ErrorOutI6 },
            { "I7", Resources.JalrerenLocalResources.ErrorOutI7 },
            { "I8", Resources.JalrerenLocalResources.ErrorOutI8 },
            { "M1", Resources.JalrerenLocalResources.ErrorOutM1 },
            { "M2", Resources.JalrerenLocalResources.ErrorOutM2 },
            { "M3", Resources.JalrerenLocalResources.ErrorOutM3 }
        };

        #endregion

        #region TIMEOUTS

        /// <summary>
        /// Pause lengths requested after a login, after reports or card data, and after errors; the
        /// longest one pending wins.
        /// </summary>
        private readonly TimeSpan afterLoginTimeout = TimeSpan.FromSeconds(3);
        private readonly TimeSpan afterAdditionalInfoTimeout = TimeSpan.FromSeconds(10);
        private readonly TimeSpan afterErrorTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Moment the current pause started; Wait measures elapsed time from it.
        /// </summary>
        private JalrerenUtilTimeStamp lastOperation;
        /// <summary>
        /// Length of the pending pause; FixTimeout raises it and Wait clears it.
        /// </summary>
        private TimeSpan lastWaitTimeout = TimeSpan.Zero;

        #endregion

        /// <summary>
        /// Builds all command strings from the terminal id, then logs in once in a short-lived
        /// session. A bad id makes it return with every command field unset.
        /// </summary>
        public JalrerenDriver(JalrerenStorge storage)
        {
            terminalId = Properties.Settings.Default.TerminalId;
            if (terminalId <= 0)
            {
                PluginContext.Log.WarnFormat("Invalid TerminalId '{0}'.", Properties.Settings.Default.TerminalId);
                return;
            }

            chequeStrPrefix = string.Format(ChequeFormat, terminalId);
            endOfDayOperation = string.Format(EndOfDayFormat, terminalId);
            additionalInfoPrefix = string.Format(AdditionalInfoFormat, terminalId);

            loginOperation = string.Format(LoginFormat, terminalId);

            shortReportOperation = string.Format(ShortReportFormat, terminalId);
            fullReportOperation = string.Format(FullReportFormat, terminalId);

            // Gives Wait a base time before any operation has run.
            lastOperation = JalrerenUtilTimeStamp.Now();
            this.storage = storage;

            // Login gets a null view manager here, which works because lastWaitTimeout is still
            // zero, so Wait never touches it.
            using (JalrerenDriverDisposable jalrerenDriver = new JalrerenDriverDisposable())
                if (jalrerenDriver.Inited)
                    Login(jalrerenDriver, null);
        }


        #region PUBLIC METHODS


        /// <summary>
        /// Converts the sum to hundredths, sends the payment command and collects the slip and card
        /// data from the reply stream.
        /// </summary>
        public OperationResult Pay(decimal sum, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Payment operation. Sum {0}", sum);

            Wait(viewManager);
            string inBuf = string.Format(PaymentFormat, terminalId, GetSum(sum));
            var outBuf = string.Empty;

            using (JalrerenDriverDisposable jalrerenDriver = new JalrerenDriverDisposable())
            {
                if (!jalrerenDriver.Inited)
                {
                    return new OperationResult { ErrorText = Resources.JalrerenLocalResources.NotInited };
                }

                // The first reply chunk and result code are passed on so ReadResult can check them
                // before it polls for more.
                var res = RequestWithRetryAfterLogin(jalrerenDriver, viewManager, inBuf, ref outBuf);

                return ReadResult(jalrerenDriver, res, outBuf, viewManager);
            }
        }

        /// <summary>
        /// Refunds against the transaction identified by URN; if the terminal no longer holds that
        /// transaction, it performs a credit of the same sum instead.
        /// </summary>
        public OperationResult PayReturn(decimal sum, string URN, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Payment return operation. Sum {0}", sum);

            Wait(viewManager);
            string inBuf = string.Format(ReturnFormat, terminalId, URN, GetSum(sum));
            var outBuf = string.Empty;

            using (JalrerenDriverDisposable jalrerenDriver = new JalrerenDriverDisposable())
            {
                if (!jalrerenDriver.Inited)
                    return new OperationResult { ErrorText = Resources.JalrerenLocalResources.NotInited };

                var res = RequestWithRetryAfterLogin(jalrerenDriver, viewManager, inBuf, ref outBuf);

                // Prefix "54" on the first reply means the URN is unknown to the terminal's
                // current session.
                if (outBuf.StartsWith(NoTransactionPrefix))
                {
                    PluginContext.Log.WarnFormat("No URN '{0}' in current session. Executing credit operation.", URN);
                    // Reads the rest of the reply stream so timeouts are set and errors logged;
                    // its result is discarded in favour of the credit operation.
                    ReadResult(jalrerenDriver, res, outBuf, viewManager);

                    return CreditOperation(sum, viewManager);
                }

                return ReadResult(jalrerenDriver, res, outBuf, viewManager);
            }
        }

        /// <summary>
        /// Sends a credit of the given sum without a URN; PayReturn also falls back to it.
        /// </summary>
        public OperationResult CreditOperation(decimal sum, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Credit operation. Sum {0}", sum);

            Wait(viewManager);
            string inBuf = string.Format(CreditFormat, terminalId, GetSum(sum));
            var outBuf = string.Empty;

            using (JalrerenDriverDisposable jalrerenDriver = new JalrerenDriverDisposable())
            {
                if (!jalrerenDriver.Inited)
                    return new OperationResult { ErrorText = Resources.JalrerenLocalResources.NotInited };

                var res = RequestWithRetryAfterLogin(jalrerenDriver, viewManager, inBuf, ref outBuf);

                return ReadResult(jalrerenDriver, res, outBuf, viewManager);
            }
        }


        /// <summary>
        /// Turns a first reply into an OperationResult by checking the driver code, then polling
        /// while the code is "0". It gathers slip lines into a "doc" element and watches chunks for
        /// terminal errors, console prompts and card data. The cheque number is used only in the
        /// "no slip" message.
        /// </summary>
        private OperationResult ReadResult(JalrerenDriverDisposable jalrerenDriver, string res, string outBuf, IViewManager viewManager, int chequeNumber = 0)
        {
            if (res == null)
            {
                return new OperationResult { ErrorText = Resources.JalrerenLocalResources.ErrorUnknown };
            }

            if (res == ErrorLogin)
            {
                return new OperationResult { ErrorText = Resources.JalrerenLocalResources.ErrorLogin };
            }

            // Any code other than "0" or "9" is a driver failure, translated through resultErrors.
            if (res != SuccessContinueReading && res != SuccessEndOperation)
            {
                string errText = GetErrorText(resultErrors, res);
                PluginContext.Log.ErrorFormat("Code '{0}': {1}", res, errText);
                return new OperationResult { ErrorText = errText };
            }

            // The first chunk may already be a terminal error, so it is checked before polling
            // starts.
            string errResponse = FindErrorResponse(outBuf, chequeNumber);

            var result = new OperationResult { Cheque = new XElement("doc") };
            AddLinesToCheque(outBuf, result.Cheque);
            // Cleared so each poll receives a fresh chunk.
            outBuf = string.Empty;

            bool isAdditionalError = false;

            while (res == SuccessContinueReading)
            {
                res = jalrerenDriver.Do(ResetBuffer, ref outBuf);

                AddLinesToCheque(outBuf, result.Cheque);

                // Once a terminal error is found, later chunks only add slip lines; prompts and
                // URN parsing stop.
                if (string.IsNullOrEmpty(errResponse))
                {
                    errResponse = FindErrorResponse(outBuf, chequeNumber);
                    if (!isAdditionalError)
                    {
                        // Once an approved additional info block is read, a later error only raises
                        // a warning asking for a reprint, so the operation still counts as done when
                        // the final code is "9".
                        isAdditionalError = outBuf.StartsWith(additionalInfoPrefix) && string.IsNullOrEmpty(errResponse);
                    }
                    FindAndShowConsoleMessage(outBuf, viewManager);
                    FindUrnInResponse(outBuf, result, viewManager);
                }
            }

            // Starts whatever pause FindErrorResponse or FindUrnInResponse requested while
            // reading.
            SetTimeout();

            if (!string.IsNullOrEmpty(errResponse))
            {
                PluginContext.Log.Error(errResponse);

                // For an error after an approved additional-info block, the slip is kept and only
                // a reprint warning is shown.
                if (isAdditionalError)
                {
                    PluginContext.Operations.AddWarningMessage(
                        string.Format(Resources.JalrerenLocalResources.ReprintWarningFormat, errResponse),
                        Resources.JalrerenLocalResources.Jalreren);
                }
                else
                {
                    // The error result still carries the slip lines read so far.
                    return new OperationResult { ErrorText = errResponse, Cheque = result.Cheque };
                }
            }

            // The stream ended on a code other than "9"; errResponse is set here only in the
            // reprint-warning case, so otherwise the text comes from resultErrors.
            if (res != SuccessEndOperation)
            {
                string errText = GetErrorText(resultErrors, res);
                PluginContext.Log.ErrorFormat("Code '{0}': {1}. {2}", res, errText, errResponse);
                return new OperationResult { ErrorText = errResponse ?? errText, Cheque = result.Cheque };
            }

            // Success carries the slip, plus the URN and card fields when an additional-info block
            // was seen.
            return result;
        }

        /// <summary>
        /// Perfom inBuf operation with retry after successful login.
        /// </summary>
        /// <param name="jalrerenDriver">jalreren driver operation</param>
        /// <param name="viewManager">view manager</param>
        /// <param name="inBuf">operation to perform</param>
        /// <param name="outBuf">'out argument'</param>
        /// <returns>result of the inBuf operation perform</returns>
        private string RequestWithRetryAfterLogin(JalrerenDriverDisposable jalrerenDriver, IViewManager viewManager,
            string inBuf, ref string outBuf)
        {
            // The first send decides the path: only a reply starting with "51" leads to re-login.
            var res = jalrerenDriver.Do(inBuf, ref outBuf);

            if (!outBuf.StartsWith(RequiresLoginPrefix))
                return res;

            // While the terminal keeps answering "0", the same command is sent again after a
            // three-second pause.
            while (res == SuccessContinueReading)
            {
                FixTimeout(afterLoginTimeout);
                SetTimeout();
                Wait(viewManager);

                PluginContext.Log.Info("Operation " + inBuf + " is in progress. OutBuf = " + outBuf);

                outBuf = string.Empty;
                res = jalrerenDriver.Do(inBuf, ref outBuf);
            }

            PluginContext.Log.Info("Login requested. Wait before next operation.");

            // A ten-second pause is taken before logging in.
            FixTimeout(afterAdditionalInfoTimeout);
            SetTimeout();
            Wait(viewManager);

            // A failed login is reported as "-1", which ReadResult turns into the login error
            // text.
            if (!Login(jalrerenDriver, viewManager))
                return ErrorLogin;
            Wait(viewManager);

            // The command is sent once more after login; its code and reply go back to the caller
            // unchecked here.
            res = jalrerenDriver.Do(inBuf, ref outBuf);

            return res;
        }

        /// <summary>
        /// Sends the login command and drains the reply stream. It succeeds only when some chunk
        /// longer than two characters starts with "31" and the stream ends with "9".
        /// </summary>
        private bool Login(JalrerenDriverDisposable jalrerenDriver, IViewManager viewManager)
        {
            PluginContext.Log.Info("Login operation");

            Wait(viewManager);
            var inBuf = loginOperation;
            var outBuf = string.Empty;

            bool isLogged = false;

            var res = jalrerenDriver.Do(inBuf, ref outBuf);
            // A driver failure on login starts a twenty-second pause before the next command.
            if (res != SuccessContinueReading && res != SuccessEndOperation)
            {
                PluginContext.Log.ErrorFormat("Code '{0}': {1}", res, GetErrorText(resultErrors, res));
                FixTimeout(afterErrorTimeout);
                SetTimeout();
                return false;
            }

            while (res == SuccessContinueReading)
            {
                // Keeps scanning the remaining chunks, since the acceptance chunk need not be the
                // first.
                if (outBuf.Length > 2 && outBuf.Substring(0, 2) == SuccessfulLoginPrefix)
                {
                    isLogged = true;
                }

                inBuf = ResetBuffer;
                outBuf = string.Empty;
                res = jalrerenDriver.Do(inBuf, ref outBuf);
            }

            // A three-second pause follows every completed login, whether or not it was accepted.
            FixTimeout(afterLoginTimeout);
            SetTimeout();

            return isLogged && res == SuccessEndOperation;
        }

        public OperationResult EndOfDay(IViewManager viewManager)
        {
            return DoReport(endOfDayOperation, viewManager);
        }

        public OperationResult ShortReport(IViewManager viewManager)
        {
            return DoReport(shortReportOperation, viewManager);
        }

        public OperationResult FullReport(IViewManager viewManager)
        {
            return DoReport(fullReportOperation, viewManager);
        }

        /// <summary>
        /// Runs end-of-day and both report commands through the same send-and-read path.
        /// </summary>
        private OperationResult DoReport(string inBuf, IViewManager viewManager)
        {
            Wait(viewManager);

            // Raised after Wait has cleared the pause, so the ten seconds start at the next
            // SetTimeout, normally once ReadResult finishes.
            FixTimeout(afterAdditionalInfoTimeout);

            var outBuf = string.Empty;
            using (JalrerenDriverDisposable jalrerenDriver = new JalrerenDriverDisposable())
            {
                if (!jalrerenDriver.Inited)
                {
                    return new OperationResult
                    {
                        ErrorText = Resources.JalrerenLocalResources.NotInited
                    };
                }

                var res = RequestWithRetryAfterLogin(jalrerenDriver, viewManager, inBuf, ref outBuf);

                return ReadResult(jalrerenDriver, res, outBuf, viewManager);
            }
        }

        /// <summary>
        /// Requests a copy of slip number; the number goes to ReadResult so a "54" reply names it
        /// in the message.
        /// </summary>
        public OperationResult GetChequeCopy(int number, IViewManager viewManager)
        {
            Wait(viewManager);
            string inBuf = string.Format(ChequeCopyFormat, terminalId, number);
            var outBuf = string.Empty;

            using (JalrerenDriverDisposable jalrerenDriver = new JalrerenDriverDisposable())
            {
                if (!jalrerenDriver.Inited)
                {
                    return new OperationResult
                    {
                        ErrorText = Resources.JalrerenLocalResources.NotInited
                    };
                }

                var res = RequestWithRetryAfterLogin(jalrerenDriver, viewManager, inBuf, ref outBuf);

                return ReadResult(jalrerenDriver, res, outBuf, viewManager, number);
            }
        }

        /// <summary>
        /// Returns ErrorUnknown for any key missing from the table.
        /// </summary>
        private static string GetErrorText(IDictionary<string, string> dic, string key)
        {
            return dic.TryGetValue(key, out string errText) ? errText : Resources.JalrerenLocalResources.ErrorUnknown;
        }

        /// <summary>
        /// Returns formatted error text for a "5X" reply, a "54" reply or an additional-info reply
        /// whose response code is not "00", and null otherwise. The first two cases raise a
        /// twenty-second pause.
        /// </summary>
        private string FindErrorResponse(string outBuf, int chequeNumber)
        {
            if (outBuf.StartsWith(ErrorPrefix))
            {
                string errCode = outBuf.Substring(MessagePrefixLength, 2);
                // A "5X" reply of exactly 16 characters has no own text, so the code is looked up
                // in outErrors; longer replies use everything after position 16.
                string errText = outBuf.Length > 16 ? outBuf.Substring(16, outBuf.Length - 16) : GetErrorText(outErrors, errCode);
                PluginContext.Log.ErrorFormat("Response '{0}', Error code '{1}', '{2}'", outBuf, errCode, errText);

                FixTimeout(afterErrorTimeout);

                return string.Format(Resources.JalrerenLocalResources.JALRERENErrorTerminalFormat, errCode, errText);
            }
            else if (outBuf.StartsWith(NoTransactionPrefix))
            {
                PluginContext.Log.ErrorFormat("Response '{0}', Cheque number '{1}'", outBuf, chequeNumber);

                FixTimeout(afterErrorTimeout);
                // Payments, returns, credits and reports pass 0 here, so the message shows 0 for
                // them.
                return string.Format(Resources.JalrerenLocalResources.NoSlipToPrintFormat, chequeNumber);
            }
            else if (outBuf.StartsWith(additionalInfoPrefix))
            {
                string responseCode = outBuf.Substring(ResponseCodeIndex, 2);
                PluginContext.Log.InfoFormat("Response code '{0}'", responseCode);
                if (responseCode != SuccessResponseCode)
                {
                    string[] splittedBuf = outBuf.Split((char)AdditionalInfoSeparator);
                    // Field 3 of the separated reply is the terminal's message; if there are too
                    // few fields the text falls back to ErrorUnknown.
                    return string.Format(Resources.JalrerenLocalResources.JALRERENErrorTerminalFormat, responseCode, splittedBuf.Length > 3 ? splittedBuf[3] : Resources.JalrerenLocalResources.ErrorUnknown);
                }
            }

            return null;
        }

        /// <summary>
        /// Shows the terminal's prompts on the progress bar: fixed texts for PIN entry and online
        /// authorisation, or the free text of a "5M" reply after position 14.
        /// </summary>
        private void FindAndShowConsoleMessage(string outBuf, IViewManager viewManager)
        {
            if (outBuf.StartsWith(EnterPinPrefix))
            {
                viewManager.ChangeProgressBarMessage(
                    Resources.JalrerenLocalResources.EnterPIN);
                return;
            }

            if (outBuf.StartsWith(OnlineAuthRequest))
            {
                viewManager.ChangeProgressBarMessage(
                    Resources.JalrerenLocalResources.AuthRequest);
                return;
            }

            if (outBuf.StartsWith(MessagePrefix))
            {
                string jalrerenResponseMessage = outBuf.Substring(MessagePrefixLength, outBuf.Length - MessagePrefixLength);
                viewManager.ChangeProgressBarMessage(
                    string.Format(Resources.JalrerenLocalResources.JALRERENPrefixFormat, jalrerenResponseMessage));
            }
        }

        /// <summary>
        /// Reads the URN from an additional-info reply, stores the slip number it contains, raises
        /// a ten-second pause and copies card data into the result.
        /// </summary>
        private void FindUrnInResponse(string outBuf, OperationResult result, IViewManager viewManager)
        {
            if (!outBuf.StartsWith(additionalInfoPrefix))
                return;

            const int urnLength = 12;
            const int urnIndexOffset = 59;
            const int lastChequeNumberIndex = 8;
            const int lastChequeNumberLength = 4;

            var urn = outBuf.Substring(urnIndexOffset, urnLength);
            result.URN = urn;
            // Characters 8 to 11 of the URN are taken as the slip number, e.g. URN "123456780042"
            // stores 42; int.Parse throws if they are not digits.
            storage.LastCheque = int.Parse(urn.Substring(lastChequeNumberIndex, lastChequeNumberLength));
            storage.Save();

            FixTimeout(afterAdditionalInfoTimeout);

            string[] splittedStr = outBuf.Split((char)AdditionalInfoSeparator);
            // Card fields are set only when the reply splits into more than three parts; the URN
            // and pause are applied either way.
            if (splittedStr.Length > 3)
            {
                result.CardNumber = splittedStr[1];
                result.CardType = splittedStr[2];
                viewManager.ChangeProgressBarMessage(
                    string.Format(Resources.JalrerenLocalResources.JALRERENPrefixFormat, splittedStr[3]));
            }
        }

        /// <summary>
        /// Appends one slip chunk to the document: a lone carriage return becomes "pagecut", and
        /// other text is split into lines.
        /// </summary>
        private void AddLinesToCheque(string outBuf, XContainer doc)
        {
            if (!outBuf.StartsWith(chequeStrPrefix))
                return;

            string slipText = outBuf.Substring(ChequeLinePrefixLength, outBuf.Length - ChequeLinePrefixLength);

            if (slipText.Equals(ChequeCut))
            {
                doc.Add(new XElement(XName.Get("pagecut")));
                return;
            }

            // Splitting on each newline character separately turns "\r\n" into an empty piece, so
            // "A\r\nB" yields center A, np, center B.
            var strArr = slipText.Split(Environment.NewLine.ToCharArray());
            foreach (var innerStr in strArr)
            {
                doc.Add(string.IsNullOrWhiteSpace(innerStr)
                    ? new XElement(XName.Get("np"))
                    : new XElement(XName.Get("center"), innerStr));
            }
        }

        private static int GetSum(decimal sum)
        {
            // The cast truncates toward zero, so 12.345 becomes 1234, not 1235.
            return (int)(sum * Multiplier);
        }

        #endregion

        #region WAIT


        /// <summary>
        /// Keeps the longest pause requested since the last Wait: 3 s then 20 s gives 20 s, and 20
        /// s then 3 s stays 20 s.
        /// </summary>
        private void FixTimeout(TimeSpan waitTime)
        {
            if (lastWaitTimeout < waitTime)
                lastWaitTimeout = waitTime;

            PluginContext.Log.InfoFormat("Timeout fixed: {0}", waitTime);
        }

        /// <summary>
        /// Restarts the clock for the pending pause but leaves its length in place; with no pause
        /// pending it does nothing.
        /// </summary>
        private void SetTimeout()
        {
            if (lastWaitTimeout == TimeSpan.Zero)
                return;

            lastOperation = JalrerenUtilTimeStamp.Now();
            PluginContext.Log.InfoFormat("Timeout set: {0}", lastWaitTimeout);
        }

        /// <summary>
        /// Sleeps for the pause minus the time elapsed since it started, e.g. a 10 s pause with 4 s
        /// elapsed sleeps 6 s. This blocks the calling thread.
        /// </summary>
        private void Wait(IViewManager viewManager)
        {
            var timeDiff = JalrerenUtilTimeStamp.Now() - lastOperation;
            var waitFor = lastWaitTimeout - timeDiff;
            if (waitFor > TimeSpan.Zero)
            {
                viewManager.ChangeProgressBarMessage(Resources.JalrerenLocalResources.WaitInProgress);
                PluginContext.Log.InfoFormat("Waiting for timeout: {0}", waitFor);
                Thread.Sleep(waitFor);
            }

            // Cleared even when no sleep was needed, so each pause applies to one following
            // command only.
            lastWaitTimeout = TimeSpan.Zero;
        }

        #endregion

        /// <summary>
        /// Wraps one driver session for a single operation; Inited is true only if the id is
        /// positive, the directory exists, the driver object is created and Load returns "0".
        /// </summary>
        private sealed class JalrerenDriverDisposable : IDisposable
        {
            private NorneMex.JALREREN_MAClass jalrerenDriver;

            public readonly bool Inited;

            // ReSharper disable once InconsistentNaming
            private string pvSelf;

            public JalrerenDriverDisposable()
            {
                var terminalId = Properties.Settings.Default.TerminalId;
                if (terminalId <= 0)
                {
                    PluginContext.Log.WarnFormat("Invalid TerminalId '{0}'.", Properties.Settings.Default.TerminalId);
                    return;
                }

                string directory = Properties.Settings.Default.Directory;
                string config = Properties.Settings.Default.Config;

                PluginContext.Log.InfoFormat("Terminal ID '{0}', directory '{1}', config '{2}'.", terminalId, directory, config);

                if (!Directory.Exists(directory))
                {
                    PluginContext.Log.WarnFormat("No such directory '{0}'.", directory);
                    return;
                }

                try
                {
                    jalrerenDriver = new NorneMex.JALREREN_MAClass();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    return;
                }
                // Any result other than "0" leaves Inited false, so callers report NotInited.
                var loadResult = jalrerenDriver.Load(directory);
                if (loadResult != "0")
                {
                    PluginContext.Log.WarnFormat("Loading JALREREN driver failed. Load result {0}", loadResult);
                    return;
                }

                // ReSharper disable once StringLiteralTypo
                pvSelf = this.jalrerenDriver.eftp_create(config);

                PluginContext.Log.InfoFormat("JALREREN driver intied, pvSelf = '{0}'", pvSelf);
                Inited = true;
            }

// ReSharper disable once InconsistentNaming
            public string Do(string inBuf, ref string outBuf)
            {
                PluginContext.Log.InfoFormat("Input:\t{0}", inBuf);
                // ReSharper disable once StringLiteralTypo
                string stVal = this.jalrerenDriver.eftp_do(pvSelf, inBuf, ref outBuf);
                PluginContext.Log.InfoFormat("Result:\t{0}", stVal);
                PluginContext.Log.InfoFormat("Output:\t{0}", outBuf);
                return stVal;
            }

            /// <summary>
            /// Returns at once if the driver object was never created; otherwise it destroys the
            /// session when one exists, frees the driver and clears both references.
            /// </summary>
            public void Dispose()
            {
                if (jalrerenDriver == null)
                    return;
                if (pvSelf != null)
                {
// ReSharper disable once StringLiteralTypo
                    jalrerenDriver.eftp_destroy(pvSelf);
                }
                jalrerenDriver.Free();
                jalrerenDriver = null;

                PluginContext.Log.InfoFormat("JALREREN driver disposed, pvSelf = '{0}'", pvSelf);
                pvSelf = null;
            }
        }
    }
}
