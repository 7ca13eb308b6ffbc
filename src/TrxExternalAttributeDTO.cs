/*
 * Holds one record linking a local transaction to an external one, with its external numbers,
 * reservation code, QR text and image, invoice hash, previous note hash, authorization date, and
 * audit and site fields. The three constructors chain: the full constructor calls the
 * eleven-argument one, which calls the default one. So the -1 and active defaults are set first
 * and then overwritten by the arguments. Changes are tracked through IsChanged, which is raised by
 * most data setters. IsChanged also reads true whenever the record's own id is negative, so an
 * unsaved record always counts as changed.
 */
using System;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// TrxExternalAttributeDTO will hold External TX infor data
    /// </summary>
    public class TrxExternalAttributeDTO
    {
        /// <summary>
        /// One static logger is shared by every instance; the constructors and AcceptChanges write
        /// entry and exit records to it.
        /// </summary>
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// -1 marks a record without an id; the IsChanged getter treats any negative value here as
        /// changed.
        /// </summary>
        private int trxExternalAttributeId;
        private int trxId;
        private int externalTrxId;
        private string externalTransactionNumber;
        private string externalReservationCode;
        private string qrString;
        private string qrImage;
        private string invoiceHash;
        /// <summary>
        /// Nullable so an authorization date can be absent; only the eleven-argument constructor
        /// can pass null, because the full constructor takes a non-nullable DateTime.
        /// </summary>
        private DateTime? authorizedDate;
        private bool isActive;
        private string createdBy;
        private DateTime creationDate;
        private string lastUpdatedBy;
        private DateTime lastUpdatedDate;
        private string guid;
        private bool synchStatus;
        private int siteId;
        private int masterEntityId;
        private string previousNoteHash;

        /// <summary>
        /// TrxExternalAttributeDTO default constructor
        /// </summary>
        public TrxExternalAttributeDTO()
        {
            log.LogMethodEntry();
            // With the id at -1, a default-constructed instance reports IsChanged as true even
            // though no setter has run.
            trxExternalAttributeId = -1;
            trxId = -1;
            externalTrxId = -1;
            // New records start active unless a constructor argument or the IsActive setter says
            // otherwise.
            isActive = true;
            masterEntityId = -1;
            siteId = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// TrxExternalAttributeDTO parameterized constructor
        /// </summary>
        public TrxExternalAttributeDTO(int trxExternalAttributeId,
                                       int trxId,
                                       int externalTrxId,
                                       string externalTransactionNumber,
                                       string externalReservationCode,
                                       string qrString,
                                       string invoiceHash,
                                       DateTime? authorizedDate,
                                       bool isActive,
                                       string qrImage,
                                       string previousNoteHash) : this()
        {
            log.LogMethodEntry(trxExternalAttributeId, trxId, externalTrxId, externalTransactionNumber, externalReservationCode,
                                        qrString, invoiceHash, authorizedDate, isActive, qrImage, previousNoteHash);
            // Fields are assigned directly rather than through the properties, so the change flag
            // stays false. IsChanged then depends only on whether the id passed in is negative;
            // for example, id 7 gives false and id -1 gives true.
            this.trxExternalAttributeId = trxExternalAttributeId;
            this.trxId = trxId;
            this.externalTrxId = externalTrxId;
            this.externalTransactionNumber = externalTransactionNumber;
            this.invoiceHash = invoiceHash;
            this.externalReservationCode = externalReservationCode;
            this.qrString = qrString;
            this.isActive = isActive;
            this.authorizedDate = authorizedDate;
            this.qrImage = qrImage;
            this.previousNoteHash = previousNoteHash;
            log.LogMethodExit();
        }

        /// <summary>
        /// TrxExternalAttributeDTO parameterized constructor
        /// </summary>
        public TrxExternalAttributeDTO(int trxExternalAttributeId,
                                       int trxId,
                                       int externalTrxId,
                                       string externalTransactionNumber,
                                       string externalReservationCode,
                                       string qrString,
                                       string invoiceHash,
                                       DateTime authorizedDate,
                                       bool isActive,
                                       string createdBy,
                                       DateTime creationDate,
                                       string lastUpdatedBy,
                                       DateTime lastUpdatedDate,
                                       string guid,
                                       bool synchStatus,
                                       int siteId,
                                       int masterEntityId,
                                       string qrImage,
                                       string previousNoteHash
                                       ) : this(trxExternalAttributeId, trxId, externalTrxId, externalTransactionNumber, externalReservationCode,
                                        qrString, invoiceHash, authorizedDate, isActive, qrImage, previousNoteHash)
        {
            // This body runs after the eleven-argument constructor has stored the data fields.
            // Here it adds the audit, guid, sync and site values, again without raising the change
            // flag.
            log.LogMethodEntry(trxExternalAttributeId, trxId, externalTrxId, externalTransactionNumber, externalReservationCode,
                                        qrString, invoiceHash, authorizedDate, isActive, createdBy, creationDate, lastUpdatedBy, lastUpdatedDate,
                                        guid, siteId, masterEntityId, synchStatus, qrImage, previousNoteHash);
            this.createdBy = createdBy;
            this.creationDate = creationDate;
            this.lastUpdatedBy = lastUpdatedBy;
            this.lastUpdatedDate = lastUpdatedDate;
            this.guid = guid;
            // These overwrite the -1 defaults from the default constructor with the values
            // supplied by the caller.
            this.siteId = siteId;
            this.masterEntityId = masterEntityId;
            this.synchStatus = synchStatus;
            log.LogMethodExit();
        }

        public int TrxExternalAttributeId 
        {
            get { return trxExternalAttributeId; }
            set
            {
                // The flag is raised on every assignment, even when the new value equals the old
                // one.
                this.IsChanged = true;
                trxExternalAttributeId = value;
            }

        }
        public int TransactionId 
        {
            get { return trxId; }
            set
            {
                this.IsChanged = true;
                trxId = value;
            }
        }
        public int ExternalTrxId 
        {
            get { return externalTrxId; }
            set
            {
                this.IsChanged = true;
                externalTrxId = value;
            }
        }
        public string ExternalTransactionNumber 
        {
            get { return externalTransactionNumber; }
            set
            {
                externalTransactionNumber = value;
                this.IsChanged = true;
            }
        }
        public string ExternalReservationCode 
        {
            get { return externalReservationCode; }
            set
            {
                externalReservationCode = value;
                this.IsChanged = true;
            }
        }
        public string QRString 
        {
            get { return qrString; }
            set
            {
                qrString = value;
                this.IsChanged = true;
            }
        }
        public string InvoiceHash
        {
            get { return invoiceHash; }
            set
            {
                invoiceHash = value;
                this.IsChanged = true;
            }
        }
        public DateTime? AuthorizedDate
        {
            get { return authorizedDate; }
            set
            {
                authorizedDate = value;
                this.IsChanged = true;
            }
        }
        public bool IsActive 
        {
            get { return isActive; }
            set
            {
                this.IsChanged = true;
                isActive = value;
            }
        }
        /// <summary>
        /// The audit setters never touch IsChanged. Filling them in after AcceptChanges leaves a
        /// record with a non-negative id reported as unchanged.
        /// </summary>
        public string CreatedBy { get { return createdBy; } set { createdBy = value; } }
        public DateTime CreationDate { get { return creationDate; } set { creationDate = value; } }
        public string LastUpdatedBy { get { return lastUpdatedBy; } set { lastUpdatedBy = value; } }
        public DateTime LastUpdatedDate { get { return lastUpdatedDate; } set { lastUpdatedDate = value; } }
        /// <summary>
        /// Unlike MasterEntityId, setting SiteId does not mark the record as changed.
        /// </summary>
        public int SiteId { get { return siteId; } set { siteId = value; } }
        /// <summary>
        /// Setting MasterEntityId raises the change flag, unlike SiteId and the audit properties.
        /// </summary>
        public int MasterEntityId 
        {
            get { return masterEntityId; }
            set
            {
                this.IsChanged = true;
                masterEntityId = value;
            }
        }
        /// <summary>
        /// Setting SynchStatus does not raise the change flag.
        /// </summary>
        public bool SynchStatus { get { return synchStatus; } set { synchStatus = value; } }
        /// <summary>
        /// Assigning a guid marks the record as changed.
        /// </summary>
        public string Guid 
        {
            get { return guid; }
            set
            {
                this.IsChanged = true;
                guid = value;
            }
        }

        public string QRImage 
        { 
            get { return qrImage; }
            set
            {
                this.IsChanged = true;
                qrImage = value;
            } 
        }

        public string PreviousNoteHash 
        { 
            get { return previousNoteHash; }
            set
            {
                previousNoteHash = value;
                IsChanged = true;
            }
        }

        /// <summary>
        /// Keys for search criteria over these records; the member comments note which ones take an
        /// int value.
        /// </summary>
        public enum SearchByParameters
        {
            /// <summary>
            /// EXTERNAL_TRANSACTION_ID of type int
            /// </summary>
            EXTERNAL_TRANSACTION_ID,
            /// <summary>
            /// TRANSACTION_ID of type int
            /// </summary>
            TRANSACTION_ID,
            /// <summary>
            /// TRANSACTION_NUMBER
            /// </summary>
            TRANSACTION_NUMBER,
            /// <summary>
            /// IS_ACTIVE
            /// </summary>
            IS_ACTIVE,
            /// <summary>
            /// SITE_ID of type int
            /// </summary>
            SITE_ID,
            /// <summary>
            /// MASTER_ENTITY_ID of type int
            /// </summary>
            MASTER_ENTITY_ID,
        }

        /// <summary>
        /// Determines whether this instance is changed.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is changed; otherwise, <c>false</c>.
        /// </returns>
        public bool IsChanged { 
            get 
            {
                // The getter and setter take the same per-instance lock, so reads and writes of
                // the flag are serialized against each other.
                lock (notifyingObjectIsChangedSyncRoot)
                {
                    // The flag and the id check are combined. For example, a default instance with
                    // id -1 returns true even right after AcceptChanges. Setting
                    // TrxExternalAttributeId to 5 raises the flag, and a later AcceptChanges makes
                    // this return false.
                    return notifyingObjectIsChanged || trxExternalAttributeId < 0;
                }
            }
            set
            {
                lock (notifyingObjectIsChangedSyncRoot)
                {
                    // The write happens only when the value differs. The resulting flag is the
                    // same as an unconditional assignment would give.
                    if (!Object.Equals(notifyingObjectIsChanged, value))
                    {
                        notifyingObjectIsChanged = value;
                    }
                }
            }
        }

        /// <summary>
        /// This is the lock object for the change flag. It is readonly, so the lock target never
        /// changes over the instance's life.
        /// </summary>
        private readonly Object notifyingObjectIsChangedSyncRoot = new Object();
        /// <summary>
        /// Raised by the tracked setters and cleared only through the IsChanged setter, for example
        /// by AcceptChanges.
        /// </summary>
        private bool notifyingObjectIsChanged;

        /// <summary>
        /// Sets the object IsChanged property to false. 
        /// </summary>
        public void AcceptChanges()
        {
            log.LogMethodEntry();
            // Only the explicit flag is cleared here. A record whose id is still negative keeps
            // reporting IsChanged as true.
            IsChanged = false;
            log.LogMethodExit();
        }
    }
}
