/*
 * Tests LinkedListStream as a byte queue built from written chunks. Read takes bytes from the
 * front across chunk boundaries and keeps the unread tail of a partly read chunk. Peek copies
 * bytes without removing them, and Clear empties the queue. Null buffers and offset/count pairs
 * past the array's end throw the standard argument exceptions. LogFile records three lines for
 * each Write and each Read.
 */
using System;
using System.IO;
using AsyncSocket;
using Xunit;

namespace AsyncSocket.Tests
{
    public class LinkedListStreamTests
    {
        /// <summary>
        /// Builds an 8-byte queue from two writes: {1, 2, 3}, then offset 1 and count 5 of the
        /// second array, {4, 5, 6, 7, 8}, so the leading 9 is skipped.
        /// </summary>
        static LinkedListStream TwoNodes()
        {
            var stream = new LinkedListStream();
            stream.Write(new byte[] { 1, 2, 3 });
            stream.Write(new byte[] { 9, 4, 5, 6, 7, 8 }, 1, 5);
            return stream;
        }

        [Fact]
        public void ReadCrossesNodesAndSplitsTheLast()
        {
            var stream = TwoNodes();
            byte[] buffer = new byte[8];

            // Reading 6 bytes into offset 1 takes all 3 of the first chunk and 3 of the second,
            // leaving 7 and 8 queued; buffer slots 0 and 7 stay zero.
            Assert.Equal(6, stream.Read(buffer, 1, 6));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 0 }, buffer);
            Assert.Equal(2, stream.Length);
            // Read(buffer) asks for 8 bytes but returns 2, the count left, and an empty queue then
            // returns 0 rather than throwing.
            Assert.Equal(2, stream.Read(buffer));
            Assert.Equal(new byte[] { 7, 8 }, buffer[..2]);
            Assert.Equal(0, stream.Read(buffer));
        }

        [Fact]
        public void PeekLeavesTheQueueAndClearEmptiesIt()
        {
            var stream = TwoNodes();
            byte[] peeked = new byte[5];

            Assert.Equal(5, stream.Peek(peeked));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, peeked);
            // Length is still 8 because Peek does not consume.
            Assert.Equal(8, stream.Length);

            stream.Clear();
            Assert.Equal(0, stream.Length);
            Assert.Equal(0, stream.Read(peeked));
        }

        [Fact]
        public void ArgumentErrors()
        {
            var stream = new LinkedListStream();
            byte[] ten = new byte[10];

            Assert.Throws<ArgumentNullException>(() => stream.Write(null, 0, 0));
            // Offset 8 plus count 3 runs past the 10-byte array, so the stream throws instead of
            // copying a shorter run.
            Assert.Throws<ArgumentOutOfRangeException>(() => stream.Write(ten, 8, 3));
            Assert.Throws<ArgumentNullException>(() => stream.Read(null, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => stream.Read(ten, 8, 3));
            Assert.Throws<ArgumentNullException>(() => stream.Peek(null, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => stream.Peek(ten, 8, 3));
        }

        [Fact]
        public void LogFileGetsThreeLinesPerWriteAndRead()
        {
            // GetTempFileName creates the file; the finally block deletes it even if an assertion
            // fails.
            string log = Path.GetTempFileName();
            try
            {
                var stream = new LinkedListStream { LogFile = log };
                stream.Write(new byte[] { 65, 66 });
                stream.Read(new byte[2]);

                // Each operation writes its name, the bytes as text (65 and 66 print as AB), then
                // the byte values joined by commas.
                Assert.Equal(new[] { "Write", "AB", "65,66", "Read", "AB", "65,66" }, File.ReadAllLines(log));
            }
            finally
            {
                File.Delete(log);
            }
        }
    }
}
