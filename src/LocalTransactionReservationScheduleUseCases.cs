/*
 * Exposes blocking and unblocking of reservation schedules, for a whole day or per facility and
 * schedule, as asynchronous operations that return "Success" or throw. Each method checks its ids
 * and request object, opens a FennetixDBTransaction, and creates a new
 * TransactionReservationScheduleListBL with the stored execution context. It hands that BL the
 * request and the transaction's SQLTrx. A normal return commits with EndTransaction. Any exception
 * triggers RollBack, after which validation errors pass through with their type and all other
 * errors are wrapped in a base Exception.
 */
using System;
using System.Threading.Tasks;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Transaction;
using System.Reflection;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Use cases implementation. Contains the steps to be executed when invoked from the client application.
    /// </summary>
    public class LocalTransactionReservationScheduleUseCases : ITransactionReservationScheduleUseCases
    {
        /// <summary>
        /// Readonly and set once in the constructor; every BL instance this class creates receives
        /// it.
        /// </summary>
        private readonly ExecutionContext executionContext;
        /// <summary>
        /// One static logger is shared by all instances. It is tagged with this class, because the
        /// static initializer's declaring type is the class itself.
        /// </summary>
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Local Transaction Reservation Schedule Use Cases implementation. Contains the steps to be executed when invoked from the client application.
        /// </summary>
        /// <param name="executionContext"></param>
        public LocalTransactionReservationScheduleUseCases(Meldavel.Core.Utilities.ExecutionContext executionContext)
        {
            // No null check is made; the context is stored exactly as given.
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Block the Day
        /// </summary>
        /// <param name="blockReservationDayRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> BlockDay(BlockReservationDayRequestDTO blockReservationDayRequestDTO)
        {
            // Logged before the task is queued, so the entry appears even when the request later
            // fails validation.
            log.LogMethodEntry(blockReservationDayRequestDTO);
            // The body runs on a task created by StartNew. Exceptions thrown there are captured in
            // the task and resurface at this await.
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // A null request is rejected before any transaction exists. It skips the inner
                    // catches and is logged and rethrown by the outer catch.
                    if (blockReservationDayRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("blockReservationDayRequestDTO is empty");
                    }
                    // The using block disposes the transaction on every exit path, including the
                    // rethrows below.
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            // Built fresh for each call, so no BL state is carried from one
                            // operation to the next.
                            TransactionReservationScheduleListBL blockReservationDayBL = new TransactionReservationScheduleListBL(executionContext);
                            blockReservationDayBL.BlockDay(blockReservationDayRequestDTO, fennetixDBTrx.SQLTrx);
                            // Commits only when the BL call returned without throwing; any
                            // exception jumps past this line to a rollback.
                            fennetixDBTrx.EndTransaction();
                        }
                        catch (ValidationException validationException)
                        {
                            // Rolls back, logs, and rethrows the same ValidationException object
                            // so its type survives to the caller.
                            fennetixDBTrx.RollBack();
                            log.Error(validationException);
                            throw validationException;
                        }
                        catch (Exception exception)
                        {
                            // All other exceptions are rolled back before they are logged and
                            // wrapped.
                            fennetixDBTrx.RollBack();
                            log.Error(exception);
                            log.LogMethodExit(null, "Throwing Exception : " + exception.Message);
                            // The wrapper has the base Exception type, carries the same message,
                            // and keeps the original as InnerException.
                            throw new Exception(exception.Message, exception);
                        }
                    }
                    // Only reached after the commit; any failure leaves result empty and is never
                    // returned.
                    result = "Success";
                }
                catch (Exception exception)
                {
                    // Exceptions rethrown from inside the transaction are logged here a second
                    // time, then the bare throw passes them on unchanged.
                    log.Error(exception);
                    throw;
                }
                // Only successful runs get here, so the returned value is always "Success".
                log.LogMethodExit(result);
                return result;
            });
        }

        /// <summary>
        /// Block the Day for facility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="blockReservationDayRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> BlockDayForFacility(int facilityId, BlockReservationDayRequestDTO blockReservationDayRequestDTO)
        {
            log.LogMethodEntry(blockReservationDayRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // Only negative ids fail. A facilityId of 0 passes this check, while -1 throws
                    // before the null-request check is reached.
                    if (facilityId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("facilityId value is not provided");
                    }
                    if (blockReservationDayRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("blockReservationDayRequestDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            // Although the variable is named for day blocking, it is the same list
                            // BL used by every operation in this class.
                            TransactionReservationScheduleListBL blockReservationDayBL = new TransactionReservationScheduleListBL(executionContext);
                            blockReservationDayBL.BlockDayForFacility(facilityId, blockReservationDayRequestDTO, fennetixDBTrx.SQLTrx);
                            fennetixDBTrx.EndTransaction();
                        }
                        catch (ValidationException validationException)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(validationException);
                            throw validationException;
                        }
                        catch (Exception exception)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(exception);
                            log.LogMethodExit(null, "Throwing Exception : " + exception.Message);
                            throw new Exception(exception.Message, exception);
                        }
                    }
                    result = "Success";
                }
                catch (Exception exception)
                {
                    log.Error(exception);
                    throw;
                }
                log.LogMethodExit(result);
                return result;
            });
        }

        /// <summary>
        /// Block the  Schedules for facility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="scheduleId"></param>
        /// <param name="blockReservationSchedulesRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> BlockSchedulesForFacility(int facilityId, int scheduleId, BlockReservationSchedulesRequestDTO blockReservationSchedulesRequestDTO)
        {
            log.LogMethodEntry(blockReservationSchedulesRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // The checks run in a fixed order. For (3, -1, dto) the message concerns
                    // scheduleId, while for (-1, -1, null) it concerns facilityId; neither case
                    // starts a transaction.
                    if (facilityId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("facilityId value is not provided");
                    }
                    if (scheduleId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("scheduleId value is not provided");
                    }
                    if (blockReservationSchedulesRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("blockReservationSchedulesRequestDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            TransactionReservationScheduleListBL blockReservationDayBL = new TransactionReservationScheduleListBL(executionContext);
                            // The facility id, schedule id, request and open SQLTrx all go to one
                            // BL call, which the next line commits.
                            blockReservationDayBL.BlockSchedulesForFacility(facilityId, scheduleId, blockReservationSchedulesRequestDTO,
                                fennetixDBTrx.SQLTrx);
                            fennetixDBTrx.EndTransaction();
                        }
                        catch (ValidationException validationException)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(validationException);
                            throw validationException;
                        }
                        catch (Exception exception)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(exception);
                            log.LogMethodExit(null, "Throwing Exception : " + exception.Message);
                            throw new Exception(exception.Message, exception);
                        }
                    }
                    // A fixed result; no detail from the BL is returned.
                    result = "Success";
                }
                catch (Exception exception)
                {
                    log.Error(exception);
                    throw;
                }
                log.LogMethodExit(result);
                return result;
            });
        }

        /// <summary>
        /// Unblock the Day
        /// </summary>
        /// <param name="unblockReservationDayRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> UnblockDay(UnblockReservationDayRequestDTO unblockReservationDayRequestDTO)
        {
            log.LogMethodEntry(unblockReservationDayRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // Null is the only input this method rejects; there are no ids to range-check.
                    if (unblockReservationDayRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("unblockReservationDayRequestDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            // A fresh BL is created inside the open transaction for this unblock.
                            TransactionReservationScheduleListBL unblockReservationDayBL = new TransactionReservationScheduleListBL(executionContext);
                            unblockReservationDayBL.UnblockDay(unblockReservationDayRequestDTO, fennetixDBTrx.SQLTrx);
                            fennetixDBTrx.EndTransaction();
                        }
                        catch (ValidationException validationException)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(validationException);
                            throw validationException;
                        }
                        catch (Exception exception)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(exception);
                            log.LogMethodExit(null, "Throwing Exception : " + exception.Message);
                            throw new Exception(exception.Message, exception);
                        }
                    }
                    result = "Success";
                }
                catch (Exception exception)
                {
                    log.Error(exception);
                    throw;
                }
                log.LogMethodExit(result);
                return result;
            });

        }

        /// <summary>
        /// Unblock the Day For Facility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="unBlockReservationDayRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> UnblockDayForFacility(int facilityId, UnblockReservationDayRequestDTO unBlockReservationDayRequestDTO)
        {
            log.LogMethodEntry(unBlockReservationDayRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // Zero is accepted as a facility id; only values of -1 and below throw.
                    if (facilityId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("facilityId value is not provided");
                    }
                    if (unBlockReservationDayRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("unBlockReservationDayRequestDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            TransactionReservationScheduleListBL unblockReservationDayBL = new TransactionReservationScheduleListBL(executionContext);
                            // Delegates to the BL's UnblockForFacility; this method's name
                            // includes Day, while the BL method's does not.
                            unblockReservationDayBL.UnblockForFacility(facilityId, unBlockReservationDayRequestDTO, fennetixDBTrx.SQLTrx);
                            fennetixDBTrx.EndTransaction();
                        }
                        catch (ValidationException validationException)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(validationException);
                            throw validationException;
                        }
                        catch (Exception exception)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(exception);
                            log.LogMethodExit(null, "Throwing Exception : " + exception.Message);
                            throw new Exception(exception.Message, exception);
                        }
                    }
                    result = "Success";
                }
                catch (Exception exception)
                {
                    log.Error(exception);
                    throw;
                }
                log.LogMethodExit(result);
                return result;
            });

        }

        /// <summary>
        /// Unblock the Schedules for facility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="scheduleId"></param>
        /// <param name="unBlockReservationSchedulesRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> UnblockSchedulesForFacility(int facilityId, int scheduleId, UnblockReservationSchedulesRequestDTO unBlockReservationSchedulesRequestDTO)
        {
            log.LogMethodEntry(unBlockReservationSchedulesRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    if (facilityId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("facilityId value is not provided");
                    }
                    // Checked after facilityId and before the request, so with several bad inputs
                    // the earliest check decides the message.
                    if (scheduleId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("scheduleId value is not provided");
                    }
                    if (unBlockReservationSchedulesRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("unBlockReservationSchedulesRequestDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            TransactionReservationScheduleListBL unblockReservationDayBL = new TransactionReservationScheduleListBL(executionContext);
                            // Runs inside the transaction that the catches below roll back on
                            // failure.
                            unblockReservationDayBL.UnblockSchedulesForFacility(facilityId, scheduleId, unBlockReservationSchedulesRequestDTO, fennetixDBTrx.SQLTrx);
                            fennetixDBTrx.EndTransaction();
                        }
                        catch (ValidationException validationException)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(validationException);
                            throw validationException;
                        }
                        catch (Exception exception)
                        {
                            fennetixDBTrx.RollBack();
                            log.Error(exception);
                            log.LogMethodExit(null, "Throwing Exception : " + exception.Message);
                            throw new Exception(exception.Message, exception);
                        }
                    }
                    // Set only after the commit succeeds.
                    result = "Success";
                }
                catch (Exception exception)
                {
                    // This outer handler sees every failure, whether it is a validation error
                    // raised before the transaction or an exception rethrown from within it.
                    log.Error(exception);
                    throw;
                }
                log.LogMethodExit(result);
                return result;
            });

        }
    }
}
