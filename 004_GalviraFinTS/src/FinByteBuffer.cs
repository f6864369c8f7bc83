using System;
using System.IO;
using System.Text;

namespace Galvira.FinTS
{
    /// <summary>
    /// Growable byte buffer that can wrap a slice of a caller's array. Element n is at Bytes[Offset
    /// + n].
    /// </summary>
    public class FinByteBuffer
    {
        #region Class Members

        /// <summary>Get number of reserved bytes.</summary>
        /// <remarks>
        /// The array of bytes contained in <c>FinByteBuffer</c> grows dynamically.
        /// It will be allocated at larger size to avoid frequent reallocations
        /// when it grows. <c>Reserve</c> is the number of bytes that will be
        /// initially reserved upon allocation and in added to the required
        /// bytes upon further reallocations. To change this value, set the
        /// <c>Reserve</c> property accordingly.
        /// </remarks>
        public int Reserve
        {
            get { return m_nReserve; }
            set
            {
                if (value <= 0) throw new ArgumentOutOfRangeException();
                m_nReserve = value;
            }
        }

        /// <summary>Get byte capacity of <c>FinByteBuffer</c>.</summary>
        /// <remarks>
        /// The array of bytes contained in <c>FinByteBuffer</c> grows dynamically.
        /// It will be allocated at larger size to avoid frequent reallocations
        /// when it grows. <c>Capacity</c> is the number of bytes currently
        /// allocated internally.
        /// </remarks>
        public int Capacity
        {
            get { return m_nCapacity; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException();
                // Capacity can only grow: a smaller value is ignored.
                _Ensure(value);
            }
        }

        /// <summary>Get internal array of bytes.</summary>
        /// <remarks>
        /// You will typically only need this to access the memory in the
        /// internal array of bytes and not to change the type. However, look
        /// into the code, if you plan to change the array type.
        /// </remarks>
        public byte[] Bytes
        {
            get { return m_vbBytes; }
        }

        /// <summary>Get byte from buffer (indexer).</summary>
        /// <param name="i">Index to byte from zero to <c>Length-1</c>.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Index is out of range.
        /// </exception>
        public byte this[int i]
        {
            get
            {
                if (i < 0 || i >= m_nLength) throw new ArgumentOutOfRangeException();
                return m_vbBytes[m_nOffset + i];
            }
            set
            {
                if (i < 0 || i >= m_nLength) throw new ArgumentOutOfRangeException();
                m_vbBytes[m_nOffset + i] = value;
            }
        }

        /// <summary>Get offset of bytes in internal array.</summary>
        /// <remarks>
        /// Element <c>FinByteBuffer</c>[n] is at byte
        /// <c>Bytes</c>[<c>Offset</c> + <c>n</c>].
        /// For instances created with the default constructor
        /// <c>FinByteBuffer()</c> or setting parameter
        /// <c>nInitialCapacity</c> to zero, this will be zero. For instances
        /// created with the constructor <c>FinByteBuffer(byte[] vbBytes,
        /// int nOffset, int nLength)</c>, this will be parameter
        /// <c>nOffset</c> or with the constructor
        /// <c>FinByteBuffer(byte[] vbBytes)</c>, this will be
        /// zero.
        /// </remarks>
        public int Offset
        {
            get { return m_nOffset; }
        }

        /// <summary>Get length of buffer in bytes.</summary>
        public int Length
        {
            get { return m_nLength; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException();
                if (value > m_nLength)
                {
                    // New bytes are zero-filled so that the data behind a grown length is defined.
                    // The index here does not add m_nOffset, and _Ensure resets the offset to 0
                    // only when it reallocates.
                    _Ensure(value);
                    for (int i = m_nLength; i < value; i++) m_vbBytes[i] = 0;
                }
                m_nLength = value;
            }
        }

        #endregion Class Members

        #region Construction & Destruction

        /// <summary>
        /// Create empty instance of <c>FinByteBuffer</c>.
        /// </summary>
        /// <remarks>
        /// <c>FinByteBuffer</c> grows dynamically. Here, <c>Reserve</c> bytes are allocated.
        /// Use the default construtor if you have no clue about the number
        /// of bytes that are going to be appended to <c>FinByteBuffer</c>.
        /// Call the constructor with parameter <c>nInitialCapacity</c> if
        /// you already know, how many bytes you will add toGrowBuffer. This
        /// avoids reallocation.
        /// </remarks>
        public FinByteBuffer()
        {
            // Allocates Reserve bytes at the start; the default is 512.
            m_nCapacity = m_nReserve;
            m_vbBytes = new byte[m_nCapacity];
        }

        /// <summary>
        /// Create empty instance of <c>FinByteBuffer</c> with a given
        /// initial capacity.
        /// </summary>
        /// <remarks>
        /// <c>FinByteBuffer</c> grows dynamically. Call this constructor with
        /// parameter <c>nInitialCapacity</c> if you already know, how many
        /// bytes you will add to <c>FinByteBuffer</c>. This avoids reallocation.
        /// </remarks>
        /// <param name="nInitialCapacity">
        /// Number of bytes initially allocated in <c>FinByteBuffer</c>.
        /// </param>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Parameter <c>nInitialCapacity</c> is negative.
        /// </exception>
        public FinByteBuffer(int nInitialCapacity)
        {
            if (nInitialCapacity < 0) throw new ArgumentOutOfRangeException();

            m_nCapacity = nInitialCapacity;
            // With capacity 0 the array stays null until the first append allocates one.
            if (m_nCapacity > 0) m_vbBytes = new byte[m_nCapacity];
        }

        /// <summary>
        /// Create new instance of <c>FinByteBuffer</c> that wraps an existing
        /// array of bytes.
        /// </summary>
        /// <param name="vbBytes">
        /// Array of bytes that <c>FinByteBuffer</c> wrapps.
        /// </param>
        /// <param name="nOffset">
        /// Offset within <c>vbBytes</c> that initially points to byte 0 in
        /// <c>FinByteBuffer</c>.
        /// </param>
        /// <param name="nLength">
        /// Number of bytes initially available in <c>FinByteBuffer</c>.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Argument <c>vbBytes</c> may not be <c>null</c>.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Arguments <c>nFirst</c> or <c>nLength</c> are out of range for
        /// parameter <c>vbBytes</c>.
        /// </exception>
        public FinByteBuffer(byte[] vbBytes, int nOffset, int nLength)
        {
            if (vbBytes == null) throw new ArgumentNullException();
            if (nOffset < 0 || nLength < 0 || nOffset + nLength > vbBytes.Length) throw new ArgumentOutOfRangeException();

            // The caller's array is shared and not copied, until growing forces a reallocation.
            m_vbBytes = vbBytes;
            m_nOffset = nOffset;
            m_nLength = nLength;
            // Capacity is the wrapped length, so the first append always reallocates and stops
            // sharing the caller's array.
            m_nCapacity = nLength;
        }

        /// <summary>
        /// Create new instance of <c>FinByteBuffer</c> that wraps an existing
        /// array of bytes.
        /// </summary>
        /// <param name="vbBytes">
        /// Array of bytes that <c>FinByteBuffer</c> wrapps.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Argument <c>vbBytes</c> may not be <c>null</c>.
        /// </exception>
        public FinByteBuffer(byte[] vbBytes)
        {
            if (vbBytes == null) throw new ArgumentNullException();

            m_vbBytes = vbBytes;
            m_nOffset = 0;
            m_nLength = vbBytes.Length;
            m_nCapacity = m_nLength;
        }

        #endregion Construction & Destruction

        #region Appending Data

        /// <summary>
        /// Append one byte to <c>FinByteBuffer</c>.
        /// </summary>
        /// <param name="b">
        /// byte to append to <c>FinByteBuffer</c>.
        /// </param>
        public void AppendByte(byte b)
        {
            _Ensure(m_nLength + 1);
            m_vbBytes[m_nOffset + m_nLength++] = b;
        }

        /// <summary>
        /// Append bytes from byte array to <c>FinByteBuffer</c>.
        /// </summary>
        /// <param name="vbBytes">
        /// Byte array to add bytes from.
        /// </param>
        /// <param name="nOffset">
        /// Offset within byte array to add first byte from.
        /// </param>
        /// <param name="nLength">
        /// Number of bytes to add.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Parameter <c>vbBytes</c> is <c>null</c>.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Arguments <c>nLength</c> or <c>nLength</c> are out of range
        /// for parameter <c>vbBytes</c>.
        /// </exception>
        public void AppendByteArray(byte[] vbBytes, int nOffset, int nLength)
        {
            if (vbBytes == null) throw new ArgumentNullException();
            if (nOffset < 0 || nLength < 0 || nOffset + nLength > vbBytes.Length) throw new ArgumentOutOfRangeException();
            _Ensure(m_nLength + nLength);
            Buffer.BlockCopy(vbBytes, nOffset, m_vbBytes, m_nOffset + m_nLength, nLength);
            m_nLength += nLength;
        }

        /// <summary>
        /// Append bytes from byte array to <c>FinByteBuffer</c>.
        /// </summary>
        /// <param name="vbBytes">
        /// Byte array to add bytes from.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Parameter <c>vbBytes</c> is <c>null</c>.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Arguments <c>nLength</c> or <c>nLength</c> are out of range
        /// for parameter <c>vbBytes</c>.
        /// </exception>
        public void AppendByteArray(byte[] vbBytes)
        {
            // A null array fails here with NullReferenceException when .Length is read, before the
            // overload's ArgumentNullException.
            AppendByteArray(vbBytes, 0, vbBytes.Length);
        }

        /// <summary>
        /// Append bytes from buffer to buffer.
        /// </summary>
        /// <param name="aByteBuffer">
        /// Add bytes from this buffer to buffer.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Parameter <c>aByteBuffer</c> is <c>null</c>.
        /// </exception>
        public void AppendByteBuffer(FinByteBuffer aByteBuffer)
        {
            if (aByteBuffer == null) throw new ArgumentNullException();
            _Ensure(m_nLength + aByteBuffer.m_nLength);
            Buffer.BlockCopy(aByteBuffer.m_vbBytes, aByteBuffer.m_nOffset, m_vbBytes, m_nOffset + m_nLength, aByteBuffer.m_nLength);
            m_nLength += aByteBuffer.m_nLength;
        }

        /// <summary>
        /// Append characters from <c>String</c> to <c>FinByteBuffer</c>.
        /// </summary>
        /// <remarks>
        /// Be aware that <c>AppendString()</c> copies the lower 8 bits
        /// of each character in the <c>String</c> to <c>FinByteBuffer</c>.
        /// If array of bytes contains text encoded with a character set
        /// different than the <c>String</c> object, this will generally fail.
        /// </remarks>
        /// <param name="s">
        /// Add characters from <c>String</c> to <c>FinByteBuffer</c>
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Parameter <c>s</c> is <c>null</c>
        /// </exception>
        public void AppendString(string s)
        {
            if (s == null) throw new ArgumentNullException();
            // Each char is truncated to its low 8 bits, so anything above U+00FF gets mangled.
            _Ensure(m_nLength + s.Length);
            for (int i = 0; i < s.Length; i++) m_vbBytes[m_nOffset + m_nLength++] = (byte)s[i];
        }

        /// <summary>
        /// Append bytes from <c>System.IO.Stream</c> (typically a file or
        /// stream) to <c>FinByteBuffer</c>.
        /// </summary>
        /// <param name="aStream">
        /// An instance of a subclasss of <c>System.IO.Stream</c>. Either bind
        /// an instance to a named file before calling <c>AppendByteStream()</c>
        /// or append also other streams. Currently only file streams
        /// have been tested.
        /// </param>
        /// <param name="nLength">
        /// Number of bytes to transfer from file to buffer.
        /// </param>
        /// <returns>
        /// number of bytes appended to buffer.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// Parameter <c>aStream</c> is <c>null</c>.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Parameter <c>nLength</c> is negative or <c>Int32.MaxValue</c>.
        /// </exception>
        public int AppendByteStream(Stream aStream, int nLength)
        {
            if (aStream == null) throw new ArgumentNullException();
            // Int32.MaxValue is rejected because _Ensure would have to hold m_nLength plus it.
            if (nLength < 0 || nLength == Int32.MaxValue) throw new ArgumentOutOfRangeException();
            _Ensure(m_nLength + nLength);

            int n = nLength;
            while (n > 0)
            {
                int nNumRead = aStream.Read(m_vbBytes, m_nOffset + m_nLength, n);
                // A read of 0 bytes means end of stream, so fewer than nLength bytes may be
                // appended. The return value is the count actually appended.
                if (nNumRead == 0) break;
                m_nLength += nNumRead;
                n -= nNumRead;
            }

            return nLength - n;
        }

        #endregion Appending Data

        #region Transformation

        /// <summary>
        /// Create simple byte array from <c>FinByteBuffer</c>.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] vbBytes = new byte[m_nLength];
            if (m_nLength > 0) Buffer.BlockCopy(m_vbBytes, m_nOffset, vbBytes, 0, m_nLength);

            return vbBytes;
        }

        /// <summary>
        /// Create <c>String</c> object from bytes in <c>FinByteBuffer</c>.
        /// </summary>
        public string ToString(Encoding aEncoding)
        {
            // Throws NullReferenceException when aEncoding is null.
            return aEncoding.GetString(m_vbBytes, m_nOffset, m_nLength);
        }

        /// <summary>
        /// Create copy of this object.
        /// </summary>
        public FinByteBuffer Clone()
        {
            // The clone gets its own compact array with offset 0.
            byte[] vbCopy = ToArray();
            return new FinByteBuffer(vbCopy);
        }

        #endregion Transformation

        #region Private Implementation

        private int m_nReserve = 512;   // number of bytes reserved when allocating/reallocatung
        private int m_nCapacity = 0;    // current number of bytes allocated
        private byte[] m_vbBytes = null;
        private int m_nOffset = 0;
        private int m_nLength = 0;

        /// <summary>
        /// Reallocates only when the request is larger than the current capacity.
        /// </summary>
        private void _Ensure(int nCapacity)
        {
            if (nCapacity > m_nCapacity) _Realloc(nCapacity);
        }

        private void _Realloc(int nCapacity)
        {
            int nNewCapacity;
            // Adds Reserve on top of the request, clamped so the sum cannot overflow. For example,
            // a request of 600 with Reserve 512 gives 1112.
            if (nCapacity >= Int32.MaxValue - m_nReserve)
                nNewCapacity = Int32.MaxValue;
            else
                nNewCapacity = nCapacity + m_nReserve;

            byte[] vbBytes = new byte[nNewCapacity];

            // Only the live bytes are copied and moved to offset 0, so a wrapped slice gets
            // detached from the caller's array.
            if (m_nLength > 0) Buffer.BlockCopy(m_vbBytes, m_nOffset, vbBytes, 0, m_nLength);

            m_nCapacity = nNewCapacity;
            m_vbBytes = vbBytes;
            m_nOffset = 0;
        }

        #endregion Private Implementation
    }
}
