// Stands in for the cash machine, a device that is not rebuilt. It listens on 127.0.0.1 and answers
// each '#'-framed ASCII command with one reply in the shape the plug-in reads. A charge is worked out
// from what its caller says the customer does at the machine and from the cash it holds for change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CashMachineStandIn
{
    public sealed class CashMachine : IDisposable
    {
        private enum Customer { Pays, Cancels, Fault }

        private TcpListener listener;
        private readonly List<string> commands = new List<string>();
        private (Customer Does, int Inserted, int Manual)? nextCustomer;
        private int notPaidOut;
        private bool busyAtNextInit;
        private bool splitNextReply;

        /// <param name="port">The port to listen on; 0 takes a free one.</param>
        public CashMachine(int port)
        {
            Port = port;
            SwitchOn();
        }

        /// <summary>Listens, as at the start and again after Dispose switched the machine off.</summary>
        public void SwitchOn()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var current = listener;
            new Thread(() => Serve(current)) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        /// <summary>Pennies the machine holds to pay change from.</summary>
        public int Cash { get; set; }

        /// <summary>Below this many pennies of cash a charge answers with a low-level warning.</summary>
        public int LowLevel { get; set; }

        /// <summary>Every command received, in order.</summary>
        public IReadOnlyList<string> Commands
        {
            get { lock (commands) return commands.ToList(); }
        }

        /// <summary>At the next charge the customer inserts this much, and the cashier enters a part manually.
        /// Without a call the customer inserts the amount asked.</summary>
        public void CustomerPays(int inserted, int manual = 0) => nextCustomer = (Customer.Pays, inserted, manual);

        /// <summary>At the next charge the customer inserts this much, then cancels.</summary>
        public void CustomerCancels(int inserted) => nextCustomer = (Customer.Cancels, inserted, 0);

        /// <summary>The next charge fails in the machine before any money moves.</summary>
        public void FaultAtNextCharge() => nextCustomer = (Customer.Fault, 0, 0);

        /// <summary>The next session start is refused while the machine is busy.</summary>
        public void BusyAtNextInit() => busyAtNextInit = true;

        /// <summary>The next reply reaches the plug-in in two parts, the second a moment later.</summary>
        public void SplitNextReply() => splitNextReply = true;

        public void Dispose() => listener.Stop();

        private void Serve(TcpListener listener)
        {
            var buffer = new byte[1024];
            while (true)
            {
                Socket client;
                try
                {
                    client = listener.AcceptSocket();
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                    return; // stopped
                }

                using (client)
                {
                    try
                    {
                        int count;
                        while ((count = client.Receive(buffer)) > 0)
                        {
                            var command = Encoding.ASCII.GetString(buffer, 0, count);
                            lock (commands) commands.Add(command);
                            var answer = Answer(command.Split('#'));
                            if (splitNextReply)
                            {
                                splitNextReply = false;
                                client.Send(Encoding.ASCII.GetBytes(answer.Substring(0, answer.Length / 2)));
                                Thread.Sleep(200);
                                answer = answer.Substring(answer.Length / 2);
                            }
                            client.Send(Encoding.ASCII.GetBytes(answer));
                        }
                    }
                    catch (SocketException)
                    {
                        // the plug-in dropped the connection; wait for the next one
                    }
                }
            }
        }

        private string Answer(string[] fields)
        {
            switch (fields[1])
            {
                case "I" when busyAtNextInit:
                    busyAtNextInit = false;
                    return "#ER:BUSY#";
                case "I":
                case "E":
                    return "#0#";
                case "C":
                    return Charge(int.Parse(fields[4]));
                case "G":
                    // status, cash before and after the back office screen, inserted and paid out there,
                    // change not paid out so far, accounting mismatch consolidated
                    return $"#0#{Cash}#{Cash}#0#0#{notPaidOut}#0#";
                default:
                    return "#ER:COMMAND#";
            }
        }

        /// <summary>Reply: status, inserted, dispensed, entered manually, change not paid out; in pennies.</summary>
        private string Charge(int amount)
        {
            var (does, inserted, manual) = nextCustomer ?? (Customer.Pays, amount, 0);
            nextCustomer = null;
            if (does == Customer.Fault)
                return "#ER:DEVICE#0#0#0#0#";
            if (does == Customer.Cancels)
                return $"#WR:CANCEL#{inserted}#{inserted}#0#0#";

            var change = Math.Max(0, inserted + manual - amount);
            var dispensed = Math.Min(change, Cash);
            Cash += inserted - dispensed;
            notPaidOut += change - dispensed;
            var status = dispensed < change ? "ER:CHANGE" : Cash < LowLevel ? "WR:LEVEL" : "0";
            return $"#{status}#{inserted}#{dispensed}#{manual}#{change - dispensed}#";
        }
    }
}
