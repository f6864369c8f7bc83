using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Galvira.FinTS
{
	/// <summary>
	/// Implements a FinTS communication service for TCP sockets.
	/// </summary>
	public class FinCommServiceTcp : IFinCommService
	{
		/// <summary>
		/// Initializes a new FinCommServiceTcp instance.
		/// </summary>
		public FinCommServiceTcp()
		{
		}
		#region IFinCommService Members

		#region Properties

		/// <summary>
		/// Gets the connection state of the communication service.
		/// </summary>
		/// <returns>Returns the current connection state.</returns>
		public FinCommServiceState State
		{
			get
			{
				return m_nState;
			}
		}

		private FinCommServiceState m_nState;

		/// <summary>
		/// Returns the communication address of the actual connection.
		/// </summary>
		/// <returns>Returns the current CommAddress, if the service is connected, or null, 
		///  if the service is not connected.</returns>
		public string CommAddress
		{
			get
			{
				return m_sCommAddress;
			}
		}

		private string m_sCommAddress;

		/// <summary>
		/// Returns the communication address suffix of the actual connection.
		/// </summary>
		/// <returns>Returns the current CommAddress suffix, if the service is connected, or
		/// null, if the service is not connected.</returns>
		public string CommAddressSuffix
		{
			get
			{
				return m_sCommAddressSuffix;
			}
		}

		private string m_sCommAddressSuffix;

		#endregion

		#region Methods

		/// <summary>
		/// Connects to a FinTS server.
		/// </summary>
		/// <param name="sCommAddress">The communication address of the FinTS
		/// server for establishing the connection.<br />
		/// Must be well-formed and cannot be null.</param>
		/// <param name="sCommAddressSuffix">Specifies the communication address
		/// suffix of the FinTS credit institute.<br />
		/// May be null.</param>
		/// <param name="aFilter">The optional IFinFilter object that is used
		/// for filtering data; may be null.</param>
		/// <exception cref="System.InvalidOperationException">If the
		/// communication service is already connected.</exception>
		/// <exception cref="System.ArgumentException">If the communication
		/// address string is empty.</exception>
		/// <exception cref="System.ArgumentNullException">if the communication
		/// address string is <b>null</b>.</exception>
		public void Connect(
			string sCommAddress,
			string sCommAddressSuffix,
			IFinFilter aFilter)
		{
			if (sCommAddress == null)
			{
				throw new ArgumentNullException();
			}
			if (sCommAddress.Length == 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (m_nState == FinCommServiceState.Connected)
			{
				throw new InvalidOperationException("CommService instance is already connected.");
			}

			// These are stored before the host is resolved, so CommAddress keeps the string as
			// given, port included, and the filter stays set even if the connect below fails.
			m_sCommAddress = sCommAddress;
			m_sCommAddressSuffix = sCommAddressSuffix;
			m_aFilter = aFilter;
			IPAddress aIpAddress;

			int nPort = 3000;
			// The port follows the last colon, so "host:3001" gives host "host" and port 3001;
			// without a colon port 3000 is used. A non-numeric suffix makes int.Parse throw before
			// any connection attempt.
			int nLastColon = sCommAddress.LastIndexOf(':');
			if (nLastColon >= 0)
			{
				nPort = int.Parse( sCommAddress.Substring(nLastColon+1) );
				sCommAddress = sCommAddress.Substring(0, nLastColon);
			}

			// Only IPv4 literals and DNS names are accepted. Anything else, including an empty
			// host left by an address like ":3000", is reported as BadCommAddress.
			UriHostNameType aHostType = Uri.CheckHostName(sCommAddress);
			switch (aHostType)
			{
			case UriHostNameType.IPv4:
				aIpAddress = IPAddress.Parse(sCommAddress);
				break;

			case UriHostNameType.Dns:
				// Resolution errors come back as BadCommAddress rather than a connect failure.
				aIpAddress = _ResolveDns(sCommAddress);
				break;

			default:
				throw new FinCommServiceException(FinCommServiceExceptionCode.BadCommAddress);
			}

			try
			{
				m_aTcpClient = new TcpClient();
				m_aTcpClient.Connect(aIpAddress, nPort);

				m_aNetStream = m_aTcpClient.GetStream();

				// The state changes only after the stream is obtained, so a failed connect leaves
				// the previous state untouched.
				m_nState = FinCommServiceState.Connected;
			}
			catch (SocketException
			e)
			{
				_RethrowSocketException(e);
			}
		}

		private IPAddress _ResolveDns(string sCommAddress)
		{
			try
			{
				IPHostEntry aHostInfo;
				aHostInfo = Dns.Resolve( sCommAddress );
				// Only the first resolved address is used; further addresses are never tried.
				IPAddress aIpAddress = aHostInfo.AddressList[0];
				return aIpAddress;
			}
			catch (SocketException
				e)
			{
				throw new FinCommServiceException(
					FinCommServiceExceptionCode.BadCommAddress,
					"Socket Error", e);
			}
		}

		/// <summary>
		/// This method always throws, so the code that follows its call sites is never reached on
		/// the error path.
		/// </summary>
		private void _RethrowSocketException(SocketException xSocket)
		{
			FinCommServiceExceptionCode aCommServiceCode;

			// The codes are grouped under the labels below; any code not listed is treated as a
			// protocol error.
			switch (xSocket.ErrorCode)
			{
				// Proto_Error
			case 10050:
			case 10052:
				aCommServiceCode = FinCommServiceExceptionCode.ProtocolError;
				break;

				// Connect_Failure
			case 10051:
			case 10060:
			case 10061:
			case 10064:
			case 10065:
			case 11001:
			case 11002:
			case 11004:
				aCommServiceCode = FinCommServiceExceptionCode.ConnectFailure;
				break;

				// Connection_Closed
			case 10053:
			case 10054:
				aCommServiceCode = FinCommServiceExceptionCode.ConnectionClosed;
				break;

				// Proto_Error
			default:
				{
					aCommServiceCode = FinCommServiceExceptionCode.ProtocolError;
				}
				break;
			}
			
			throw new FinCommServiceException(aCommServiceCode, "Socket Error", xSocket);
		}

		/// <summary>
		/// Closes the communication connection with the FinTS server.
		/// </summary>
		public void Disconnect()
		{
			if (m_nState == FinCommServiceState.Connected)
			{
				try
				{
					// The stream is closed before its client, and any SocketException here is
					// ignored.
					m_aNetStream.Close();
					m_aTcpClient.Close();
					m_aTcpClient = null;
				}
				catch (SocketException
				)
				{
					// m_aTcpClient was already closed.
					// Ignore this error condition.
				}

				// The state is reset even when closing threw, so a later Connect is allowed.
				m_nState = FinCommServiceState.Disconnected;
			}

			// The filter is dropped even when no connection was open.
			m_aFilter = null;
		}

		/// <summary>
		/// Sends a FinTS request and waits for the response.
		/// </summary>
		/// <param name="aReqBuf">A FinMessageBuffer with the request
		/// message for transmission to the FinTS server.</param>
		/// <param name="nTimeout">A timeout of the sending and receiving operation
		/// in milliseconds.</param>
		/// <returns>A FinMessageBuffer that contains the response
		/// message.</returns>
		/// <exception cref="System.InvalidOperationException">If no connection has
		/// been established.</exception>
		/// <exception cref="System.ArgumentNullException">If aReqBuf is a null
		/// reference.</exception>
		public FinMessageBuffer SendReceive(FinMessageBuffer aReqBuf, int nTimeout)
		{
			if (aReqBuf == null)
			{
				throw new ArgumentNullException();
			}
			if (nTimeout < 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (m_nState == FinCommServiceState.Disconnected)
			{
				throw new InvalidOperationException("There is no established connection.");
			}

			FinMessageBuffer aRequest = null;
			Stream aOutputStream = null;
			Stream aInputStream = null;
			try
			{
				aOutputStream = m_aNetStream;
				// The filter wraps the network stream anew on every call.
				if (m_aFilter != null)
				{
					aOutputStream = m_aFilter.OutputFilter(m_aNetStream);
				}
				aReqBuf.Write(aOutputStream);
				// Flushing before reading makes sure the whole request, including anything
				// buffered by the filter, is sent before waiting for the reply.
				aOutputStream.Flush();

				aInputStream = m_aNetStream;
				if (m_aFilter != null)
				{
					aInputStream = m_aFilter.InputFilter(m_aNetStream);
				}

				aRequest = FinMessageBuffer.Read(aInputStream);
			}
			catch (IOException e)
			{
				// A socket error wrapped in an IOException is mapped the same way as one thrown
				// directly; any other I/O error becomes a ProtocolError.
				if (e.InnerException is SocketException)
				{
					_RethrowSocketException( (SocketException) e.InnerException );
				}
				else
				{
					throw new FinCommServiceException(
						FinCommServiceExceptionCode.ProtocolError,
						"I/O Error", e);
				}
			}
			catch (SocketException e)
			{
				_RethrowSocketException(e);
			}
			return aRequest;
		}
		#endregion
		#endregion

		#region Members

		private IFinFilter m_aFilter;

		private TcpClient m_aTcpClient;

		private NetworkStream m_aNetStream;

		#endregion
	}	// class FinCommServiceTcp

} // namespace Galvira.FinTS
