using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MinoNia
{
    /// <summary>
    /// The record file (.TorvevanRec): an online record, one row of item values per meter sample, or
    /// a PD listener capture, one raw report per chunk. All numbers are little-endian.
    /// Header: the ASCII text "TorvevanRec"; FastType (ushort); RecordStartTime (int64,
    /// DateTime.ToBinary); a title flag (byte 0 or 1), then the title (BinaryWriter string) if 1; the
    /// item count (ushort); per item its descriptor (Reserved byte, FactorToInternational double,
    /// ItemDataType byte, ItemType ushort, ItemStringLength ushort); then the item names, ASCII,
    /// ItemStringLength bytes each.
    /// Chunks follow to the end of the file: a tag (ushort), the payload length (int32), the payload.
    /// A packet chunk's payload is the packet. A row's payload holds every item in descriptor order,
    /// the stored number times FactorToInternational giving the SI value: a FIX_POINT_16BITS item is
    /// an int64 with 16 fraction bits, any other a float32. The REF_TIME item holds the row's time.
    /// </summary>
    public class OnlineRecord
    {
        public enum OperationMode { Writer, Reader }

        /// <summary>
        /// What the file holds; no value is 0, so a record that did not open matches none.
        /// </summary>
        public enum FastType : ushort
        {
            TORVEVAN_PD_LISTENER_SERIALIZED = 1,
            TORVEVAN_ONLINE_RECORD,
            TORVEVAN_OFFLINE_RECORD,
        }

        /// <summary>
        /// ItemDataType values. RecordItemDataType names one of them too.
        /// </summary>
        public enum DataType : byte
        {
            INT8,
            TORVEVAN_ONLINE_RECORD_FIX_POINT_16BITS_DATATYPE_VALUE,
            TORVEVAN_ONLINE_RECORD_FROATING32_DATATYPE_VALUE,
        }
        public enum RecordItemDataType : byte { INT8 = (byte)DataType.INT8 }

        /// <summary>
        /// ItemType values: what an item measures, which gives its unit. ItemType names some of them
        /// too.
        /// </summary>
        public enum RecordItemType : ushort { NOT_FOR_DISPLAY, TIME, VOLTAGE, CURRENT, TEMPERATURE }
        public enum ItemType : ushort
        {
            TORVEVAN_ONLINE_RECORD_REF_TIME = (ushort)RecordItemType.TIME,
            TORVEVAN_ONLINE_RECORD_INPUT_VOLTAGE = (ushort)RecordItemType.VOLTAGE,
            TORVEVAN_ONLINE_RECORD_INPUT_CURRENT = (ushort)RecordItemType.CURRENT,
        }

        public class RecordItemDescripter
        {
            public byte Reserved;
            public double FactorToInternational;
            public byte ItemDataType;
            public ushort ItemType;
            public ushort ItemStringLength;
        }

        static readonly byte[] Magic = Encoding.ASCII.GetBytes("TorvevanRec");

        public DateTime RecordStartTime { get; set; }
        /// <summary>
        /// Null when the record has none.
        /// </summary>
        public string RecordTitle { get; set; }
        public List<RecordItemDescripter> RecordItemDescriptors { get; private set; }
        public List<string> RecordItemStrings { get; private set; }

        FastType fastType;
        BinaryWriter writer;
        BinaryReader reader;

        /// <summary>
        /// A writer goes on with Create, a reader with OpenRecord.
        /// </summary>
        public OnlineRecord(MainPage page, OperationMode mode)
        {
        }

        public void Create(List<RecordItemDescripter> descriptors, List<byte[]> names, string path, FastType fastType)
        {
            this.fastType = fastType;
            RecordItemDescriptors = descriptors;
            RecordItemStrings = names.Select(n => Encoding.ASCII.GetString(n)).ToList();
            writer = new BinaryWriter(File.Create(path));
            writer.Write(Magic);
            writer.Write((ushort)fastType);
            writer.Write(RecordStartTime.ToBinary());
            writer.Write(RecordTitle != null);
            if (RecordTitle != null)
                writer.Write(RecordTitle);
            writer.Write((ushort)descriptors.Count);
            foreach (var d in descriptors)
            {
                writer.Write(d.Reserved);
                writer.Write(d.FactorToInternational);
                writer.Write(d.ItemDataType);
                writer.Write(d.ItemType);
                writer.Write(d.ItemStringLength);
            }
            foreach (var n in names)
                writer.Write(n);
        }

        public void Write_Binary_Packet_DataChunk(byte[] data, ushort tag)
        {
            WriteChunk(tag, data);
        }

        /// <summary>
        /// One row: the time in microseconds and, in descriptor order, the first count values for
        /// the other items, in SI units. tag is stored with the row.
        /// </summary>
        public void Write_TimeDependent_PureFloat_DataChunk(ulong time_us, float[] values, ushort tag, int count)
        {
            var row = new MemoryStream();
            var rowWriter = new BinaryWriter(row);
            int k = 0;
            foreach (var d in RecordItemDescriptors)
            {
                double si = d.ItemType == (ushort)ItemType.TORVEVAN_ONLINE_RECORD_REF_TIME ? time_us / 1e6
                    : k < count ? values[k++] : throw new ArgumentException("The row has fewer values than the record has items.");
                double stored = si / d.FactorToInternational;
                // One step above the nearest, so a number read back is never below the one written:
                // a reader that truncates seconds × 1e6 to whole microseconds gets the time written.
                if (d.ItemDataType == (byte)DataType.TORVEVAN_ONLINE_RECORD_FIX_POINT_16BITS_DATATYPE_VALUE)
                    rowWriter.Write((long)Math.Round(stored * 65536) + 1);
                else
                    rowWriter.Write((float)stored);
            }
            WriteChunk(tag, row.ToArray());
        }

        void WriteChunk(ushort tag, byte[] payload)
        {
            writer.Write(tag);
            writer.Write(payload.Length);
            writer.Write(payload);
        }

        public void Close()
        {
            writer?.Close();
        }

        /// <summary>
        /// Reads the whole file, so nothing stays open, and its header; throws when the file is no
        /// record or its header is cut short.
        /// </summary>
        public void OpenRecord(string path)
        {
            reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)));
            if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
                throw new InvalidDataException(path + " is not a record file.");
            fastType = (FastType)reader.ReadUInt16();
            RecordStartTime = DateTime.FromBinary(reader.ReadInt64());
            RecordTitle = reader.ReadBoolean() ? reader.ReadString() : null;
            RecordItemDescriptors = new List<RecordItemDescripter>();
            for (int i = reader.ReadUInt16(); i > 0; i--)
            {
                RecordItemDescriptors.Add(new RecordItemDescripter
                {
                    Reserved = reader.ReadByte(),
                    FactorToInternational = reader.ReadDouble(),
                    ItemDataType = reader.ReadByte(),
                    ItemType = reader.ReadUInt16(),
                    ItemStringLength = reader.ReadUInt16(),
                });
            }
            RecordItemStrings = RecordItemDescriptors.Select(d => Encoding.ASCII.GetString(ReadExactly(d.ItemStringLength))).ToList();
        }

        public bool CheckFastType(FastType type)
        {
            return fastType == type;
        }

        /// <summary>
        /// The item's index in RecordItemStrings and in each row, or -1.
        /// </summary>
        public int FindItemIndexByKey(string name)
        {
            return RecordItemStrings.IndexOf(name);
        }

        /// <summary>
        /// The next chunk's payload; throws at the end of the record.
        /// </summary>
        public byte[] PureBinPacket_ReadNext()
        {
            reader.ReadUInt16();
            return ReadExactly(reader.ReadInt32());
        }

        /// <summary>
        /// The next row, one SI value per item (the time in seconds); throws at the end of the record.
        /// </summary>
        public double[] PureNumber_ReadNext()
        {
            var row = new BinaryReader(new MemoryStream(PureBinPacket_ReadNext()));
            return RecordItemDescriptors.Select(d =>
                d.ItemDataType == (byte)DataType.TORVEVAN_ONLINE_RECORD_FIX_POINT_16BITS_DATATYPE_VALUE
                    ? row.ReadInt64() / 65536.0 * d.FactorToInternational
                    : row.ReadSingle() * d.FactorToInternational).ToArray();
        }

        byte[] ReadExactly(int length)
        {
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length < length)
                throw new EndOfStreamException("The record ends inside a chunk.");
            return bytes;
        }
    }
}
