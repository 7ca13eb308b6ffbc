/*
 * Wraps a set of booking attendee records for loading and saving through
 * BookingAttendeesDatahandler. Loading queries the handler with search parameters and ignores any
 * held list. Saving works only on the list given to the two-argument constructor and writes just
 * the entries flagged as changed. Both operations pass the optional SqlTransaction to the handler,
 * so callers can group this work with their own database changes.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    public class BookingAttendeeList
    {
        private readonly ExecutionContext executionContext;
        /// <summary>
        /// Stays null when the single-argument constructor is used, and then Save writes nothing.
        /// </summary>
        private List<BookingAttendeeDTO> bookingAttendeeDTOList;
        private readonly static logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parameterized Constructor
        /// </summary>
        /// <param name="executionContext"></param>
        public BookingAttendeeList(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor with list of BookingAttendeeDTOs
        /// </summary>
        /// <param name="executionContext"></param>
        /// <param name="bookingAttendeeDTOList"></param>
        public BookingAttendeeList(ExecutionContext executionContext, List<BookingAttendeeDTO> bookingAttendeeDTOList) : this(executionContext)
        {
            log.LogMethodEntry(bookingAttendeeDTOList);
            this.bookingAttendeeDTOList = bookingAttendeeDTOList;
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the Booking Attendee list
        /// </summary>
        /// <param name="searchParameters">search parameters</param>
        /// <param name="sqlTrx">sqlTrx</param>
        /// <returns>Returns the list of BookingAttendeeDTO</returns>
        public List<BookingAttendeeDTO> GetAllBookingAttendeeList(List<KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(searchParameters);
            // A fresh handler is built per call, and the held list is neither read nor replaced,
            // so results reach callers only through the return value.
            BookingAttendeesDatahandler bookingAttendeeDatahandler = new BookingAttendeesDatahandler(sqlTrx);
            List<BookingAttendeeDTO> result = bookingAttendeeDatahandler.GetAllBookingAttendeeList(searchParameters);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Saves the BookingAttendees List
        /// </summary>
        /// <returns></returns>
        public List<BookingAttendeeDTO> Save(SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(sqlTrx);
            if (bookingAttendeeDTOList != null)
            {
                // Entries with IsChanged false are skipped, and nothing is written when none
                // changed. The user and site ids from the execution context go with the batch.
                List<BookingAttendeeDTO> bookingAttendeeChangedList = bookingAttendeeDTOList.Where(ba => ba.IsChanged == true).ToList();
                if (bookingAttendeeChangedList != null && bookingAttendeeChangedList.Any())
                {
                    BookingAttendeesDatahandler bookingAttendeeDatahandler = new BookingAttendeesDatahandler(sqlTrx);
                    bookingAttendeeDatahandler.Save(bookingAttendeeChangedList, executionContext.GetUserId(), executionContext.GetSiteId());
                }
            }
            // Returns the same held list, unchanged entries included, or null if none was given.
            // With three attendees of which one is changed, one record goes to the handler and all
            // three are returned.
            log.LogMethodExit(bookingAttendeeDTOList);
            return bookingAttendeeDTOList;
        }
    }
}
