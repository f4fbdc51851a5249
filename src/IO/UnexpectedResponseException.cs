using System;

namespace VelreNor.IO
{
	/// <summary>
	/// Thrown when the data received did not follow any expected pattern.
	/// </summary>
	public class UnexpectedResponseException : Exception
	{
		public UnexpectedResponseException()
		{
		}

		/// <summary>
		/// Message only; neither constructor takes an inner exception.
		/// </summary>
		public UnexpectedResponseException(string msg):base(msg)
		{
		}
	}
}
