/*
 * Exposes day-level and schedule-level blocking, unblocking and moving of attraction schedules as
 * asynchronous operations that return the string "Success" or throw. Each public method follows
 * the same path. It validates its ids and request object, opens a FennetixDBTransaction, and
 * builds a fresh DayAttractionScheduleListBL from the shared execution context. It then passes the
 * request and the transaction's SQLTrx to the matching BL method and commits with EndTransaction.
 * Any exception raised inside the transaction triggers RollBack before it leaves the method. The
 * work runs in a task started by Task.Factory.StartNew, so the database calls do not run on the
 * caller's thread.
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
    public class LocalDayAttractionScheduleUseCases : IDayAttractionScheduleUseCases
    {
        /// <summary>
        /// Readonly, so it is fixed at construction. It is handed to every
        /// DayAttractionScheduleListBL this instance creates, so all operations of one instance run
        /// under the same context.
        /// </summary>
        private readonly ExecutionContext executionContext;
        /// <summary>
        /// Static, so one logger is shared by all instances. In a static field initializer
        /// GetCurrentMethod returns the type's static constructor, whose DeclaringType is this
        /// class, so log entries are tagged with this class.
        /// </summary>
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Local Day Attraction Schedule Use Cases implementation. Contains the steps to be executed when invoked from the client application.
        /// </summary>
        /// <param name="executionContext"></param>
        public LocalDayAttractionScheduleUseCases(Meldavel.Core.Utilities.ExecutionContext executionContext)
        {
            // The constructor makes no null check. Whatever context is passed in is stored as is
            // and later handed to each BL constructor.
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Block the Day
        /// </summary>
        /// <param name="blockAttractionDayRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> BlockDay(BlockAttractionDayRequestDTO blockAttractionDayRequestDTO)
        {
            // Entry is logged before the task starts, so the request is recorded even when
            // validation later fails inside the task.
            log.LogMethodEntry(blockAttractionDayRequestDTO);
            // StartNew queues the lambda on the default scheduler and the await unwraps its
            // string. An exception thrown in the lambda is stored in the task and rethrown at this
            // await, so even the null-request ValidationException reaches the caller only through
            // the returned task.
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // Validation runs before the transaction is created. A null request therefore
                    // opens no database transaction and goes straight to the outer catch, which
                    // logs it and rethrows it unchanged.
                    if (blockAttractionDayRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("blockAttractionDayRequestDTO is empty");
                    }
                    // The using block disposes the transaction object on every exit: after a
                    // commit, after a rollback, or while an exception propagates.
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            // Begun before the BL is built so that the SQLTrx handed to it is the
                            // open transaction that EndTransaction commits or RollBack undoes.
                            fennetixDBTrx.BeginTransaction();
                            // A new BL object is built for each call with the stored context, so
                            // no BL instance is shared between operations.
                            DayAttractionScheduleListBL dayAttractionScheduleListBL = new DayAttractionScheduleListBL(executionContext);
                            dayAttractionScheduleListBL.BlockDay(blockAttractionDayRequestDTO, fennetixDBTrx.SQLTrx);
                            // Reached only if the BL call returned without throwing. An exception
                            // from the BL skips the commit and lands in one of the catches below.
                            fennetixDBTrx.EndTransaction();
                        }
                        catch (ValidationException validationException)
                        {
                            // Rolled back first, then rethrown as the same ValidationException
                            // object, so callers can still catch that type.
                            fennetixDBTrx.RollBack();
                            log.Error(validationException);
                            throw validationException;
                        }
                        catch (Exception exception)
                        {
                            // Any other exception is also rolled back before it is logged.
                            fennetixDBTrx.RollBack();
                            log.Error(exception);
                            log.LogMethodExit(null, "Throwing Exception : " + exception.Message);
                            // The wrapper copies the original message and holds the original as
                            // InnerException. Callers therefore see the base Exception type for
                            // every non-validation failure and must inspect InnerException for the
                            // real type.
                            throw new Exception(exception.Message, exception);
                        }
                    }
                    // Set only when the using block ends normally, which means after
                    // EndTransaction; any exception skips this line.
                    result = "Success";
                }
                catch (Exception exception)
                {
                    // Catches validation failures from the checks above as well as exceptions
                    // rethrown by the inner handlers. Those from inside the transaction are
                    // therefore logged a second time here before the bare throw passes them on.
                    log.Error(exception);
                    throw;
                }
                // The exit log and the return run only on success, so the method either returns
                // "Success" or throws; the empty initial value is never returned.
                log.LogMethodExit(result);
                return result;
            });
        }

        /// <summary>
        /// Block the Day for facility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="blockAttractionDayRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> BlockDayForFacility(int facilityId, BlockAttractionDayRequestDTO blockAttractionDayRequestDTO)
        {
            log.LogMethodEntry(blockAttractionDayRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // Only negative ids are rejected. A facilityId of -1 throws, while 0 passes
                    // and reaches the BL unchanged. This check comes before the null-request
                    // check, so a call with -1 and a null request reports the facility message.
                    if (facilityId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("facilityId value is not provided");
                    }
                    if (blockAttractionDayRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("blockAttractionDayRequestDTO is empty");
                    }
                    // Same transaction handling as BlockDay. Only the BL method differs, and here
                    // it receives the facility id ahead of the request.
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            DayAttractionScheduleListBL dayAttractionScheduleListBL = new DayAttractionScheduleListBL(executionContext);
                            // The facility id has passed the range check above; the BL also
                            // receives the request and the open SQLTrx.
                            dayAttractionScheduleListBL.BlockDayForFacility(facilityId, blockAttractionDayRequestDTO, fennetixDBTrx.SQLTrx);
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
                    // Like the other operations, success yields the fixed text "Success". No
                    // detail from the BL call is returned.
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
        /// <param name="blockAttractionSchedulesRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> BlockSchedulesForFacility(int facilityId, int scheduleId, BlockAttractionSchedulesRequestDTO blockAttractionSchedulesRequestDTO)
        {
            log.LogMethodEntry(blockAttractionSchedulesRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // The checks run in the order facility, schedule, request, and the first one
                    // that fails decides the message. For example, (5, -1, dto) throws "scheduleId
                    // value is not provided" and (-1, -1, null) throws the facilityId message;
                    // neither opens a transaction.
                    if (facilityId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("facilityId value is not provided");
                    }
                    if (scheduleId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("scheduleId value is not provided");
                    }
                    if (blockAttractionSchedulesRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("blockAttractionSchedulesRequestDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            DayAttractionScheduleListBL dayAttractionScheduleListBL = new DayAttractionScheduleListBL(executionContext);
                            // The BL receives both ids, the request and SQLTrx. EndTransaction
                            // below commits only if this call returns normally.
                            dayAttractionScheduleListBL.BlockSchedulesForFacility(facilityId, scheduleId, blockAttractionSchedulesRequestDTO, fennetixDBTrx.SQLTrx);
                            fennetixDBTrx.EndTransaction();
                        }
                        catch (ValidationException validationException)
                        {
                            // A ValidationException raised inside the BL is still rolled back,
                            // just like any other failure.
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
                    // Reached after the commit; from here on nothing can roll the transaction
                    // back.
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
        /// <param name="unblockAttractionDayRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> UnblockDay(UnblockAttractionDayRequestDTO unblockAttractionDayRequestDTO)
        {
            log.LogMethodEntry(unblockAttractionDayRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // The only input check is for null. No id is passed in, so a non-null request
                    // goes straight into a transaction.
                    if (unblockAttractionDayRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("unblockAttractionDayRequestDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            DayAttractionScheduleListBL dayAttractionScheduleListBL = new DayAttractionScheduleListBL(executionContext);
                            // The unblock counterpart of BlockDay; it shares the same commit,
                            // rollback and wrapping behaviour.
                            dayAttractionScheduleListBL.UnblockDay(unblockAttractionDayRequestDTO, fennetixDBTrx.SQLTrx);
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
                    // Set after a successful commit only.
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
        /// <param name="unBlockAttractionDayRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> UnblockDayForFacility(int facilityId, UnblockAttractionDayRequestDTO unBlockAttractionDayRequestDTO)
        {
            log.LogMethodEntry(unBlockAttractionDayRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // Zero passes; only negative facility ids are turned away before any
                    // transaction starts.
                    if (facilityId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("facilityId value is not provided");
                    }
                    if (unBlockAttractionDayRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("unBlockAttractionDayRequestDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            DayAttractionScheduleListBL dayAttractionScheduleListBL = new DayAttractionScheduleListBL(executionContext);
                            // Delegates to the BL's UnblockForFacility, whose name differs from
                            // this method's; the arguments are passed through unchanged.
                            dayAttractionScheduleListBL.UnblockForFacility(facilityId, unBlockAttractionDayRequestDTO, fennetixDBTrx.SQLTrx);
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
        /// <param name="unBlockAttractionSchedulesRequestDTO"></param>
        /// <returns></returns>
        public async Task<string> UnblockSchedulesForFacility(int facilityId, int scheduleId, UnblockAttractionSchedulesRequestDTO unBlockAttractionSchedulesRequestDTO)
        {
            log.LogMethodEntry(unBlockAttractionSchedulesRequestDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    if (facilityId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("facilityId value is not provided");
                    }
                    // Like BlockSchedulesForFacility, a negative facility id is reported before a
                    // negative schedule id, and both are reported before a null request.
                    if (scheduleId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("scheduleId value is not provided");
                    }
                    if (unBlockAttractionSchedulesRequestDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("unBlockAttractionSchedulesRequestDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            DayAttractionScheduleListBL dayAttractionScheduleListBL = new DayAttractionScheduleListBL(executionContext);
                            // Runs inside the same transaction that the catches below roll back.
                            dayAttractionScheduleListBL.UnblockSchedulesForFacility(facilityId, scheduleId, unBlockAttractionSchedulesRequestDTO, fennetixDBTrx.SQLTrx);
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
                    // Returned only after the BL call and the commit have both succeeded.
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
        /// Move Schedules for Facility
        /// </summary>
        /// <param name="sourceDayAttractionScheduleId"></param>
        /// <param name="moveAttractionSchedulesDTO"></param>
        /// <returns></returns>
        public async Task<string> ShiftSchedulesForFacility(int sourceDayAttractionScheduleId, MoveAttractionSchedulesDTO moveAttractionSchedulesDTO)
        {
            log.LogMethodEntry(moveAttractionSchedulesDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // A source schedule id of 0 is accepted; only values of -1 and below are
                    // rejected.
                    if (sourceDayAttractionScheduleId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("sourceDayAttractionScheduleId value is not provided");
                    }
                    if (moveAttractionSchedulesDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("moveAttractionSchedulesDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            DayAttractionScheduleListBL dayAttractionScheduleListBL = new DayAttractionScheduleListBL(executionContext);
                            // Delegates to the BL's MoveSchedulesForFacility, so the public name
                            // ShiftSchedulesForFacility and the BL method name differ. It takes
                            // the same arguments as MoveBookingsForFacility below; only the BL
                            // method chosen differs.
                            dayAttractionScheduleListBL.MoveSchedulesForFacility(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO, fennetixDBTrx.SQLTrx);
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
                    // A fixed result after the commit; nothing from the move itself is returned.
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
        /// Move Bookings for Facility
        /// </summary>
        /// <param name="sourceDayAttractionScheduleId"></param>
        /// <param name="moveAttractionSchedulesDTO"></param>
        /// <returns></returns>
        public async Task<string> MoveBookingsForFacility(int sourceDayAttractionScheduleId, MoveAttractionSchedulesDTO moveAttractionSchedulesDTO)
        {
            // Both the source id and the request are passed to the entry log.
            log.LogMethodEntry(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO);
            return await System.Threading.Tasks.Task<string>.Factory.StartNew(() =>
            {
                string result = string.Empty;
                try
                {
                    // The same range rule as ShiftSchedulesForFacility: 0 passes and -1 throws
                    // before any transaction is opened.
                    if (sourceDayAttractionScheduleId <= -1)
                    {
                        throw new Core.Utilities.ValidationException("sourceDayAttractionScheduleId value is not provided");
                    }
                    if (moveAttractionSchedulesDTO == null)
                    {
                        throw new Core.Utilities.ValidationException("moveAttractionSchedulesDTO is empty");
                    }
                    using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
                    {
                        try
                        {
                            fennetixDBTrx.BeginTransaction();
                            DayAttractionScheduleListBL dayAttractionScheduleListBL = new DayAttractionScheduleListBL(executionContext);
                            // Calls the BL's MoveBookingsForFacility with the source id, the
                            // request and the open SQLTrx. It shares the transaction boundary with
                            // the commit on the next line.
                            dayAttractionScheduleListBL.MoveBookingsForFacility(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO,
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
                            // The wrapped exception keeps the original message, and the original
                            // exception is available through InnerException.
                            throw new Exception(exception.Message, exception);
                        }
                    }
                    // Set only once the using block has exited without an exception.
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
    }
}
