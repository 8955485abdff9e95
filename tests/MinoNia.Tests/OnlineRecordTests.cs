/*
 * Writes two records into temporary files and reads them back through OnlineRecord in reader mode:
 * a time-dependent float record with three named items, and a binary packet capture. The test
 * checks that each record passes CheckFastType only for its own kind, and that its start time,
 * title, item names and name lookup come back. It checks that every row or packet returns as
 * written and that reading past the end throws. Last, it reuses a temp path for a plain CSV text
 * file and for a copy cut inside the header, and expects both to fail to open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace MinoNia
{
    /// <summary>
    /// Test-side placeholder: OnlineRecord only takes the page it belongs to.
    /// </summary>
    public class MainPage
    {
    }

    public class OnlineRecordTests
    {
        /// <summary>
        /// Appends the name's bytes to names in step with the descriptor it returns, so both lists
        /// that Create receives stay in the same order. ItemStringLength is the character count,
        /// which matches the byte count only because ASCII gives one byte per character.
        /// </summary>
        static OnlineRecord.RecordItemDescripter Item(OnlineRecord.DataType dataType, double factor, ushort itemType, string name, List<byte[]> names)
        {
            names.Add(Encoding.ASCII.GetBytes(name));
            return new OnlineRecord.RecordItemDescripter { FactorToInternational = factor, ItemDataType = (byte)dataType, ItemType = itemType, ItemStringLength = (ushort)name.Length };
        }

        [Fact]
        public void RecordsReadBackAsWrittenAndOnlyAsTheirKind()
        {
            string rowsPath = Path.GetTempFileName(), packetsPath = Path.GetTempFileName();
            var start = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // An online record as SaveRecordButton_Click writes it: time in µs, values in SI units.
            var names = new List<byte[]>();
            var items = new List<OnlineRecord.RecordItemDescripter> {
                Item(OnlineRecord.DataType.TORVEVAN_ONLINE_RECORD_FIX_POINT_16BITS_DATATYPE_VALUE, 0.001, (ushort)OnlineRecord.ItemType.TORVEVAN_ONLINE_RECORD_REF_TIME, "Time", names),
                Item(OnlineRecord.DataType.TORVEVAN_ONLINE_RECORD_FROATING32_DATATYPE_VALUE, 1.0, (ushort)OnlineRecord.ItemType.TORVEVAN_ONLINE_RECORD_INPUT_VOLTAGE, "VBUS", names),
                Item(OnlineRecord.DataType.TORVEVAN_ONLINE_RECORD_FROATING32_DATATYPE_VALUE, 1.0, (ushort)OnlineRecord.RecordItemType.TEMPERATURE, "T_Core", names) };
            var writer = new OnlineRecord(null, OnlineRecord.OperationMode.Writer) { RecordStartTime = start, RecordTitle = "Charge" };
            writer.Create(items, names, rowsPath, OnlineRecord.FastType.TORVEVAN_ONLINE_RECORD);
            writer.Write_TimeDependent_PureFloat_DataChunk(1500002, new float[] { 5.123f, 36.6f, 9f }, 0xFFFF, 2);
            // 90061500007 µs is 90061.500007 s, which has 11 significant digits; it tests that
            // microseconds survive at a large time, not only near zero.
            writer.Write_TimeDependent_PureFloat_DataChunk(90061500007, new float[] { 20.01f, -1.5f, 9f }, 0xFFFF, 2);
            writer.Close();
            // A PD listener capture as SaveListenerButton_Click writes it.
            names = new List<byte[]>();
            // The item's data type comes from a different enum, RecordItemDataType, and is cast to
            // DataType.
            items = new List<OnlineRecord.RecordItemDescripter> { Item((OnlineRecord.DataType)OnlineRecord.RecordItemDataType.INT8, 1e-3, (ushort)OnlineRecord.RecordItemType.NOT_FOR_DISPLAY, "PD_Packet", names) };
            writer = new OnlineRecord(null, OnlineRecord.OperationMode.Writer) { RecordStartTime = start };
            writer.Create(items, names, packetsPath, OnlineRecord.FastType.TORVEVAN_PD_LISTENER_SERIALIZED);
            writer.Write_Binary_Packet_DataChunk(new byte[] { 1, 2, 3 }, 1);
            // A second packet of a different length shows that each packet keeps its own length on
            // read.
            writer.Write_Binary_Packet_DataChunk(new byte[64], 1);
            writer.Close();

            var rows = new OnlineRecord(null, OnlineRecord.OperationMode.Reader);
            rows.OpenRecord(rowsPath);
            Assert.True(rows.CheckFastType(OnlineRecord.FastType.TORVEVAN_ONLINE_RECORD));
            Assert.False(rows.CheckFastType(OnlineRecord.FastType.TORVEVAN_PD_LISTENER_SERIALIZED));
            Assert.Equal((start, "Charge"), (rows.RecordStartTime, rows.RecordTitle));
            Assert.Equal(new[] { "Time", "VBUS", "T_Core" }, rows.RecordItemStrings);
            // FindItemIndexByKey gives the position in the written item order, or -1 for a name
            // that is not in the record.
            Assert.Equal((2, -1), (rows.FindItemIndexByKey("T_Core"), rows.FindItemIndexByKey("IBUS")));
            foreach (var (time_us, volts, celsius) in new[] { (1500002UL, 5.123f, 36.6f), (90061500007UL, 20.01f, -1.5f) })
            {
                double[] row = rows.PureNumber_ReadNext();
                // LoadBasicRecord takes the time back to microseconds this way.
                Assert.Equal(time_us, (ulong)(row[0] * 1e6));
                Assert.Equal(time_us / 1e6, row[0], 7);
                // The floats are widened to double on both sides, so an exact match means the
                // stored float bits came back unchanged; row[1..] skips the time column.
                Assert.Equal(new double[] { volts, celsius }, row[1..]);
            }
            // Reading past the last row throws rather than returning null or an empty row.
            Assert.ThrowsAny<Exception>(() => rows.PureNumber_ReadNext());

            var packets = new OnlineRecord(null, OnlineRecord.OperationMode.Reader);
            packets.OpenRecord(packetsPath);
            Assert.True(packets.CheckFastType(OnlineRecord.FastType.TORVEVAN_PD_LISTENER_SERIALIZED));
            Assert.False(packets.CheckFastType(OnlineRecord.FastType.TORVEVAN_ONLINE_RECORD));
            // The capture was written with no RecordTitle, and it reads back as null.
            Assert.Null(packets.RecordTitle);
            Assert.Equal(new byte[] { 1, 2, 3 }, packets.PureBinPacket_ReadNext());
            Assert.Equal(new byte[64], packets.PureBinPacket_ReadNext());
            Assert.ThrowsAny<Exception>(() => packets.PureBinPacket_ReadNext());

            // A file that is no record, and one cut inside its header, do not open.
            File.WriteAllText(packetsPath, "VBUS,IBUS\r\n5.0,1.0\r\n");
            Assert.ThrowsAny<Exception>(() => new OnlineRecord(null, OnlineRecord.OperationMode.Reader).OpenRecord(packetsPath));
            // The first 30 bytes of the row record are copied into the reused path.
            File.WriteAllBytes(packetsPath, File.ReadAllBytes(rowsPath)[..30]);
            Assert.ThrowsAny<Exception>(() => new OnlineRecord(null, OnlineRecord.OperationMode.Reader).OpenRecord(packetsPath));
            File.Delete(rowsPath);
            File.Delete(packetsPath);
        }
    }
}
