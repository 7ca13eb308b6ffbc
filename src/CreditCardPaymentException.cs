/*
 * Declares an Exception subclass with no added members, offering the three usual base
 * constructors.
 */
using System;

namespace Meldavel.Fennetix.Transaction
{
    public class CreditCardPaymentException : Exception
    {
        public CreditCardPaymentException()
        {
        }

        public CreditCardPaymentException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception as InnerException, so its details survive being wrapped.
        /// </summary>
        public CreditCardPaymentException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
