using Resto.Front.Api.CashlogyPlugin.Resources;
using Resto.Front.Api.CashlogyPlugin.Helpers;
using Resto.Front.Api.CashmaticPaymentPlugin.Helpers;
using System;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.OperationContexts;
using System.Reactive.Linq;

namespace Resto.Front.Api.CashlogyPlugin.Cashlogy
{
    /// <summary>
    /// Pre-check hook for the till: cash lines found on the payment screen are sent to the cash
    /// machine before the receipt is printed, and a failure or cancellation there surfaces as an
    /// exception that stops the cheque.
    /// </summary>
    class CashlogyProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => true;

        /// <summary>
        /// Process-wide state shared by every till task. Payments mirrors the latest payment
        /// screen; OldPayments collects cash items already sent to the machine, so the same item is
        /// not charged twice.
        /// </summary>
        private static class StateModel
        {
            /// <summary>
            /// Replaced as a whole on each payment screen update, not edited in place, so
            /// GetSumToProcess always sees the most recent snapshot.
            /// </summary>
            public static List<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
            /// <summary>
            /// Grows with every item charged and is cleared only when BeforeDoCheckAction fails or
            /// is cancelled; after a successful charge the items stay here.
            /// </summary>
            public static List<IPaymentItem> OldPayments { get; set; } = new List<IPaymentItem>();
            /// <summary>
            /// The last cheque the machine charged, so that a retry of it is not charged again.
            /// </summary>
            public static Guid? ChargedChequeId { get; set; }
        }

        /// <summary>
        /// Subscription target for payment screen updates. It must run before BeforeDoCheckAction,
        /// otherwise the cash difference is computed from a stale list.
        /// </summary>
        public static void PaymentScreenUpdated((IPaymentScreenUpdatedContext PaymentScreenContext, IViewManager ViewManager) screenUpdate)
        {
            StateModel.Payments = screenUpdate.PaymentScreenContext.Payments.ToList();
        }

        #region IChequeTaskProcessor
        /// <summary>
        /// Пердобработка задачи на проведение
        /// </summary>
        /// <param name="chequeTask">Задача на проведение</param>
        /// <param name="device">Фискальный регистратор</param>
        /// <param name="chequeExtensions">Расширение фискальника для проведения данной задачи</param>
        /// <param name="viewManager">Сервис диалогов</param>
        /// <returns>результат обработки задания задачи на проведение</returns>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {

            PluginContext.Log.Info($"{System.Reflection.MethodBase.GetCurrentMethod().Name} start");
            // An inactive plugin returns an empty result so the cheque is printed without touching
            // the machine.
            if (!CashlogyPlugin.IsActive)
            {
                PluginContext.Log.Info($"Skip DoCheckAction operation. Plugin is inactive");
                return new BeforeDoCheckActionResult();
            }


            // Refunds, product refunds and fast payment type replacement are let through
            // unchanged; nothing is paid out by the machine for them.
            if (chequeTask.IsRefund || chequeTask.IsProductRefund)
            {
                PluginContext.Log.Warn($"Refund operation isn't implemented");
                return new BeforeDoCheckActionResult();
            }

            if (chequeTask.IsPaymentTypeFastReplacement)
            {
                PluginContext.Log.Warn($"Payment type replacement operation isn't implemented");
                return new BeforeDoCheckActionResult();
            }

            try
            {
                PluginContext.Log.Info($"OrderId: {chequeTask.OrderId}, OrderNumber: {chequeTask.OrderNumber}");

                decimal sumToProcess = GetSumToProcess(chequeTask);
                // Zero means there is no new cash to collect, for example a card-only cheque or
                // cash already charged, so the machine is not called.
                if (sumToProcess == 0)
                {
                    PluginContext.Log.Warn($"{System.Reflection.MethodBase.GetCurrentMethod().Name} end. Sum is {sumToProcess}.");
                    return new BeforeDoCheckActionResult();
                }

                // Blocks until the machine answers with a final status. A cancel or error comes
                // back as an exception that is handled below.
                CashlogySender.ProcessPayment(chequeTask.Id.Value, sumToProcess, PluginHelpers.GetTillNum(device) , viewManager);
                StateModel.ChargedChequeId = chequeTask.Id;

                PluginContext.Log.Info($"{System.Reflection.MethodBase.GetCurrentMethod().Name} end");
                return new BeforeDoCheckActionResult();
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                StateModel.OldPayments.Clear();
                throw ex;
            }
            catch (PaymentActionCancelledException ex)
            {
                PluginContext.Log.Info(ex.ToString());
                StateModel.OldPayments.Clear();
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                StateModel.OldPayments.Clear();
                throw ex;
            }
        }
        /// <summary>
        /// Cash to charge = cash payment items on the screen that are not yet in OldPayments.
        /// Example: screen has cash 10 and cash 5, OldPayments already holds the 10, so 5 is
        /// charged and the 5 item is recorded.
        /// </summary>
        internal static decimal GetSumToProcess(ChequeTask chequeTask)
        {
            PluginContext.Log.Info($"{System.Reflection.MethodBase.GetCurrentMethod().Name} start");

            decimal sumToProcess = 0;

            // Except compares items by the payment item's own equality. Items that are considered
            // equal are treated as already charged.
            var diff = StateModel.Payments.Except(StateModel.OldPayments).Where(p => p.Type.Kind == PaymentTypeKind.Cash);

            sumToProcess = diff.Sum(i => i.Sum);
            // Items are recorded as charged before the machine has answered; BeforeDoCheckAction
            // clears the list if the charge then fails.
            StateModel.OldPayments.AddRange(diff);

            //костыль для экспресс-схемы
            if (sumToProcess == 0 && chequeTask.CashPayment > 0 && chequeTask.CashPayments.Count > 0 && chequeTask.Id != StateModel.ChargedChequeId)
            {
                sumToProcess = chequeTask.CashPayments.Sum(i => i.Sum);
            }

            PluginContext.Log.Info($"Sum to process: {sumToProcess}");

            PluginContext.Log.Info($"{System.Reflection.MethodBase.GetCurrentMethod().Name} end");
            return sumToProcess;
        }

        /// <summary>
        /// Постобработка задачи на проведение
        /// </summary>
        /// <param name="chequeTask">Задача</param>
        /// <param name="result">Результат проведения</param>
        /// <param name="device">Фискальник с помощью которого проводилась задача</param>
        /// <param name="viewManager">Сервис диалогов</param>
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Инфо о том что состоялось открытие смены, автоматическое или принудительное с помощью метода OpenSession() фискальника, устаревший метод
        /// </summary>
        /// <param name="device">Интерфейс фискального регистратора</param>
        /// <param name="result">Result метода OpenSession()</param>
        /// <param name="viewManager">Менеджер диалогований</param>
        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Инфо о том что состоялось внесение в ф/р, устаревший метод
        /// </summary>
        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Инфо о том что состоялась выплата из ф/р, устаревший метод
        /// </summary>
        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Инфо о том что состоялась операция X-отчета
        /// </summary>
        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Инфо о том что состоялась операция Z-отчета
        /// </summary>
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Обработка события о том что будет осуществлена попытка открыть смену, это может быть как открытие автоматическое, так и принудительное,
        /// если это необходимо,то необходимо кинуть ошибку SkipDoCheckException со структурой OpenSessionResult,
        /// которая применится как результат метода DoCheck() данного фискальника (устаревший метод)
        /// </summary>
        /// <param name="device">Интерфейс фискального регистратора</param>
        /// <param name="authUser">Пользователь, под которым осуществляется вход. В некоторых случаях, принудительного открытия может быть NULL</param>
        /// <param name="viewManager">Менеджер диалогований</param>
        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Обработка события о том что будет осуществлено внесение в фискальный регистратор, устаревший метод
        /// Если это необходимо для выполнения данной операции то можно кинуть ошибку SkipDoCheckException со структурой 
        /// PayInResult которая применится как результат работы метода PayIn(), может быть полезным не только при дополнительной обработке 
        /// перед попыткой внести,но и позволит пропустить прямое взаимодействие с устройством,например,сделать обработку проведения фискального 
        /// чека с платежом Гостевыми баллами,для этого необходимо кинуть SkipDoCheckException(new PayInResult())
        /// </summary>
        /// <param name="device">Интерфейс фискального регистратора</param>
        /// <param name="sumToPayIn">Сумма,которая будет внесена</param>
        /// <param name="isCloseSession">Флаг осуществляется ли внесение в рамках процесса Закрытия смены</param>
        /// <param name="cashier">Пользователь, которй инициаллизировал внесение. Важно: Это свойство может обнуляться в дальнейшем выполнении 
        /// метода PayIn, в целях оптимизации скорости выполнения данного метода</param>
        /// <param name="viewManager">Менеджер диалогований</param>
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Обработка события о том что будет осуществлена выплата из фискального регистратора, устаревший метод
        /// Если это необходимо для выполнения данной операции то можно кинуть ошибку SkipDoCheckException со структурой
        /// PayOutResult которая применится как результат работы метода PayOut(), может быть полезным не только при 
        /// дополнительной обработке перед попыткой снятия,но и позволит пропустить прямое взаимодействие с устройством,
        /// например,сделать обработку проведения фискального чека с платежом Гостевыми баллами,для этого необходимо кинуть 
        /// SkipDoCheckException(new PayInResult())
        /// </summary>
        /// <param name="device">Интерфейс фискального регистратора</param>
        /// <param name="availableSum">Доступная для выплаты сумма, обычно это сумма денег в ящике</param>
        /// <param name="sumToPayOut">Сумма которая будет выплачена</param>
        /// <param name="isCloseSession">Флаг осуществляется ли выплата в рамках процесса Закрытия смены</param>
        /// <param name="cashier">Пользователь, который инициаллизировал закрытие смены. Важно: Это свойство может обнуляться в дальнейшем
        /// выполнении метода PayOut,в целях оптимизации скорости выполнения данного метода</param>
        /// <param name="viewManager">Менеджер диалогований</param>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Обработка события о том что будет выполнен X-отчет
        /// Если это необходимо для выполнения данной операции то можно кинуть ошибку SkipDoCheckException со структурой XReportResult
        /// которая применится как результат работы метода XReport(), может быть полезным не только при дополнительной обработке перед
        /// попыткойвыполнения X-отчета,но и позволит пропустить прямое взаимодействие с устройством,например,сделать обработку выполнения
        /// X-отчета при задании наличной суммы гисто,для этого необходимо кинуть SkipDoCheckException(new XReportResult())
        /// </summary>
        /// <param name="device">Интерфейс фискального регистратора</param>
        /// <param name="authUser">Пользователь, который вызвал выполнение X- отчета</param>
        /// <param name="viewManager">Менеджер диалогований</param>
        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Обработка события о том что будет выполнен Z-отчет
        /// Если это необходимо для выполнения данной операции то можно кинуть ошибку SkipDoCheckException со структурой 
        /// ZReportResult которая применится как результат работы метода ZReport(), может быть полезным не только при 
        /// дополнительной обработке перед попыткой выполнения Z-отчета,но и позволит пропустить прямое взаимодействие
        /// с устройством,например,сделать обработку выполнения Z-отчета при задании наличной суммы гисто,для этого 
        /// необходимо кинуть SkipDoCheckException(new ZReportResult())
        /// </summary>
        /// <param name="device">Интерфейс фискального регистратора</param>
        /// <param name="cashRest">Остаток наличных (гисто), указанный кассиром</param>
        /// <param name="authUser">Пользователь, который вызвал выполнение Z-отчета</param>
        /// <param name="viewManager">Менеджер диалогований</param>
        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }
        #endregion
    }
}
