using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TLibs;

namespace QueueServer
{
    internal class StringCounters
    {
        /// <summary>
        /// Null until assigned. Writes from several threads need outside locking, and the indexer
        /// throws KeyNotFoundException for a missing key.
        /// </summary>
        internal static Dictionary<string, Int32> Items;
    }

    internal sealed class SharedStream
    {
        /// <summary>
        /// One MemoryStream shared by every caller. Its Position and contents carry over between
        /// uses, so each use must reset them, and use from more than one thread at a time needs
        /// outside locking.
        /// </summary>
        internal static MemoryStream Stream;
    }

    internal sealed class JsonOptions
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        internal static Jil.Options Options;
    }

    internal sealed class StringSlots
    {
        /// <summary>
        /// Null until assigned. The length is fixed once the array is allocated.
        /// </summary>
        internal static string[] Items;
    }

    internal sealed class StatusText
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        internal static string Value;
    }

    internal sealed class LockCallback
    {
        /// <summary>
        /// Null until something assigns it. Invoke it with ?.Invoke or check it first, or the call
        /// throws NullReferenceException.
        /// </summary>
        internal static Action<TLock> Handler;
    }

    /// <summary>
    /// None is 0, so an unset field or default(UserType) reads as None rather than as a real role.
    /// </summary>
    public enum UserType
    {
        /// <summary>
        /// An uninitialized value.
        /// </summary>
        None = 0x000,

        /// <summary>
        /// The master user.
        /// </summary>
        Master = 0x001,

        /// <summary>
        /// Administrator user.
        /// </summary>
        Admin = 0x002,

        /// <summary>
        /// Instructor user.
        /// </summary>
        Instructor = 0x003,

        /// <summary>
        /// Student user.
        /// </summary>
        Student = 0x004,
    }

    /// <summary>
    /// Type of document record.
    /// </summary>
    public enum DocType
    {
        /// <summary>
        /// No document type specified yet.
        /// </summary>
        None = 0x000,

        /// <summary>
        /// Assess tuition fees.
        /// </summary>
        Assess = 0x001,

        /// <summary>
        /// Billing document type.
        /// </summary>
        Billing = 0x002,

        /// <summary>
        /// Payment receipt.
        /// </summary>
        Receipt = 0x003,

        /// <summary>
        /// Payment received from banks.
        /// </summary>
        BankPay = 0x004,

        /// <summary>
        /// Deposit received.
        /// </summary>
        Deposit = 0x005,

        /// <summary>
        /// Discount.
        /// </summary>
        Discount = 0x006,

        /// <summary>
        /// Student adjustment.
        /// </summary>
        StudAdjust = 0x007,

        /// <summary>
        /// Voucher.
        /// </summary>
        Voucher = 0x008,

        /// <summary>
        /// Check disbursements.
        /// </summary>
        CheckDis = 0x009,

        /// <summary>
        /// Small cash disbursements.
        /// </summary>
        PettyCash = 0x00A,

        /// <summary>
        /// General voucher.
        /// </summary>
        GenVoucher = 0x00B,

        /// <summary>
        /// Journal entries.
        /// </summary>
        Journal = 0x00C,

        /// <summary>
        /// General journal.
        /// </summary>
        GenJournal = 0x00D,

        /// <summary>
        /// Adjusting entries.
        /// </summary>
        AdjEntries = 0x00E,

        /// <summary>
        /// Obligation requests.
        /// </summary>
        ObligReq = 0x00F,

        /// <summary>
        /// Output tax payable.
        /// </summary>
        VatPayable = 0x010,

        /// <summary>
        /// Schedule loading.
        /// </summary>
        ScdLoad = 0x011,

        /// <summary>
        /// Merchandise sales.
        /// </summary>
        Merchandise = 0x012,

        /// <summary>
        /// Beginning entries.
        /// </summary>
        BegEntries = 0x013,

        /// <summary>
        /// Ending entries.
        /// </summary>
        EndEntries = 0x014,

        /// <summary>
        /// Student record setup.
        /// </summary>
        SetStudRec = 0x015,

        /// <summary>
        /// Reversal of the student record setup.
        /// </summary>
        RevStudRec = 0x016,
    }

    /// <summary>
    /// Type of card to read from card reader.
    /// </summary>
    public enum CardType
    {
        /// <summary>
        /// Invalid card type.
        /// </summary>
        None = 0x000,

        /// <summary>
        /// A student card.
        /// </summary>
        Student = 0x001,

        /// <summary>
        /// A guardian card.
        /// </summary>
        Guardian = 0x002,

        /// <summary>
        /// A customer card.
        /// </summary>
        Customer = 0x003,

        /// <summary>
        /// A tenant card.
        /// </summary>
        Tenant = 0x004,

        /// <summary>
        /// A supplier card.
        /// </summary>
        Supplier = 0x005,

        /// <summary>
        /// A instructor card.
        /// </summary>
        Instructor = 0x006,

        /// <summary>
        /// A employee card.
        /// </summary>
        Employee = 0x007,

        /// <summary>
        /// A security card.
        /// </summary>
        Security = 0x008,

        /// <summary>
        /// A management card.
        /// </summary>
        Management = 0x009,

        /// <summary>
        /// A visitor card.
        /// </summary>
        Visitor = 0x00A,

        /// <summary>
        /// A reserved card.
        /// </summary>
        Reserved1 = 0x00B,

        /// <summary>
        /// A reserved card.
        /// </summary>
        Reserved2 = 0x00C,

        /// <summary>
        /// A reserved card.
        /// </summary>
        Reserved3 = 0x00D,

        /// <summary>
        /// A reserved card.
        /// </summary>
        Reserved4 = 0x00E,

        /// <summary>
        /// A reserved card.
        /// </summary>
        Reserved5 = 0x00F,

        /// <summary>
        /// A setup card.
        /// </summary>
        Setup = 0x010,

        /// <summary>
        /// An entry card.
        /// </summary>
        Entry = 0x011,

        /// <summary>
        /// An exit card.
        /// </summary>
        Exit = 0x012,
    }

    /// <summary>
    /// Backed by a byte, so values stay within 0 to 255. A cast from any byte still yields a value
    /// even when no member is defined for it.
    /// </summary>
    public enum SqlTranType : byte
    {
        /// <summary>
        /// Nothing yet.
        /// </summary>
        None = 0x000,

        /// <summary>
        /// To insert new row.
        /// </summary>
        Insert = 0x001,

        /// <summary>
        /// To update a row.
        /// </summary>
        Update = 0x002,

        /// <summary>
        /// To delete a row.
        /// </summary>
        Delete = 0x003,

        /// <summary>
        /// Other non-query statement.
        /// </summary>
        NonQuery = 0x004,
    }

    public enum TranType
    {
        /// <summary>
        /// Invalid no transaction type yet.
        /// </summary>
        None = 0x000,

        /// <summary>
        /// No transaction yet.
        /// </summary>
        NothingYet = 0x001,
    }

    /// <summary>
    /// None is 0, so an unset field of this type means no lock.
    /// </summary>
    public enum TLockInt
    {
        /// <summary>
        /// No lock.
        /// </summary>
        None = 0x000,

        /// <summary>
        /// Lock for NextQueueNo.
        /// </summary>
        NextQueueNo = 0x001,
    }

    public enum UserSql
    {
        /// <summary>
        /// No user sql yet.
        /// </summary>
        None = 0x000,

        /// <summary>
        /// Administration sql.
        /// </summary>
        Admin = 0x001,

        /// <summary>
        /// Idle sql.
        /// </summary>
        Idle = 0x002,
    }

    /// <summary>
    /// A default instance has Date, QueueId and Called all zero.
    /// </summary>
    public struct CalledRec
    {
        public Int32 Date;
        public UInt32 QueueId;
        public Int32 Called;
    }

    /// <summary>
    /// A default instance has SerialNo 0, Id 0 and CardType 0, which matches CardType.None.
    /// </summary>
    public struct SerialRec
    {
        public UInt32 SerialNo;
        public UInt32 Id;
        /// <summary>
        /// Holds a CardType value as a byte. Every defined value, from 0 to 0x12 (18), fits, so
        /// convert with (CardType) and (Byte) casts.
        /// </summary>
        public Byte CardType;
    }

    /// <summary>
    /// Same Date and QueueId pair as CalledRec, without the Called field.
    /// </summary>
    public struct UncalledRec
    {
        public Int32 Date;
        public UInt32 QueueId;
    }
}
