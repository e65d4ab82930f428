using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using Weldatix.Collection;
using Weldatix.Data;
using Weldatix.Debug;
using Weldatix.Mathematics;
using Weldatix.Text;

namespace Weldatix.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Counted is looked up later by its short name alone.
        /// </summary>
        class Counted : InstanceCounter { }

        [Fact]
        public void ArrayHelperConvertTypesTheArray()
        {
            Array a = ArrayHelper.Convert(new object[] { "a", "b" }, typeof(string));
            Assert.Equal(new[] { "a", "b" }, (string[])a);
            Assert.Throws<InvalidCastException>(() => ArrayHelper.Convert(new object[] { "a" }, typeof(int)));
        }

        [Fact]
        public void DBHelperWritesSqlLiterals()
        {
            // A quote is doubled and so is a backslash, and the whole value is quoted.
            Assert.Equal("'O''Neil c:\\\\x'", DBHelper.FormatString("O'Neil c:\\x"));
            // Date parts are not padded with zeros.
            Assert.Equal("'2024-3-5 7:8:9'", DBHelper.FormatDateTime(new DateTime(2024, 3, 5, 7, 8, 9)));
        }

        [Fact]
        public void OrderedHashtableKeepsInsertionOrder()
        {
            OrderedHashtable table = new OrderedHashtable();
            table["c"] = 1;
            table.Add("a", 2);
            table["b"] = 3;
            // Setting an existing key keeps its first position.
            table["c"] = 4;
            Assert.Throws<ArgumentException>(() => table.Add("a", 5));
            Assert.Equal(new object[] { "c", "a", "b" }, new ArrayList(table.Keys).ToArray());
            Assert.Equal(new object[] { 4, 2, 3 }, new ArrayList(table.Values).ToArray());
            table.Remove("a");
            // An int index goes by position. After "a" is removed, position 1 is "b".
            Assert.Equal(3, table[1]);
            table[0] = 9;
            List<string> seen = new List<string>();
            IDictionaryEnumerator e = table.GetEnumerator();
            while (e.MoveNext())
                seen.Add(e.Key + "=" + e.Value);
            Assert.Equal(new[] { "c=9", "b=3" }, seen);
            seen.Clear();
            foreach (DictionaryEntry entry in table)
                seen.Add(entry.Key + "=" + entry.Value);
            Assert.Equal(new[] { "c=9", "b=3" }, seen);
        }

        [Fact]
        public void LoggerWritesFileFiresEventsAndWraps()
        {
            Logger logger = Logger.Singleton;
            List<string> events = new List<string>();
            LoggerMsgEventHandler record = (s, e) => events.Add(e.Type + ":" + e.Msg);
            logger.Message += record;
            logger.Warning += record;
            logger.Error += record;
            logger.Received += (s, e) => events.Add("received");
            string file = Path.GetTempFileName();
            logger.LogFileName = file;
            logger.AddMessage("m");
            logger.AddWarning("w");
            logger.AddError("e");
            // The count goes past twice the capacity, so the wrap is taken more than once.
            for (int i = 0; i < 2 * logger.LoggerCapacity + 1; i++)
                logger.AddMessage("x");
            logger.LogFileName = null;
            logger.AddMessage("not in a file");
            Assert.Equal(new[] { "MESSAGE:m", "received", "WARNING:w", "received", "ERROR:e", "received" }, events.GetRange(0, 6));
            string[] lines = File.ReadAllLines(file);
            // The file keeps every line written while it was set: 3 plus 2 × capacity + 1. The
            // last message, written after the file was unset, is not there.
            Assert.Equal(2 * logger.LoggerCapacity + 4, lines.Length);
            Assert.EndsWith("\tWARNING\tw", lines[1]);
            File.Delete(file);
        }

        [Fact]
        public void InstanceCounterCountsEachType()
        {
            int before = InstanceCounterManager.GetNrOfInstances(typeof(Counted));
            new Counted();
            new Counted();
            Assert.Equal(before + 2, InstanceCounterManager.GetNrOfInstances("Counted"));
            Assert.Equal(0, InstanceCounterManager.GetNrOfInstances("NeverBuilt"));

            // counts changed on several threads at once are all kept
            before = InstanceCounterManager.GetNrOfInstances(typeof(LibraryTests));
            // Any lost update on parallel increments would show as a smaller count.
            Parallel.For(0, 400000, i => InstanceCounterManager.IncrementInstances(typeof(LibraryTests)));
            Assert.Equal(before + 400000, InstanceCounterManager.GetNrOfInstances(typeof(LibraryTests)));
        }

        [Fact]
        public void InterpolatorFunctionFollowsTheLagrangePolynomial()
        {
            // The pairs (0,0), (1,1) and (2,4) lie on x², so x = 3 gives 9. No points gives 0.
            InterpolatorFunction f = new InterpolatorFunction(new float[] { 0, 0, 1, 1, 2, 4 });
            Assert.Equal(9f, f.GetFun(3), 4);
            Assert.Equal(0f, new InterpolatorFunction(new float[0]).GetFun(3));
        }

        [Fact]
        public void ByteUtilsRoundTripsLittleEndian()
        {
            // Low byte first: 0x201 gives 1, 2, 0, 0.
            Assert.Equal(new byte[] { 1, 2, 0, 0 }, ByteUtils.ConvertToBytesInt32(0x201));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, ByteUtils.ConvertToBytesInt64(-1));
            Assert.Equal(-5, ByteUtils.ConvertToInt32(ByteUtils.ConvertToBytesInt32(-5)));
            // The offset of 1 skips the leading 9.
            Assert.Equal(0x0807060504030201L, ByteUtils.ConvertToInt64(new byte[] { 9, 1, 2, 3, 4, 5, 6, 7, 8 }, 1));
            Assert.Equal(0x04030201, ByteUtils.ConvertToInt32(new byte[] { 9, 1, 2, 3, 4 }, 1));
        }
    }
}
