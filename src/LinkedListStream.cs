/*
 * Queues bytes in write order behind the Stream interface. Each Write appends a chunk, copied by
 * default, to a linked list; Read removes bytes from the front and trims a partly read chunk in
 * place; Peek copies from the front without consuming anything. The unread byte count and the list
 * change together under the lock on this instance. Position, Seek and SetLength throw, so it is
 * used only as a queue. When LogFile is set, writes and reads are also appended to that file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace AsyncSocket
{
    public class LinkedListStream : Stream
    {
        /// <summary>
        /// Chunks in write order; each node's offset and length mark the still-unread part of its
        /// array.
        /// </summary>
        readonly LinkedList<ByteArrayNode> list;
        /// <summary>
        /// Sum of all node lengths, updated under the same lock as the list.
        /// </summary>
        int length;

        /// <summary>
        /// An empty name turns logging off.
        /// </summary>
        public string LogFile = "";

        public LinkedListStream()
        {
            list = new LinkedList<ByteArrayNode>();
        }

        /// <summary>
        /// Appends three lines per call: the label, the bytes decoded as ASCII, and their decimal
        /// values joined by commas; bytes 72 and 105 give Hi and 72,105.
        /// </summary>
        void Log(string text, byte[] data, int offset, int len)
        {
            if (!String.IsNullOrEmpty(LogFile))
            {
                var subData = data.Skip(offset).Take(len).ToArray();

                File.AppendAllText(LogFile, text + Environment.NewLine);
                File.AppendAllText(LogFile, Encoding.ASCII.GetString(subData) + Environment.NewLine);
                File.AppendAllText(LogFile, String.Join(",", subData) + Environment.NewLine);
            }
        }

        public void Write(byte[] bytes)
        {
            if(bytes == null)
            {
                throw new ArgumentNullException("Byte array cannot be null.");
            }

            Write(bytes, bytes.Length);
        }

        public void Write(byte[] bytes, int length)
        {
            Write(bytes, 0, length);
        }

        public override void Write(byte[] bytes, int offset, int length)
        {
            Write(bytes, offset, length, true);
        }

        /// <summary>
        /// With copy false, the caller's array is stored by reference, so later changes to it show
        /// up in unread data. With copy true, only the written range is kept, starting at offset 0.
        /// </summary>
        public void Write(byte[] bytes, int offset, int length, bool copy)
        {
            Log("Write", bytes, offset, length);
            if (bytes == null)
            {
                throw new ArgumentNullException("Byte array cannot be null.");
            }
            if (offset + length > bytes.Length)
            {
                throw new ArgumentOutOfRangeException("Length to write exceeds array length.");
            }

            // An empty array adds nothing.
            if (bytes.Length == 0) return;
            
            if(copy)
            {
                byte[] tmp_bytes = new byte[length];
                Array.Copy(bytes, offset, tmp_bytes, 0, length);
                bytes = tmp_bytes;
                offset = 0;
            }

            lock (this)
            {
                this.length += length;
                var node = new ByteArrayNode(bytes, offset, length);
                list.AddLast(node);
            }              
        }
 
        public override bool CanRead
        {
            get { return true; }
        }


        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
            //does nothing in this stream
        }

        /// <summary>
        /// Discards all unread data.
        /// </summary>
        public void Clear()
        {
            Flush();
            lock (this)
            {
                length = 0;
                list.Clear();
            }
        }

        /// <summary>
        /// Counts unread bytes, so it shrinks as Read consumes them.
        /// </summary>
        public override long Length
        {
            get { return length; }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        private void consumeNode(ByteArrayNode node, byte[] buffer, int offset)
        {
            Array.Copy(node.bytes, node.offset, buffer, offset, node.length);
        }

        /// <summary>
        /// Copies count bytes and advances the node's window, so the rest stays at the head for the
        /// next Read.
        /// </summary>
        private void splitNode(ByteArrayNode node, byte[] buffer, int offset, int count)
        {
            Array.Copy(node.bytes, node.offset, buffer, offset, count);
            node.offset += count;
            node.length -= count;
        }

        public int Read(byte[] buffer)
        {
            if(buffer == null)
            {
                throw new ArgumentNullException("Read buffer cannot be null.");
            }

            return Read(buffer, buffer.Length);
        }

        public int Read(byte[] buffer, int length)
        {
            return Read(buffer, 0, length);
        }

        /// <summary>
        /// Takes bytes from the front until the range is full or the list is empty, and never
        /// blocks; it returns 0 when the list is empty. Example: with chunks of 3 and 5 bytes and a
        /// count of 4, it removes the first chunk, copies 1 byte of the second and leaves 4 there,
        /// so it returns 4 and Length drops from 8 to 4.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if(buffer == null)
            {
                throw new ArgumentNullException("Read buffer cannot be null.");
            }
            if (offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("Read length exceeds buffer size");
            }

            int readOffset = offset;
            int readEnd = offset + count;
            int readCount = 0;
            lock (this)
            {
                while (list.Count > 0 && readOffset < readEnd)
                {
                    ByteArrayNode node = list.First.Value;
                    int remaining = readEnd - readOffset;

                    if (node.length <= remaining)
                    {
                        list.RemoveFirst();
                        consumeNode(node, buffer, readOffset);
                        readOffset += node.length;
                    }
                    else
                    {
                        splitNode(node, buffer, readOffset, remaining);
                        readOffset += remaining;
                    }
                }

                readCount = readOffset - offset;
                length -= readCount;
            }
            Log("Read", buffer, offset, readCount);
            return readCount;
        }

        public int Peek(byte[] buffer)
        {
            if(buffer == null)
            {
                throw new ArgumentNullException("Peek buffer cannot be null.");
            }

            return Peek(buffer, buffer.Length);
        }

        public int Peek(byte[] buffer, int length)
        {
            return Peek(buffer, 0, length);
        }

        /// <summary>
        /// Walks the same chunks as Read but copies without changing any node or the length, so a
        /// following Read returns the same bytes if nothing reads in between.
        /// </summary>
        public int Peek(byte[] buffer, int offset, int length)
        {
            if(buffer == null)
            {
                throw new ArgumentNullException("Peek buffer cannot be null.");
            }
            if (offset + length > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("Read length exceeds buffer size");
            }

            int read = 0;
            lock (this)
            {
                LinkedListNode<ByteArrayNode> cur = list.First;
                while (cur != null && read < length)
                {
                    ByteArrayNode node = cur.Value;
                    int remaining = length - read;
                    int nodeSplit;
                    if (node.length <= remaining)
                    {
                        nodeSplit = node.length;
                    }
                    else
                    {
                        nodeSplit = remaining;
                    }

                    cur = cur.Next;

                    Array.Copy(node.bytes, node.offset, buffer, offset + read, nodeSplit);

                    read += nodeSplit;
                }
            }
            return read;
        }

        /// <summary>
        /// Seeking is unsupported, matching CanSeek returning false.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException("Stream not seekable.");
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException("Stream not seekable.");
        }   
    }

    /// <summary>
    /// splitNode shrinks the window in place by raising offset and lowering length.
    /// </summary>
    class ByteArrayNode
    {
        public byte[] bytes;
        public int offset;
        public int length;
        public ByteArrayNode(byte[] bytes, int offset, int length)
        {
            this.offset = offset;
            this.length = length;
            this.bytes = bytes;
        }
    }
}
