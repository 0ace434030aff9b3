/*
 * Drives a Cashlogy cash machine over one shared TCP socket, using ASCII text commands whose
 * fields are separated by '#'. The static constructor reads the address, port and reconnect delay
 * from settings and connects at once, so the first use of the class opens the link. Start re-opens
 * the link later, and Stop sends E and releases it. ProcessPayment sends a C charge and loops over
 * SendMessage until ValidateChargeResponse accepts a complete reply or throws; BackOffice does the
 * same with a G request but only logs the totals. ProcessPayment, BackOffice and StopSocket do
 * nothing unless Sender exists and is connected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Reflection;
using System.Threading;
using Resto.Front.Api.CashlogyPlugin.Resources;
using Resto.Front.Api.CashlogyPlugin.Helpers;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.CashmaticPaymentPlugin.Helpers;

namespace Resto.Front.Api.CashlogyPlugin.Cashlogy
{
    class CashlogySender
    {
        #region Параметры кэшлоджи
        /// <summary>
        /// The one socket every method uses. Null means none has been made yet or DisposeSender
        /// released it, and Start then creates a fresh one.
        /// </summary>
        internal static Socket Sender = null;

        private static readonly IPAddress IP_Addr;
        private static readonly int Port;
        /// <summary>
        /// Delay in milliseconds that Start waits after each refused init before trying again.
        /// </summary>
        private static readonly int ReconnectTimeout;

        #endregion

        static CashlogySender()
        {
            // Settings hold seconds: a setting of 5 gives 5000 ms, and zero or a negative value
            // falls back to 30000 ms.
            ReconnectTimeout = Settings.Default.ReconnectTimeout > 0 ? Settings.Default.ReconnectTimeout * 1000 : 30000;
            // IPAddress.Parse throws FormatException if the setting is not a valid address.
            IP_Addr = IPAddress.Parse(Settings.Default.IPAddress);
            Port = Settings.Default.Port;
            // Because this runs in the static constructor, the first access to any static member
            // blocks until the init handshake succeeds. If Start throws here, the type fails to
            // initialise and later uses raise TypeInitializationException.
            Start(IP_Addr, Port);
        }

        /// <summary>
        /// Обработка платежа
        /// </summary>
        /// <param name="chequeId">Идентификатор чека</param>
        /// <param name="sumToProcess">Сумма к оплате</param>
        /// <param name="tillNumber">Номер тилла под которым осуществляется оплата</param>
        /// <param name="vm">Сервис диалогов</param>
        internal static void ProcessPayment(Guid chequeId, decimal sumToProcess, int tillNumber, IViewManager vm)
        {
            // Without a connected socket the method returns without sending anything and without
            // throwing.
            if (Sender != null && Sender.Connected)
            {
                int coin_acceptor_mode = 0;
                // mode is 0 when UseSimulator is set and 1 otherwise; the other fixed fields are
                // sent as the literal values declared here.
                int mode = Settings.Default.UseSimulator ? 0 : 1;
                int coin_low_level_limit = 1;
                int notes_stacker = 0;
                int state = 0;
                int second_display = Settings.Default.SecondDisplay ? 1 : 0;
                // Coordinates are sent only when a second display is configured; otherwise both
                // are 0.
                int coordinate_x = Settings.Default.SecondDisplay ? Settings.Default.CoordinateX : 0;
                int coordinate_y = Settings.Default.SecondDisplay ? Settings.Default.CoordinateY : 0;

                try
                {
                    // Fields are joined by '#', with a leading and a trailing '#'. For till 3, no
                    // second display and no simulator, the result is
                    // "#C#<id>#3#<amount>#0#0#0#0#1#1#0#0#", with the amount produced by
                    // FromDecimalToPenniString.
                    string message = $"#C#{chequeId}#{tillNumber}#{sumToProcess.FromDecimalToPenniString()}#{second_display}#{coordinate_x}#{coordinate_y}";

                    message += $"#{coin_acceptor_mode}#{coin_low_level_limit}#{mode}#{notes_stacker}#{state}#";

                    bool IsServiceMessageReceived = false;
                    // The charge command is sent once. A short reply, for which ValidateChargeResponse
                    // returns false, is the start of one still arriving: later passes send nothing
                    // and add the rest. An empty read leaves the reply empty.
                    string response = "";
                    while (!IsServiceMessageReceived)
                    {
                        // The progress message is set again on every pass, including passes that
                        // only wait for the rest of a reply.
                        vm.ChangeProgressBarMessage(Resource.ChargingInProgressString);
                        string part = SendMessage(response.Length == 0 ? message : "");
                        response = part.Length == 0 ? part : response + part;
                        IsServiceMessageReceived = ValidateChargeResponse(sumToProcess, response, vm);
                    }
                }
                catch (Exception ex)
                {
                    // throw ex keeps the exception type, which BeforeDoCheckAction catches by
                    // type, but the stack trace restarts at this line.
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Валидация ответа на запрос проведения чека
        /// </summary>
        /// <param name="chequeSum">сумма запроса</param>
        /// <param name="messageReceivedText">текст ответа</param>
        private static bool ValidateChargeResponse(decimal chequeSum, string messageReceivedText, IViewManager vm)
        {
            // True means the payment is settled and processing can continue. False, for a short
            // reply, makes the caller read on. Cancel, errors and unknown statuses throw instead.
            bool result = false;

            // An empty reply, for example after the peer closed the connection, ends the charge
            // loop with a failure instead of letting it spin.
            if (string.IsNullOrEmpty(messageReceivedText))
            {
                PluginContext.Log.Error("Empty response received from Cashlogy");
                throw new PaymentActionFailedException(Resource.EmptyResponse, false);
            }

            // The reply starts with '#', so index 0 is empty and the status sits at index 1, with
            // the amounts at 2, 3 and 4.
            string[] responseParametrs = messageReceivedText.Split('#');
            // Fewer than 7 fields counts as a reply still arriving, so result stays false. For
            // example, "#0#1000#0#0#0#0#" splits into 8 fields and is checked.
            if (responseParametrs.Length > 6)
            {
                switch (responseParametrs[1])
                {
                    // Only the exact status "0" means success; the statuses below are matched with
                    // Contains.
                    case "0":
                        {
                            PluginContext.Log.Info(
                                $"Payment status = {responseParametrs[1]}{Environment.NewLine}" +
                                $"Amount charged automatically = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"Amount returned = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"Amount introduced manually = {responseParametrs[4].FromPenniStringToDecimal()}");
                            // Field 2 must cover the cheque. A reply that charged less than
                            // chequeSum throws NotSupportedException, which BeforeDoCheckAction
                            // handles in its general Exception branch.
                            if (responseParametrs[2].FromPenniStringToDecimal() < chequeSum)
                                throw new NotSupportedException(
                                    $"{Resource.PaymentStatus}{Environment.NewLine}" +
                                    $"{Resource.PaymentStatus} = {responseParametrs[1]}{Environment.NewLine}" +
                                    $"{Resource.AmountChargedAutomatically} = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"{Resource.AmountReturnedByTheMachine} = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"{Resource.AmountItroducedManually} = {responseParametrs[4].FromPenniStringToDecimal()}");
                            result = true;
                            break;
                        }
                    default:
                        // A level warning still counts as paid: the cashier sees the amounts in a
                        // popup and processing continues.
                        if (responseParametrs[1].Contains("WR:LEVEL"))
                        {
                            PluginContext.Log.Warn(
                                $"Payment status = {responseParametrs[1]}{Environment.NewLine}" +
                                $"Amount inserted = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"Amount returned by the machine = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"Amount introduced manually = {responseParametrs[4].FromPenniStringToDecimal()}");
                            vm.ShowOkPopup(Resource.CashlogyWarning, Resource.CheckLevel +
                                $"{Environment.NewLine}" +
                                $"{Resource.PaymentStatus} = {responseParametrs[1]}{Environment.NewLine}" +
                                $"{Resource.AmountChargedAutomatically} = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"{Resource.AmountReturnedByTheMachine} = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"{Resource.AmountItroducedManually} = {responseParametrs[4].FromPenniStringToDecimal()}");
                            result = true;
                        }
                        else if (responseParametrs[1].Contains("WR:CANCEL"))
                        {
                            PluginContext.Log.Warn(
                                $"Payment status = {responseParametrs[1]}{Environment.NewLine}" +
                                $"Amount charged automatically before cancellation = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"Amount returned by the machine = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"Amount introduced manually = {responseParametrs[4].FromPenniStringToDecimal()}");
#pragma warning disable RCS1043 // Source code does not fit within specified boundaries.
                            // Cancellation is raised as PaymentActionCancelledException so that
                            // BeforeDoCheckAction can tell it apart from a failure and log it at
                            // Info level.
                            throw new PaymentActionCancelledException(
                                $"{Resource.PaymentStatus} = {responseParametrs[1]}{Environment.NewLine}" +
                                $"{Resource.AmountChargedAutomaticallyBeforeCancellation} = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"{Resource.AmountReturnedByTheMachine} = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                $"{Resource.AmountItroducedManually} = {responseParametrs[4].FromPenniStringToDecimal()}", false);
#pragma warning restore RCS1043 // Source code does not fit within specified boundaries.
                        }
                        else if (responseParametrs[1].Contains("ER:"))
                        {
                            // An error with all three amounts at zero means no money moved, so the
                            // payment fails and the cashier is asked to check the connection.
                            if (responseParametrs[2].FromPenniStringToDecimal() == 0 && responseParametrs[3].FromPenniStringToDecimal() == 0 && responseParametrs[4].FromPenniStringToDecimal() == 0)
                            {
                                PluginContext.Log.Error(
                                    $"{Resource.CheckConnection}{Environment.NewLine}" +
                                    $"Payment status = {responseParametrs[1]}{Environment.NewLine}" +
                                    $"Amount charged automatically  = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"Amount returned by the machine = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"Amount introduced manually = {responseParametrs[4].FromPenniStringToDecimal()}");
#pragma warning disable RCS1043 // Source code does not fit within specified boundaries.
                                throw new PaymentActionFailedException(Resource.CheckConnection ?? "", false);
#pragma warning restore RCS1043 // Source code does not fit within specified boundaries.
                            }
                            else
                            {
                                PluginContext.Log.Warn(
                                    $"Payment status = {responseParametrs[1]}{Environment.NewLine}" +
                                    $"Amount charged automatically  = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"Amount returned by the machine = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"Amount introduced manually = {responseParametrs[4].FromPenniStringToDecimal()}");
                                // An error after money has moved is treated as paid: a receipt is
                                // printed and the popup shows what was not dispensed.
                                result = true;

                                PrintHelper.PrintCashlogySuccess(chequeSum, responseParametrs);
                                // The not-dispensed figure is inserted minus cheque minus
                                // dispensed. For example, inserted 20, cheque 12 and dispensed 5
                                // give 3.
                                vm.ShowOkPopup(
                                    Resource.CashlogyWarning, Resource.PaymentExecutedText +
                                    $"{Environment.NewLine}" +
                                    $"{Resource.AmountToPayText} {chequeSum}" +
                                    $"{Environment.NewLine}" +
                                    $"{Resource.InsertedAmountText} = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"{Resource.DispensedAmountText} = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"{Resource.NotDispensedAmountText} = {responseParametrs[2].FromPenniStringToDecimal() - chequeSum - responseParametrs[3].FromPenniStringToDecimal()}");
                            }
                        }
                        else
                            throw new PaymentActionFailedException($"{Resource.PaymentStatus} = {responseParametrs[1]}", false);
                        break;
                }
            }

            // result stays false only for a reply too short to check. Every complete reply either
            // returns true or throws.
            return result;
        }

#region сервисные методы

        /// <summary>
        /// Opens the machine's back office session and logs the totals it reports. Any error,
        /// including an empty reply, is logged by the outer catch and swallowed, so callers never
        /// see a failure.
        /// </summary>
        internal static void BackOffice()
        {
            PluginContext.Log.Info(System.Reflection.MethodBase.GetCurrentMethod().Name ?? "");
            try
            {
                // Without a connected socket nothing is sent.
                if (Sender != null && Sender.Connected)
                {
                    try
                    {
                        string message = "#G#1#1#1#1#1#1#1#1#1#1#1#1#1#1#1#";

                        bool IsServiceMessageReceived = false;
                        string response = "";
                        while (!IsServiceMessageReceived)
                        {
                            // As in ProcessPayment, the request is sent only on the first pass;
                            // later passes only receive and append.
                            string part = SendMessage(response.Length == 0 ? message : "");
                            response = part.Length == 0 ? part : response + part;

                            // An empty read clears the gathered reply and throws, so the loop
                            // cannot spin on a closed connection.
                            if (string.IsNullOrEmpty(response))
                            {
                                PluginContext.Log.Error("Empty response received from Cashlogy");
                                throw new DeviceException(Resource.EmptyResponse);
                            }

                            string[] responseParametrs = response.Split('#');

                            // At least 9 fields are required, since index 7 is read. A shorter
                            // reply is the start of one still arriving, and the rest is read.
                            if (responseParametrs.Length > 8)
                            {
                                PluginContext.Log.Info(
                                    $"Response status = {responseParametrs[1]}{Environment.NewLine}" +
                                    $"Total money that the device has before entering the back office screen = {responseParametrs[2].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"Total money that the device has on exiting the back office screen = {responseParametrs[3].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"Amount inserted while it was working in any function in back office screen = {responseParametrs[4].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"Amount that went out while it was working in any function in back office = {responseParametrs[5].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"Amount has not been paid during a “give change” operation = {responseParametrs[6].FromPenniStringToDecimal()}{Environment.NewLine}" +
                                    $"Total amount consolidated in the option “Troubleshooting” – “Resolve accounting mismatch” = {responseParametrs[7].FromPenniStringToDecimal()}");
                                IsServiceMessageReceived = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{MethodBase.GetCurrentMethod().Name}: ", ex);
            }

        }
#endregion
#region методы взаимодействия

        /// <summary>
        /// Reconnects using the address and port read by the static constructor, and does nothing
        /// if the socket is still connected.
        /// </summary>
        internal static void Start()
        {
            Start(IP_Addr, Port);
        }

        private static void Start(IPAddress ipAddr, int port)
        {
            PluginContext.Log.Info($"{System.Reflection.MethodBase.GetCurrentMethod().Name} :: IPAddress = {ipAddr}, Port = {port}");

            try
            {
                // The endpoint is built before the socket check, so a port out of range throws
                // ArgumentOutOfRangeException straight into the outer catch.
                IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, port);
                // An existing but disconnected socket is reused; after failures DisposeSender has
                // set it to null, so a fresh one is created.
                if (Sender == null)
                {
                    Sender = new Socket(ipAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                }

                if (!Sender.Connected)
                {
                    try
                    {
                        while (true)
                        {
                            // After a refused init the socket is still connected; only the init is sent again.
                            if (!Sender.Connected)
                                Sender.Connect(ipEndPoint);

                            PluginContext.Log.Info($"Socket connected to -> {Sender.RemoteEndPoint}");
                            string response = SendMessage("#I#");
                            string[] responseParameters = response.Split('#');

                            // The status is at index 1 after the leading '#'; for example, a reply
                            // starting "#0#" means the init was accepted.
                            if (responseParameters.Length != 0 && responseParameters[1] == "0")
                            {
                                PluginContext.Log.Info("Connection with Cashlogy successfully completed");
                                PluginContext.Operations.AddNotificationMessage(Resource.ConnectionSuccessfullyText, "CashlogyPlugin");
                                break;
                            }
                            else
                            {
                                PluginContext.Log.Warn($"Error from Cashlogy -> {response}. Recconnect in {ReconnectTimeout / 1000} seconds.");
                                PluginContext.Operations.AddErrorMessage(Resource.ConnectionFaildText, "CashlogyPlugin");
                                Thread.Sleep(ReconnectTimeout);
                            }
                        }
                    }
                    catch (ArgumentNullException ane)
                    {
                        PluginContext.Log.Error($"ArgumentNullException : {ane}");
                        PluginContext.Operations.AddErrorMessage(Resource.ConnectionFaildText, "CashlogyPlugin");
                        DisposeSender();
                        throw;
                    }
                    catch (SocketException se)
                    {
                        //10056 - ошибка, если сокет уже был подключен
                        PluginContext.Log.Warn($"SocketException : {se}");

                        // SocketError.IsConnected is ignored and the socket is kept. Any other
                        // socket error releases the socket and is rethrown.
                        if (se.SocketErrorCode != SocketError.IsConnected)
                        {
                            PluginContext.Log.Error($"ArgumentNullException : {se}");
                            PluginContext.Operations.AddErrorMessage(Resource.ConnectionFaildText, "CashlogyPlugin");
                            DisposeSender();
                            throw se;
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error($"Unexpected exception : {e}");
                        PluginContext.Operations.AddErrorMessage(Resource.ConnectionFaildText, "CashlogyPlugin");
                        throw e;
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure that leaves the inner block is logged again here, including those
                // already logged there. It is also shown to the user, and the socket is released
                // before the exception is rethrown.
                PluginContext.Log.Error($"{e}");
                PluginContext.Operations.AddErrorMessage(Resource.ConnectionFaildText, "CashlogyPlugin");
                DisposeSender();
                throw e;
            }
        }

        internal static void Stop()
        {
            PluginContext.Log.Info(System.Reflection.MethodBase.GetCurrentMethod().Name);
            StopSocket();
        }

        /// <summary>
        /// Sends E until the machine acknowledges with status 0, then releases the socket. Errors
        /// are logged and the socket is released too, so Stop never throws.
        /// </summary>
        private static void StopSocket()
        {
            PluginContext.Log.Info(System.Reflection.MethodBase.GetCurrentMethod().Name);

            try
            {
                if (Sender != null && Sender.Connected)
                {
                    string[] responseArray;
                    // E is repeated until status 0. An empty reply splits into a single field, so
                    // reading index 1 throws, and the catch below then releases the socket.
                    do
                    {
                        string response = SendMessage("#E#");
                        responseArray = response.Split('#');
                    } while (responseArray.Length == 0 || responseArray[1] != "0");

                    DisposeSender();
                    PluginContext.Log.Info("Connection with Cashlogy stopped");
                    PluginContext.Operations.AddNotificationMessage(Resource.ConnectionStoppedText, "CashlogyPlugin");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Unexpected exception : {e}");
                DisposeSender();
            }

        }

        /// <summary>
        /// Order matters: shutdown first (a socket that never connected has nothing to shut down),
        /// then close and dispose, then null so that the next Start creates a fresh socket.
        /// </summary>
        private static void DisposeSender()
        {
            if (Sender != null && Sender.Connected)
                Sender.Shutdown(SocketShutdown.Both);
            Sender?.Close();
            Sender?.Dispose();
            Sender = null;
        }

        /// <summary>
        /// One send and one receive; an empty text sends nothing and only receives. Replies are capped
        /// at 1024 bytes and whatever a single Receive returns is returned. A zero-byte read, for
        /// example when the peer closes, gives an empty string.
        /// </summary>
        private static string SendMessage(string messageSendText)
        {
            PluginContext.Log.Info(System.Reflection.MethodBase.GetCurrentMethod().Name ?? "");

            byte[] receiveBuffer = new byte[1024];

            PluginContext.Log.InfoFormat("Message to Cashlogy -> {0}", messageSendText);


            // Encoding.ASCII turns any character outside ASCII into '?' before it is sent.
            Sender.Send(Encoding.ASCII.GetBytes(messageSendText));

            // Receive blocks until data arrives or the peer closes. Any part of a reply beyond the
            // buffer is left for the next Receive.
            int count = Sender.Receive(receiveBuffer);

            string messageReceivedText = Encoding.ASCII.GetString(receiveBuffer, 0, count);
            PluginContext.Log.InfoFormat("Message from Cashlogy -> {0}", messageReceivedText);

            return messageReceivedText;
        }

#endregion
    }
}
