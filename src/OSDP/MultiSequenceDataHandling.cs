/*
 * Holds the state of one transfer that is split across several telegrams. Incoming or outgoing
 * bytes collect in one of two buffers, and DataType chooses which one Data exposes. Counters
 * record how far the transfer has got. The delegates let the caller name the next step, the
 * handler for the finished transfer and the handler for errors, each keyed by reader address.
 * CommandCreated records the local time at construction, so stale, incomplete transfers can be
 * found.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
    public class MultiSequenceDataHandling
    {
        public DataType DataType { get; set; } = DataType.OssDataFile;

        private List<byte> OSSData { get; set; } = new List<byte>();
        private List<byte> InfoData { get; set; } = new List<byte>();

        /// <summary>
        /// Created on... help to delete incomplete data
        /// </summary>
        public DateTime CommandCreated { get; set; } = DateTime.Now;

        public MultiSequenceDataHandling()
            => Clear();

        public bool CallCompleted { get; set; }

        /// <summary>
        /// Accumulated Data
        /// </summary>
        public List<byte> Data
        {
            get
            {
                // Any DataType other than InfoFile reads the OSS buffer, including values outside
                // the two named cases.
                switch (DataType)
                {
                    case DataType.InfoFile: return InfoData;
                    case DataType.OssDataFile: return OSSData;
                }

                return OSSData;
            }
            set
            {
                // Only the buffer for the current DataType is replaced. If DataType changes later,
                // Data points to the other list.
                switch (DataType)
                {
                    case DataType.InfoFile:
                        InfoData = value;
                        break;
                    case DataType.OssDataFile:
                        OSSData = value;
                        break;
                    default:
                        OSSData = value;
                        break;
                }
            }
        }

        public bool Writing { get; set; }
        public short WriteDataOffset { get; set; }

        public short WrittenBytes { get; set; }
        public short ExpectedDataLength { get; set; }
        public OssCardSpecification CardSpecification { get; set; }

        public MifareFileTypeAction MifareAction { get; set; } = MifareFileTypeAction.ReadDataFile;
        public byte MifareFileNumber { get; set; } = 0;
        public IManufacturerSpecificHandler? TelegramHandler { get; set; }
        /// <summary>
        /// When WrittenBytes is positive, the transfer is judged by the write count: Expected 100
        /// and Written 100 gives true. Otherwise it is judged by buffered bytes: Expected 100 with
        /// 60 buffered gives false. An ExpectedDataLength of 0 counts as complete at once.
        /// </summary>
        public bool DataCompleted => ((WrittenBytes > 0) ? WrittenBytes >= ExpectedDataLength : (Data.Count >= ExpectedDataLength - WrittenBytes));

        public ProcessNextPartDelegate? ContinueWithFunction { get; set; }


        public ProceedWithDelegate? ErrorProceedWith { get; set; }


        public ProceedWithDelegate? CompletedProceedWith { get; set; }
        public ProceedWithDelegate ContinueWith { get; set; }

        /// <summary>
        /// Receives the reader address and this same object, so the next part can go on with the
        /// shared progress.
        /// </summary>
        public delegate Task ProcessNextPartDelegate(byte readerAddress, MultiSequenceDataHandling fullTelegram);
        public delegate Task ProceedWithDelegate(byte readerAddress, OssCardSpecification cardSpecification);


        /// <summary>
        /// Resets the buffers, counters, Mifare settings, handler and next-part delegate. Writing,
        /// CommandCreated, ContinueWith and both ProceedWith callbacks keep their values.
        /// </summary>
        private void Clear()
        {
            OSSData = new List<byte>();
            InfoData = new List<byte>();
            CallCompleted = false;
            ExpectedDataLength = 0;
            MifareAction = MifareFileTypeAction.ReadDataFile;
            MifareFileNumber = 0;
            ContinueWithFunction = null;
            TelegramHandler = null;
            WrittenBytes = 0;
            WriteDataOffset = 0;
            CardSpecification = null;
            DataType = DataType.OssDataFile;
        }
    }
}
