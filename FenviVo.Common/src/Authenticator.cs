/*
 * Checks a login with a challenge and response against a dictionary of users. A caller checks the
 * name with Identify, calls SetChallenge to store a per-session User that holds the challenge,
 * then calls Authenticate with the client's reply. Authenticate recomputes the expected reply from
 * the stored password and compares the two.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FenviVo.Generic;

namespace FenviVo.Common
{
	///////////////////////////////////////////////////////////////////
	public class Authenticator
	{
		/// <summary>
		/// Maps login to User; a null argument is replaced with an empty synchronized Hashtable.
		/// </summary>
		protected IDictionary				_users = null;
		/// <summary>
		/// Session state set by SetChallenge; Authenticate returns false until it is set.
		/// </summary>
		protected User						_user = null;

		///////////////////////////////////////////////////////////////////
		public Authenticator(IDictionary users)
		{
			_users = users != null ? users : Hashtable.Synchronized(new Hashtable());
		}

		///////////////////////////////////////////////////////////////////
		public bool Identify(string login)
		{
			return _users.Contains(login);
		}

		///////////////////////////////////////////////////////////////////
		public bool SetChallenge(string login, byte[] challenge)
		{
			if (Identify(login))
			{
				// Builds a new User from the stored entry and the challenge; it replaces any
				// earlier challenge.
				_user = new User((User)_users[login], challenge);
				return true;
			}
			else
				return false;
		}

		///////////////////////////////////////////////////////////////////
		public bool Authenticate(string login, byte[] challengeResponse)
		{
			if (_user != null && Identify(login))
			{
				Logger.WriteLog("challenge response received", Logger.LogLevel.INFO);

				// The expected reply is built from the dictionary entry's password and the
				// challenge saved by SetChallenge.
				byte[] myChallengeResponse = CreateChallengeResponse(((User)_users[login]).Password, _user.Challenge);
				return Util.CompareByteArrays(myChallengeResponse, challengeResponse);
			}
			else
				return false;
		}

		///////////////////////////////////////////////////////////////////
		public static byte[] CreateChallengeResponse(string password, byte[] challenge)
		{
			try
			{
				Logger.WriteLog("challenge: " + Util.ByteArray2HexString(challenge, ""), Logger.LogLevel.INFO);

				HashAlgorithm hash = new SHA1CryptoServiceProvider();
				CryptoStream stream = new CryptoStream(Stream.Null, hash, CryptoStreamMode.Write);
				stream.Write(Encoding.UTF8.GetBytes(password), 0, Encoding.UTF8.GetByteCount(password));
				stream.Write(challenge, 0, challenge.Length);
				// Closing the stream completes the hash, so hash.Hash can be read only after this
				// line.
				stream.Close();

				Logger.WriteLog("hash computed", Logger.LogLevel.INFO);

				return hash.Hash;
			}
			catch (System.Exception x) { Logger.WriteLog(x.Message, Logger.LogLevel.ERROR); Logger.WriteLog(x.StackTrace, Logger.LogLevel.ERROR); }

			return null;
		}

		///////////////////////////////////////////////////////////////////
		public User User
		{
			get { return _user; }
		}
	}
}
