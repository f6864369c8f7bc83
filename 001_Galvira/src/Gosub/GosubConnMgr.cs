using System;

namespace Galvira.Gosub
{
	public enum GosubConnMgrPriority
	{
		High,
		Normal,
		Low
	}

	public enum GosubConnMgrStatus
	{
		Unknown,
		ConnectionSuccessful,
		Connecting,
		WaitingConnection,
		WaitingConnectionAbort,
		ConnectionCancelled,
		ConnectionFailed
	}

	/// <summary>
	/// The device's connection manager dials a connection on demand. A desktop is connected
	/// already, so this one always reports a connection.
	/// </summary>
	public class GosubConnMgr
	{
		public bool HaveConnection
		{
			get { return true; }
		}

		public GosubConnMgrStatus Status
		{
			get { return GosubConnMgrStatus.ConnectionSuccessful; }
		}

		public bool EstablishConnection(GosubConnMgrPriority nPriority, bool fForceNetworkConnection, bool fPoll)
		{
			return true;
		}

		public void ReleaseConnection()
		{
		}

		public void ReleaseConnection(int nCacheTime)
		{
		}
	}
}
