using System;

using Galvira.Crypto;

namespace Galvira.FinTS
{
	#region FinHashRipeMD160 class

	/// <summary>
	/// FinHashRipeMD160 class.
	/// </summary>
	/// <threadsafety instance="true"/>
	/// <seealso cref="FinSignature"/>
	public class FinHashRipeMD160 : IFinHashAlgorithm
	{
		#region Fields

		/// <summary>
		/// One hash state per instance; calls from two threads would mix their data into the same
		/// digest.
		/// </summary>
		private CryRipeMD160 m_aRipeMD160;

		#endregion

		#region Methods

		/// <summary>
		/// Initialises the object.
		/// </summary>
		/// <seealso cref="Hash(FinByteBuffer)"/>
		/// <seealso cref="Finalise()"/>
		public void Initialise()
		{
			// Starts a new digest; any data hashed before this call is discarded.
			m_aRipeMD160.Initialize();
		}

		/// <summary>
		/// Hashes the specified data.
		/// </summary>
		/// <seealso cref="Initialise"/>
		/// <seealso cref="Finalise()"/>
		public void Hash(FinByteBuffer aDataBuffer)
		{
			if((object)aDataBuffer == null)
			{
				throw new ArgumentNullException();
			}
			
			// No icky clones:

			m_aRipeMD160.HashCore(aDataBuffer.Bytes, aDataBuffer.Offset, aDataBuffer.Length);
		}

		/// <summary>
		/// Gets the hash digest.
		/// </summary>
		/// <seealso cref="Initialise"/>
		/// <seealso cref="Hash(FinByteBuffer)"/>
		public byte[] Finalise()
		{
			// The digest covers every buffer passed to Hash since the last Initialise; call
			// Initialise again before reusing this object for a new message.
			return m_aRipeMD160.HashFinal();
		}

		#endregion

		#region Construction

		/// <summary>
		/// Initialises a <b>FinHashRipeMD160</b> object.
		/// </summary>
		public FinHashRipeMD160()
		{
			m_aRipeMD160 = new CryRipeMD160();
		}

		#endregion
	}

	#endregion
}
