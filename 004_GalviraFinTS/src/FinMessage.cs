using System;
using System.Collections;
using System.Text;

using Galvira.Swift;

namespace Galvira.FinTS
{
	/// <summary>
	/// A message can either be received or sent to a server.  
	/// To compose a message, you first create a FinMessage object and add orders to it via AddOrderSegment(). 
	/// After the message composition is complete, you let your dialog object sign and send it.  
	/// Once received, a FinMessage object will contain segments and buffers which represent the entire response message.
	/// </summary>
	public sealed class FinMessage
	{
		#region Fields

		/// <summary>
		/// The FinTS protocol version with which this object is compatible.
		/// </summary>
		private int m_nFinTSVersion;

		/// <summary>
		/// The server-assigned dialog ID.
		/// May be "0" for new dialogs which have not yet been initialized.
		/// Populated with actual value after response is received.
		/// </summary>
		private string m_sDialogID;

		/// <summary>
		/// The message number for this message as assigned by the client.
		/// </summary>
		private int m_nMsgNo;

		/// <summary>
		/// The number of digital signatures expected on this message.
		/// </summary>
		private int m_nNumSignaturesRequired;
    
		/// <summary>
		/// Collection of unmatched response segments.
		/// </summary>
		private ArrayList m_vOrphanResponseSegments;

		/// <summary>
		/// Collection of unmatched status segments.
		/// </summary>
		private ArrayList m_vOrphanStatusSegments;

		/// <summary>
		/// The collection of orders.
		/// </summary>
		private ArrayList m_vOrders;

		/// <summary>
		/// State of this message.
		/// </summary>
		private FinMessageState m_nState;

		/// <summary>
		/// Status segment for entire message.
		/// </summary>
		private FinStatusSegment m_aStatusSegment;

		/// <summary>
		/// Placeholder for request message.
		/// </summary>
		private FinMessageBuffer m_aReqMsgBuf;

		/// <summary>
		/// Result of the bank's signature.
		/// </summary>
		private FinMessageBankSignature m_nBankSignature;

		#endregion

		#region Public Properties

		/// <summary>
		/// Banking server's FinTS protocol version
		/// (e.g.: 201 for Version 2.01, 210 for Version 2.1).
		/// </summary>
		public int FinTSVersion
		{
			get { return(m_nFinTSVersion); }
		}

		/// <summary>
		/// Dialog ID.
		/// May be "0" for new dialogs which have not yet been initialized.
		/// </summary>
		public string DialogID
		{
			get { return(m_sDialogID); }
		}

		/// <summary>
		/// The message number for this message as assigned by the client.
		/// </summary>
		public int MsgNo
		{
			get { return(m_nMsgNo); }
		}

		/// <summary>
		/// Number of digital signatures to expect on this message.
		/// </summary>
		public int NumSignaturesRequired
		{
			get { return(m_nNumSignaturesRequired); }
			set
			{
				// At most three signatures are allowed, and only before signing or sending.
				if(value <= 0 || value > 3)
				{
					throw(new ArgumentOutOfRangeException());
				}
                
				if(m_nState != FinMessageState.Init)
				{
					throw(new InvalidOperationException("set_NumSignaturesRequired: Message not in Init state."));
				}

				m_nNumSignaturesRequired = value;
			}
		}

		/// <summary>
		/// Contains the status of the entire message.
		/// </summary>
		public FinStatusSegment StatusSegment
		{
			get { return(m_aStatusSegment); }
		}

		/// <summary>
		/// True if our message was successfully responded to by the banking server.
		/// </summary>
		public bool Success
		{
			get { return(m_aStatusSegment != null && m_aStatusSegment.Success); }
		}

		/// <summary>
		/// Response segments which could not be matched to any orders.
		/// </summary>
		public IList OrphanResponseSegments
		{
			get { return(m_vOrphanResponseSegments); }
		}

		/// <summary>
		/// Status segments which could not be mapped to base segments.
		/// </summary>
		public IList OrphanStatusSegments
		{
			get { return(m_vOrphanStatusSegments); }
		}

		/// <summary>
		/// List of all orders in this message which have status segments attached.
		/// </summary>
		public IList Orders
		{
			get { return(m_vOrders); }
		}

		/// <summary>
		/// State of this message.
		/// </summary>
		public FinMessageState State
		{
			get { return(m_nState); }
		}

		/// <summary>
		/// Result of the bank's signature.
		/// Please note that this only reflects the integrity of the message
		/// that was received from the bank and does not say anything about the success
		/// of the transaction defined by the order.
		/// </summary>
		public FinMessageBankSignature BankSignature
		{
			get { return(m_nBankSignature); }
		}
        
		#endregion

		/// <summary>
		/// Constructs a new message buffer for a specific version protocol.
		/// </summary>
		/// <param name="nFinTSVersion">
		/// FinTS protocol version. For example: use 201 for version 2.01, 210 for version 2.1.
		/// </param>
		public FinMessage(int nFinTSVersion)
		{
			// Versions are three digits, 201 being the lowest accepted.
			if(nFinTSVersion < 201 || nFinTSVersion > 999)
			{
				throw(new ArgumentOutOfRangeException());
			}

			m_nFinTSVersion = nFinTSVersion;
			m_sDialogID = null;
			m_nMsgNo = 0;
			m_nNumSignaturesRequired = 0;
			m_vOrphanResponseSegments = new ArrayList();
			m_vOrphanStatusSegments = new ArrayList();
			m_vOrders = new ArrayList();
			m_nState = FinMessageState.Init;
			m_aStatusSegment = null;
			m_aReqMsgBuf = null;
		}

		/// <summary>
		/// Adds a FinTS order to this message.
		/// </summary>
		/// <param name="aOrderSegment">
		/// Order segment to add to this message.
		/// </param>
		public void AddOrderSegment(FinSegment aOrderSegment)
		{
			if(m_nState != FinMessageState.Init)
			{
				throw(new InvalidOperationException("AddOrderSegment: Message not in Init state."));
			}

			AddOrder(new FinOrder(aOrderSegment));
		}
        
		/// <summary>
		/// Adds a FinTS order to this message.
		/// </summary>
		/// <param name="aOrder">
		/// Order object to add to this message.
		/// </param>
		public void AddOrder(FinOrder aOrder)
		{
			if(m_nState != FinMessageState.Init)
			{
				throw(new InvalidOperationException("AddOrder: Message not in Init state."));
			}

			m_vOrders.Add(aOrder);
		}

		/// <summary>
		/// Attempts to locate order object with the specified order segment number.
		/// </summary>
		public FinOrder FindOrder(int nSegNo)
		{
			foreach(FinOrder aOrder in m_vOrders)
			{
				if(aOrder.OrderSegNo == nSegNo)
				{
					return(aOrder);
				}
			}

			return(null);
		}

		/// <summary>
		/// Signs the message buffer using PIN/TAN security.
		/// </summary>
		public void Sign(FinContact aContact, FinSignerRole nSignerRole, string sPin, string sTan)
		{
			_BeforeSign(aContact);

			// Create signature header segment HNSHK.  This will create and add a new
			// segment at the beginning of the message.
			FinSegment aHNSHK = _CreateHNSHK(aContact, null, nSignerRole, 2);
			// The signature header always takes segment number 2, right after the message header,
			// which is why orders are renumbered from NumSignaturesRequired + 2.
			m_aReqMsgBuf.Insert(0, aHNSHK.GenerateBytes());

			// Create signature trailer segment HNSHA.  This will create and add a new
			// segment to the end of the message.
			FinSegment aHNSHA = _CreateHNSHA(3 + m_vOrders.Count, null, sPin, sTan);
			m_aReqMsgBuf.Add(aHNSHA.GenerateBytes());

			_AfterSign(aContact);
		}

		/// <summary>
		/// Signs the message buffer using RDH/DDV/RAH security.
		/// </summary>
		public void Sign(FinContact aContact, FinSignerRole nSignerRole, FinSecureKey aKey)
		{
			_BeforeSign(aContact);

			// Create signature header segment HNSHK.  This will create and add a new
			// segment at the beginning of the message.
			FinSegment aHNSHK = _CreateHNSHK(aContact, aKey, nSignerRole, 2);
			m_aReqMsgBuf.Insert(0, aHNSHK.GenerateBytes());

			// Sign the message.  The signature is created using the algorithm that's
			// specified by the supplied key.
			byte[] vbSignature = null;
			byte[] vbHash = null;
			FinHash nHashAlgorithm = aKey.GetHashAlgorithm();
			IFinHashAlgorithm aHashAlgorithm = FinHashAlgorithmFactory.CreateHashAlgorithm(nHashAlgorithm);
			// The hash is taken after HNSHK is inserted and before HNSHA is appended, so it covers
			// the header plus all orders but never the trailer that will carry the signature.
			vbHash = m_aReqMsgBuf.Hash(aHashAlgorithm);
			vbSignature = aContact.SecurityMedia.SignHash(aContact, aKey, vbHash);

			// Create signature trailer segment HNSHA.This will create and add a new
			// segment to the end of the message.
			FinSegment aHNSHA = _CreateHNSHA(3 + m_vOrders.Count, vbSignature, null, null);
			m_aReqMsgBuf.Add(aHNSHA.GenerateBytes());

			_AfterSign(aContact);
		}

		/// <summary>
		/// Accumulates all returned status segments into a string and returns it.
		/// </summary>
		public string BuildStatusText(bool fIncludeOrders)
		{
			StringBuilder aText = new StringBuilder(200);

			// Add global server response message.
			aText.Append(m_aStatusSegment.ToString());

			// Add orphans.
			foreach(FinStatusSegment aHIRMS in m_vOrphanStatusSegments)
			{
				aText.Append("; ");
				aText.Append(aHIRMS.ToString());
			}

			// Add order responses to client messages.
			if(fIncludeOrders)
			{
				foreach(FinOrder aOrder in m_vOrders)
				{
					if(aOrder.StatusSegment != null)
					{
						aText.Append("; ");
						aText.Append(aOrder.StatusSegment.ToString());
					}
				}
			}

			return(aText.ToString());
		}

		/// <summary>
		/// Attempts to lookup the status code in the message code list.
		/// </summary>
		public FinStatus FindStatusCode(int nStatusCode, bool fSearchOrphan, bool fSearchOrders)
		{
			// Initially check the global message segment.
			FinStatus aStatus = m_aStatusSegment.FindStatus(nStatusCode);
			if(aStatus != null)
			{
				return(aStatus);
			}

			// Search orphans.
			if(fSearchOrphan)
			{
				foreach(FinStatusSegment aHIRMS in m_vOrphanStatusSegments)
				{
					aStatus = aHIRMS.FindStatus(nStatusCode);
					if(aStatus != null)
					{
						return(aStatus);
					}
				}
			}

			// Search attached orders.
			if(fSearchOrders)
			{
				foreach(FinOrder aOrder in m_vOrders)
				{
					if(aOrder.StatusSegment != null)
					{
						aStatus = aOrder.StatusSegment.FindStatus(nStatusCode);
						if(aStatus != null)
						{
							return(aStatus);
						}
					}
				}
			}

			return(null);
		}
		
		/// <summary>
		/// Evaluates the server report of message processing.
		/// </summary>
		public FinMessageResult EvaluateMessageResult()
		{
			FinMessageResult nResult = FinMessageResult.Success;

			// First, check the global message result segment.
			if(m_aStatusSegment == null)
			{
				return(FinMessageResult.Error);
			}

			nResult = _EvaluateStatusSegment(null, m_aStatusSegment);
			if(nResult != FinMessageResult.Success)
			{
				return(nResult);
			}

			// Second, check orphaned response segments.
			foreach(FinStatusSegment aHIRMS in m_vOrphanStatusSegments)
			{
				int nRefSegNo = aHIRMS.Segment.RefSegNo;
				
				// Orphan status segments are mapped by their reference number: 2 is the signature
				// header, 998 and 999 are the encryption envelope and data, and anything else is
				// taken to be the signature trailer.
				switch(nRefSegNo)
				{
					case 2:
						nResult = _EvaluateStatusSegment("HNSHK", aHIRMS);
						break;
					case 998:
						nResult = _EvaluateStatusSegment("HNVSK", aHIRMS);
						break;
					case 999:
						nResult = _EvaluateStatusSegment("HNVSD", aHIRMS);
						break;
					default:
						nResult = _EvaluateStatusSegment("HNSHA", aHIRMS);
						break;
				}

				if(nResult != FinMessageResult.Success)
				{
					return(nResult);
				}
			}

			// Third, check result segments in client messages.
			foreach(FinOrder aOrder in m_vOrders)
			{
				if(aOrder.StatusSegment != null)
				{
					nResult = _EvaluateStatusSegment(aOrder.OrderType, aOrder.StatusSegment);
					if(nResult != FinMessageResult.Success)
					{						
						return(nResult);
					}
				}
			}

			// Codes matched above return early; otherwise the overall result still depends on the
			// global status segment's own success flag.
			if(!m_aStatusSegment.Success)
			{
				return(FinMessageResult.Error);
			}

			return(FinMessageResult.Success);
		}

		/// <summary>
		/// Called by the FinTS banking dialog to get outgoing request message.
		/// </summary>
		internal FinMessageBuffer GenerateReqMsgBuf(FinDialog aDialog)
		{
			if(m_nState != FinMessageState.Init && m_nState != FinMessageState.Signed)
			{
				throw(new InvalidOperationException("GenerateReqMsgBuf: Message not in Init or Signed state."));
			}

			if(aDialog.Contact.FinTSVersion != m_nFinTSVersion)
			{
				throw(new InvalidOperationException("GenerateReqMsgBuf: FinTS version of contact does not match message."));
			}

			// Basic request message initialization.
			m_sDialogID = aDialog.DialogID;
			m_nMsgNo = aDialog.NextMsgNo;

			// Format message.
			if(m_nState == FinMessageState.Init)
			{
				// Initial message.  Message header is not available until signed.
				_RenumOrders(m_nNumSignaturesRequired + 2);
				m_aReqMsgBuf = _GenerateReqMsgBuf();
			}
			else
			{
				// Already signed.
				m_aReqMsgBuf.DialogID = m_sDialogID;
				m_aReqMsgBuf.MsgNo = m_nMsgNo;
			}
            
			// Encrypt the message.
			if(aDialog.Encryption != FinEncryption.None)
			{
				FinMonitor.Singleton.TraceMsgBuf(aDialog, "Client message before encryption", m_aReqMsgBuf);

				byte[] vbCryptogram = null;
				FinSecureKey aKey = null;

				if(aDialog.Encryption == FinEncryption.PlainText)
				{
					// Plain text.  No encryption information required in header.

					m_aReqMsgBuf.Encrypt(null, null);
					// Plain text still needs a cryptogram element in HNVSK, so an all-zero 8-byte
					// placeholder stands in for an encrypted session key.
					vbCryptogram = PinTanDefaultValue;
				}
				else
				{
					FinContact aServer = aDialog.Contact;
					aKey = aServer.GetBankKey(FinSecureKeyType.BankCipheringKey);
					if(aKey == null)
					{
						throw(new FinSecurityException(FinSecurityExceptionCode.IncompleteSecurityMedia, "Missing key for encryption."));
					}

					// Generate a cipher algorithm.
					IFinCipherAlgorithm aCipherAlgorithm = null;
					aCipherAlgorithm = aServer.CreateCipherAlgorithm();

					// Generate a session key to encrypt THIS message.
					byte[] vbSessionKey = null;
					vbSessionKey = aCipherAlgorithm.GenerateSessionKey();

					// Encrypt the message content.
					m_aReqMsgBuf.Encrypt(vbSessionKey, aCipherAlgorithm);

					// Encrypt the session key.
					IFinSecurityMedia aMedia = aServer.SecurityMedia;
					if(aMedia != null && ((aMedia.Capabilities & FinSecurityMediaCaps.CanVerifyEncrypt) != 0))
					{
						vbCryptogram = aMedia.Encrypt(aServer, aKey, vbSessionKey);
					}
					else
					{
						// Smart-cards do not support asymmetric encryption.
						vbCryptogram = aKey.Encrypt(vbSessionKey);
					}
				}

				// Create HNVSK security envelope segment.
				FinSegment aHNVSK = _CreateHNVSK(aDialog.Contact, aKey, vbCryptogram, aDialog.Encryption, FinCompression.None);
				// HNVSK goes in front of the encrypted content; its segment number 998 is what
				// lets status segments referring to it be told apart in EvaluateMessageResult.
				m_aReqMsgBuf.Insert(0, aHNVSK.GenerateBytes());
			}

			// Indicate message sent.
			m_nState = FinMessageState.Sent;
			
			return(m_aReqMsgBuf);
		}

		/// <summary>
		/// Called by the FinTS banking dialog to process response message buffer.
		/// </summary>
		internal void ParseRespMsgBuf(FinDialog aDialog, FinMessageBuffer aRespMsgBuf)
		{
			if(m_nState != FinMessageState.Sent)
			{
				throw(new InvalidOperationException("ParseRespMsgBuf: Message has not been sent."));
			}

			// Two buffers are the message header and end, so at least one content segment is
			// required.
			if(aRespMsgBuf.Count <= 2)
			{
				throw(new InvalidOperationException("ParseRespMsgBuf: Buffer contains no content segments."));
			}

			if(aDialog.Contact.FinTSVersion != m_nFinTSVersion)
			{
				throw(new InvalidOperationException("ParseRespMsgBuf: FinTS version of dialog does not match message."));
			}

			// If client initiated dialog, set client dialog ID to server's response
			if(m_sDialogID == "0")
			{
				m_sDialogID = aRespMsgBuf.DialogID;
			}
			else if(m_sDialogID != aRespMsgBuf.DialogID)
			{
				FinMonitor.Singleton.Trace(aDialog, "*** Dialog ID of response message does not match dialog ID of request!");
			}

			if(m_nMsgNo != aRespMsgBuf.MsgNo)
			{
				FinMonitor.Singleton.Trace(aDialog, "*** Message number of response message does not match message number of request!");
			}

			// Decryption must come before signature handling, because the signature segments are
			// inside the encrypted data.
			if(aRespMsgBuf.Encrypted)
			{
				if(aDialog.Encryption == FinEncryption.PlainText)
				{
					// Plain text.  No encryption information required.
					aRespMsgBuf.Decrypt(null, null);
				}
				else
				{
					// Get security media.
					IFinSecurityMedia aMedia = aDialog.Contact.SecurityMedia;

					// Retrieve original security envelope (HNVSK) and extract key information.
					FinSegmentBuffer aHNVSKBuf = aRespMsgBuf.FirstBuffer;
					FinSegment aHNVSK = new FinSegment();
					aHNVSK.ParseBytes(aHNVSKBuf);
					// HNVSK version 3 and later carries an extra security profile element at
					// position 2, which shifts every later data element by one; so the key name
					// moves from element 7 to element 8.
					int nHNVSKStart = aHNVSK.Version >= 3 ? 8 : 7;
					int nHNVSKKeyNumber = aHNVSK.GetIntegerElement(nHNVSKStart, 5);
					int nHNVSKKeyVersion = aHNVSK.GetIntegerElement(nHNVSKStart, 6);

					// Received message is encrypted.  Locate our user ciphering key.
					FinSecureKey aKey = aMedia.ObtainKey(aDialog.Contact, FinSecureKeyType.UserCipheringKey, nHNVSKKeyNumber, nHNVSKKeyVersion);
					if(aKey == null)
					{
						throw(new FinSecurityException(FinSecurityExceptionCode.DecryptFailure, "Missing key for decryption!"));
					}

					// Generate decryption algorithm.
					IFinCipherAlgorithm aCipherAlgorithm = null;
					aCipherAlgorithm = aDialog.Contact.CreateCipherAlgorithm();

					// Decrypt the session key.
					int nHNVSKCryptogramOffset = aHNVSK.Version >= 3 ? 7 : 6;
					byte[] vbCryptogram = aHNVSK.GetBinaryElement(nHNVSKCryptogramOffset, 4).ToArray();
					byte[] vbSessionKey = aMedia.Decrypt(aDialog.Contact, aKey, vbCryptogram);

					// Decrypt the message content.  Track the security algorithm.
					aRespMsgBuf.Decrypt(vbSessionKey, aCipherAlgorithm);
				}

				FinMonitor.Singleton.TraceMsgBuf(aDialog, "Server message after decryption", aRespMsgBuf);
			}

			if(aRespMsgBuf.Signed)
			{
				FinSegmentBuffer aHNSHK = aRespMsgBuf.FirstBuffer;
				FinSegment aHNSHK1 = new FinSegment();
				aHNSHK1.ParseBytes(aHNSHK);

				FinSegmentBuffer aHNSHA = aRespMsgBuf.LastBuffer;
				FinSegment aHNSHA1 = new FinSegment();
				aHNSHA1.ParseBytes(aHNSHA);
				FinByteBuffer aHNSHA1Sig = aHNSHA1.GetBinaryElement(3, 1);

				// Remove HNSHA.
				aRespMsgBuf.RemoveAt(aRespMsgBuf.Count - 3);

				// Like HNVSK, HNSHK version 4 adds the security profile at element 2, moving the
				// security function from element 2 to 3 and the hash algorithm from element 9 to
				// 10.
				int nSecurityFunction = aHNSHK1.Version >= 4 ? 3 : 2;

				int nSecurityFunctionValue = aHNSHK1.GetIntegerElement(nSecurityFunction, 1);
				// A security function of 0 or 900 and above is treated as a dummy signature and is
				// not verified; only values 1 to 899 require a bank key and a signature value.
				if((nSecurityFunctionValue != 0) && (nSecurityFunctionValue < 900))
				{
					if(aHNSHA1Sig == null)
					{
						m_nBankSignature = FinMessageBankSignature.VerifyFailed;
						throw(new FinSecurityException(FinSecurityExceptionCode.SignatureVerifyFailure, "Bank signature value not found!"));
					}

					// Initialize a key.
					FinSecureKey aKey = null;
					bool fIsNewBankKey = false;
					// Only the first reply of a bank-key initialisation dialog is checked against
					// the key it carries in HIISA; every other reply needs the stored bank
					// authentication key, so a missing stored key fails verification.
					if(aDialog.DialogType == FinDialogType.InitBankKey && aRespMsgBuf.MsgNo == 1)
					{
						// Extract bank key from HIISA segment.
						fIsNewBankKey = true;
						aKey = _ExtractHIISA(aRespMsgBuf);
					}
					else
					{
						// Lookup our key.
						fIsNewBankKey = false;
						aKey = aDialog.Contact.GetBankKey(FinSecureKeyType.BankAuthenticationKey);
					}
                    
					if(aKey == null)
					{
						m_nBankSignature = FinMessageBankSignature.BankKeyNotFound;
						throw(new FinSecurityException(FinSecurityExceptionCode.SignatureVerifyFailure, "Missing key for signature verification!"));
					}

					// Start hashing the message body.
					int nHashAlgorithmValue = aHNSHK1.Version >= 4 ? 10 : 9;
					FinHash nHashAlgorithm = (FinHash)aHNSHK1.GetIntegerElement(nHashAlgorithmValue, 2);
					IFinHashAlgorithm aHashAlgorithm = FinHashAlgorithmFactory.CreateHashAlgorithm(nHashAlgorithm);
					if(aHashAlgorithm == null)
					{
						m_nBankSignature = FinMessageBankSignature.VerifyFailed;
						throw(new FinSecurityException(FinSecurityExceptionCode.SignatureVerifyFailure, "Unknown hash algorithm!"));
					}
					byte[] vbHashResult = aRespMsgBuf.Hash(aHashAlgorithm);

					// Verify the bank signature.
					IFinSecurityMedia aMedia = aDialog.Contact.SecurityMedia;
					byte[] vbSignature = aHNSHA1Sig.ToArray();
					bool fSignatureVerified = false;

					// If supported by the security media, hash value can be encrypted
					// with the operator's private key.
					if(aMedia != null && ((aMedia.Capabilities & FinSecurityMediaCaps.CanVerifyEncrypt) != 0))
					{
						fSignatureVerified = aMedia.Verify(aDialog.Contact, aKey, vbHashResult, vbSignature);
					}
					else
					{
						fSignatureVerified = aKey.Verify(vbHashResult, vbSignature);
					}

					if(!fSignatureVerified)
					{
						m_nBankSignature = FinMessageBankSignature.VerifyFailed;
						throw(new FinSecurityException(FinSecurityExceptionCode.SignatureVerifyFailure, "Bank signature is invalid!"));
					}

					m_nBankSignature = fIsNewBankKey ? FinMessageBankSignature.TentativelyVerified : FinMessageBankSignature.Verified;
				}
				else
				{
					// No Verification.
					m_nBankSignature = FinMessageBankSignature.DummySignature;
				}

				// Remove HNSHK.
				aRespMsgBuf.RemoveAt(0);
			}
			else
			{
				m_nBankSignature = FinMessageBankSignature.None;
			}

			// Iterate over all response segments looking for orders
			// they are attached to.
			foreach(FinSegmentBuffer aSegmentBuf in aRespMsgBuf.Buffers)
			{
				FinSegment aSegment = new FinSegment();
				aSegment.ParseBytes(aSegmentBuf);
                
				FinOrder aOrder = null;
				int nRefSegNo = 0;

				// Locate order segment this segment belongs to.
				nRefSegNo = aSegment.RefSegNo;
				// Reference 0 means the segment points at no order; it then goes to the global
				// status or the orphan lists.
				if(nRefSegNo > 0)
				{
					aOrder = FindOrder(nRefSegNo);
				}

				if(aOrder != null)
				{
					// Attach to order.
					aOrder.SetMessageRef(m_sDialogID, m_nMsgNo);
					if(aSegment.Type == "HIRMS")
					{
						aOrder.SetStatusSegment(new FinStatusSegment(aSegment));
					}
					else
					{
						aOrder.AddResponseSegment(aSegment);
					}
				}
				else
				{
					if(aSegment.Type == "HIRMG")
					{
						// Only one HIRMG is kept; a later one replaces an earlier one.
						m_aStatusSegment = new FinStatusSegment(aSegment);
					}
					else if(aSegment.Type == "HIRMS")
					{
						m_vOrphanStatusSegments.Add(new FinStatusSegment(aSegment));
					}
					else
					{
						m_vOrphanResponseSegments.Add(aSegment);
					}
				}
			}

			m_nState = FinMessageState.Done;
		}

		/// <summary>
		/// Common functionality for pre-signature processing.
		/// </summary>
		void _BeforeSign(FinContact aContact)
		{
			if(aContact.UserID == null || aContact.FinTSVersion != m_nFinTSVersion)
			{
				throw(new InvalidOperationException("_BeforeSign: Inappropriate FinContact."));
			}

			if(m_nState != FinMessageState.Init && m_nState != FinMessageState.Signed)
			{
				throw(new InvalidOperationException("_BeforeSign: Message not in Init or Signed state."));
			}

			if(m_nState == FinMessageState.Init)
			{
				// Initial signature.  Initialize segments and build output message.
				if(m_nNumSignaturesRequired == 0)
				{
					m_nNumSignaturesRequired = 1;
				}
				// Renumbering must precede building the buffer, because segment numbers are copied
				// into the generated bytes.
				_RenumOrders(m_nNumSignaturesRequired + 2);
				m_aReqMsgBuf = _GenerateReqMsgBuf();
			}
		}

		/// <summary>
		/// Common functionality for post-signature processing
		/// </summary>
		void _AfterSign(FinContact aContact)
		{
			// Increment security reference counter.  Required for encryption.
			aContact.CountSignature();
			
			// Indicate message signed.
			m_nState = FinMessageState.Signed;
		}

		FinMessageResult _EvaluateStatusSegment(string sRequestSegmentType, FinStatusSegment aHIRMX)
		{
            
			foreach(FinStatus aStatus in aHIRMX)
			{
				int nCode = aStatus.Code;
				int nDEG = aStatus.DEG;
				int nGD = aStatus.GD;
                
				// These codes end the evaluation whatever segment they refer to; the first
				// matching status in the segment wins.
				if(nCode == 3916 || nCode == 3932 || nCode == 9932)
				{
					//! ERROR: 3916: INITIAL PIN ASSIGNMENT REQUIRED
					//! ERROR: 3932: PIN/TAN PROCESS CHANGE REQUIED
					//! ERROR: 9932: MUST CHANGE PIN AFTER FIRST TIME USE
					return(FinMessageResult.MustChangePin);
				}
				else if(nCode == 9390)
				{
					//! ERROR: 9390: SIGNATURE ID INVALID
					return(FinMessageResult.ErrorSignatureID);
				}
				else if(nCode == 9955)
				{
					//! ERROR: 9955: INVALID TAN PROCESS
					return(FinMessageResult.ErrorTanProcess);
				}

				// Check all security envelopes for errors.
				switch(sRequestSegmentType)
				{
					case "HNSHK":
						if(nCode >= 9000 && nDEG == 6 && nGD == 3)
						{
							//! ERROR: 90XX: HNSHK.6.3 SECURITY ELEMENT ERROR
							return(FinMessageResult.ErrorCustSysID);
						}
						break;
					case "HNSHA":
						if(nCode >= 9000 && nDEG == 4 && nGD == 1)
						{
							//! ERROR: 90XX: HNSHA.4.1 PIN TAN ERROR
							return(FinMessageResult.ErrorPin);
						}
						break;
					case "HNVSK":
						if(nCode >= 9000 && nDEG == 4 && nGD == 3)
						{
							//! ERROR: 90XX: HNVSK.4.3 CLIENT PREPARATION ERROR
							return(FinMessageResult.ErrorCustSysID);
						}
						break;
					case "HKIDN":
						if(nCode >= 9000 && nDEG == 4 && nGD == 0)
						{
							//! ERROR: 90XX: HKIDN.4.0 BANK CODE ERROR
							return(FinMessageResult.ErrorCustSysID);
						}
						break;
					case "HKVVB":
						if(nCode >= 9000 && nDEG == 1 && nGD == 3)
						{
							//! ERROR: 90XX: HKVVB.1.3 VERSION NUMBER ERROR
							return(FinMessageResult.ErrorProcPrepVersion);
						}
						break;
				}
			}

			return(FinMessageResult.Success);
		}

		/// <summary>
		/// Extracts the bank key from the HIISA segment.
		/// </summary>
		FinSecureKey _ExtractHIISA(FinMessageBuffer aMsgBuf)
		{
			FinSecureKey aKey = null;

			foreach(FinSegmentBuffer aBuffer in aMsgBuf.Buffers)
			{
				if(aBuffer.SegmentType == "HIISA")
				{
					FinSegment aSegment = new FinSegment();
					aSegment.ParseBytes(aBuffer);
					aKey = FinSecureKey.ParseHIISA(aSegment);
					// Only a bank authentication key from HIISA counts; other HIISA keys are
					// skipped, and null is returned if none is found.
					if(aKey != null && aKey.KeyType == FinSecureKeyType.BankAuthenticationKey)
					{
						break;
					}
					aKey = null;

				}
			}

			return(aKey);
		}

		/// <summary>
		/// Renumbers all order segments starting with the specified segment number.
		/// </summary>
		void _RenumOrders(int nStartSegNo)
		{
			foreach(FinOrder aOrder in m_vOrders)
			{
				aOrder.OrderSegment.SegNo = nStartSegNo++;
			}
		}

		/// <summary>
		/// Generates the message start buffer.
		/// </summary>
		FinMessageBuffer _GenerateReqMsgBuf()
		{
			// Create new request buffer.
			FinMessageBuffer aMsgBuf = new FinMessageBuffer(
				m_nFinTSVersion, 
				m_sDialogID, 
				m_nMsgNo, 
				0, 
				2 + 2 * m_nNumSignaturesRequired + m_vOrders.Count);

			// Add order segments to group 0 of next message.
			foreach(FinOrder aOrder in m_vOrders)
			{
				aMsgBuf.Add(aOrder.OrderSegment.GenerateBytes());
			}

			return(aMsgBuf);
		}

		/// <summary>
		/// Generates the encryption envelope segment (HNVSK/<see cref="FinSegment"/>).
		/// </summary>
		FinSegment _CreateHNVSK(FinContact aContact, FinSecureKey aKey, byte[] vbCryptogram, FinEncryption nEncryption, FinCompression nCompression)
		{
			byte[] vbBuffer;
			// The cryptogram is left-padded with zeros to the key length, e.g. a 126-byte value
			// with a 128-byte key is copied to offset 2 of a 128-byte buffer.
			if(aKey != null && vbCryptogram.Length < aKey.KeyLength)
			{
				vbBuffer = new byte[aKey.KeyLength];
				Buffer.BlockCopy(vbCryptogram, 0, vbBuffer, aKey.KeyLength - vbCryptogram.Length, vbCryptogram.Length);
				vbCryptogram = vbBuffer;
			}

			FinSegment aHNVSK = new FinSegment("HNVSK", (m_nFinTSVersion >= 300) ? 3 : 2);
			aHNVSK.SegNo = 998;

			int nStart = 2;
			
			// Version 3 needs the security profile first, and every following element is shifted
			// by one.
			if(aHNVSK.Version == 3)
			{
				aHNVSK.SetStringElement(nStart, 1, aContact.SecurityProcCode);
				aHNVSK.SetIntegerElement(nStart, 2, aContact.SecurityProcVersion);
				nStart++;
			}

			aHNVSK.SetIntegerElement(nStart++, 1, (int)nEncryption);
			aHNVSK.SetStringElement(nStart++, 1, "1");
			aHNVSK.SetStringElement(nStart, 1, "1");
			if(aKey != null && aKey.CID != null)
			{
				aHNVSK.SetBinaryElement(nStart, 2, aKey.CID);
			}
			// The customer system ID is written only when the contact uses one; a missing ID is
			// sent as "0".
			if(aContact.CustSysStat != 0)
			{
				if(aContact.CustSysID != null)
				{
					aHNVSK.SetStringElement(nStart, 3, aContact.CustSysID);
				}
				else
				{
					aHNVSK.SetStringElement(nStart, 3, "0");
				}
			}
			nStart++;
			DateTime aNow = DateTime.Now;
			aHNVSK.SetStringElement(nStart, 1, "1");
			aHNVSK.SetDateElement(nStart, 2, new SwiftDate(aNow));
			aHNVSK.SetTimeElement(nStart, 3, new SwiftTime(aNow));
			nStart++;
			aHNVSK.SetStringElement(nStart, 1, "2");
			aHNVSK.SetIntegerElement(nStart, 2, (aKey != null) ? (int)aKey.OperationMode : 2);
			aHNVSK.SetStringElement(nStart, 3, "13");
			aHNVSK.SetBinaryElement(nStart, 4, vbCryptogram);
			aHNVSK.SetStringElement(nStart, 5, (aContact.IsRDH) ? "6" : "5");
			aHNVSK.SetStringElement(nStart, 6, "1");
			nStart++;
			if(aKey != null)
			{
				aHNVSK.SetStringElement(nStart, 1, aKey.CountryCode);
				aHNVSK.SetStringElement(nStart, 2, aKey.BankCode);
				aHNVSK.SetStringElement(nStart, 3, aKey.UserID);
				aHNVSK.SetStringElement(nStart, 4, aKey.KeyTypeLetter);
				aHNVSK.SetIntegerElement(nStart, 5, aKey.KeyNumber);
				aHNVSK.SetIntegerElement(nStart, 6, aKey.KeyVersion);
			}
			else
			{
				aHNVSK.SetStringElement(nStart, 1, aContact.CountryCode);
				aHNVSK.SetStringElement(nStart, 2, aContact.BankCode);
				aHNVSK.SetStringElement(nStart, 3, aContact.UserID);
				aHNVSK.SetStringElement(nStart, 4, "V");	// Message is encrypted using the public appliation key.
				aHNVSK.SetStringElement(nStart, 5, "0");
				aHNVSK.SetStringElement(nStart, 6, "0");
			}
			nStart++;
			aHNVSK.SetIntegerElement(nStart, 1, (int)nCompression);

			return(aHNVSK);
		}

		/// <summary>
		/// Generates the signature trailer segment (HNSHA/<see cref="FinSegment"/>).
		/// </summary>
		FinSegment _CreateHNSHA(int nSegNo, byte[] vbSignature, string sPin, string sTan)
		{
			int nVersion = m_nFinTSVersion >= 300 ? 2 : 1;
			FinSegment aHNSHA = new FinSegment("HNSHA", nVersion);
			aHNSHA.SegNo = nSegNo;
			aHNSHA.SetStringElement(2, 1, "1");
			if(vbSignature != null)
			{
				aHNSHA.SetBinaryElement(3, 1, vbSignature);
			}
			if(sPin != null)
			{
				aHNSHA.SetStringElement(4, 1, sPin);
				if(sTan != null)
				{
					aHNSHA.SetStringElement(4, 2, sTan);
				}
			}

			return(aHNSHA);
		}
        
		/// <summary>
		/// Generates the signature header segment (HNSHK/<see cref="FinSegment"/>).
		/// </summary>
		FinSegment _CreateHNSHK(FinContact aContact, FinSecureKey aKey, FinSignerRole nSignerRole, int nSegNo)
		{
			FinSegment aHNSHK = new FinSegment("HNSHK", (m_nFinTSVersion >= 300 ? 4 : 3));
			aHNSHK.SegNo = nSegNo;

			int nCounter = 2;

			if(aHNSHK.Version == 4)
			{
				aHNSHK.SetStringElement(nCounter, 1, aContact.SecurityProcCode);
				aHNSHK.SetIntegerElement(nCounter, 2, aContact.SecurityProcVersion);
				nCounter++;
			}

			int nSecurityFunction;
			if(aContact.IsRDH && (aContact.SecurityProcVersion > 1))
			{
				// For RDH above version 1 the function follows the key: 1 for a user signature
				// key, 2 otherwise. aKey must not be null here, so the PIN/TAN overload reaches
				// this branch only for non-RDH contacts.
				nSecurityFunction = aKey.KeyType == FinSecureKeyType.UserSignatureKey ? 1 : 2;
			}
			else
			{
				nSecurityFunction = aContact.SecurityFunction;
			}
			aHNSHK.SetIntegerElement(nCounter++, 1, nSecurityFunction);
			aHNSHK.SetStringElement(nCounter++, 1, "1");
			aHNSHK.SetStringElement(nCounter++, 1, "1");

			// Need 1 or 2, not 1001 or 1002.
			aHNSHK.SetIntegerElement(nCounter++, 1, ((int)(nSignerRole) < 1000) ? (int)nSignerRole : 1);
			aHNSHK.SetStringElement(nCounter, 1, "1");
			if(aKey != null && aKey.CID != null)
			{
				aHNSHK.SetBinaryElement(nCounter, 2, aKey.CID);
			}
			long nSigID = aContact.SignatureID;
			// A key's own signature counter takes precedence when it is not negative; otherwise
			// the contact's counter is used.
			if(aKey != null && aKey.SignatureID >= 0L)
			{
				nSigID = aKey.SignatureID;
			}
			string sSigID = nSigID.ToString();
			string sCustSysID = aContact.CustSysID;

			switch(nSignerRole)
			{
				case FinSignerRole.SignerInitUserKey:	// (pseudo role)
					sCustSysID = "0";
					sSigID = "1";
					break;
                
				case FinSignerRole.SignerSyncCustSysID:	// (pseudo role)
					sCustSysID = "0";
					sSigID = "1";
					break;

				case FinSignerRole.SignerSyncSigID:		// (pseudo role)
					// This out-of-range signature ID is what the synchronisation of the signature
					// ID uses.
					sSigID = "9999999999999999";
					break;
			}

			if(aContact.CustSysStat != 0)
			{
				if(sCustSysID == null)
				{
					FinMonitor.Singleton.Trace(null, "*** Required CustSysID is missing!");
					sCustSysID = "0";
				}
				aHNSHK.SetStringElement(nCounter, 3, sCustSysID);
			}
			nCounter++;
			aHNSHK.SetStringElement(nCounter++, 1, sSigID);
			DateTime aNow = DateTime.Now;
			aHNSHK.SetStringElement(nCounter, 1, "1");
			aHNSHK.SetDateElement(nCounter, 2, new SwiftDate(aNow));
			aHNSHK.SetTimeElement(nCounter, 3, new SwiftTime(aNow));
			nCounter++;
			aHNSHK.SetStringElement(nCounter, 1, "1");
			// Without a key the hash algorithm is 999 and the operation mode 16, as used for
			// PIN/TAN.
			aHNSHK.SetIntegerElement(nCounter, 2, (aKey != null) ? (int)aKey.GetHashAlgorithm() : 999);
			aHNSHK.SetStringElement(nCounter, 3, "1");
			nCounter++;
			aHNSHK.SetStringElement(nCounter, 1, "6");
			aHNSHK.SetStringElement(nCounter, 2, aContact.IsDDV ? "1" : "10");
			aHNSHK.SetIntegerElement(nCounter, 3, (aKey != null) ? (int)aKey.OperationMode : 16);
			nCounter++;
			if(aKey != null)
			{
				aHNSHK.SetStringElement(nCounter, 1, aKey.CountryCode);
				aHNSHK.SetStringElement(nCounter, 2, aKey.BankCode);
				aHNSHK.SetStringElement(nCounter, 3, aKey.UserID);
				aHNSHK.SetStringElement(nCounter, 4, aKey.KeyTypeLetter);
				aHNSHK.SetIntegerElement(nCounter, 5, aKey.KeyNumber);
				aHNSHK.SetIntegerElement(nCounter, 6, aKey.KeyVersion);
			}
			else
			{
				aHNSHK.SetStringElement(nCounter, 1, aContact.CountryCode);
				aHNSHK.SetStringElement(nCounter, 2, aContact.BankCode);
				aHNSHK.SetStringElement(nCounter, 3, aContact.UserID);
				aHNSHK.SetStringElement(nCounter, 4, "S");	// Message is signed using signature key (sig key).
				aHNSHK.SetStringElement(nCounter, 5, "0");
				aHNSHK.SetStringElement(nCounter, 6, "0");
			}

			return(aHNSHK);
		}

		/// <summary>
		/// Used when PIN/TAN security is in place.
		/// </summary>
		static readonly byte[] PinTanDefaultValue = new byte [8];
	}
}
