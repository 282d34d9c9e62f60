using System;

namespace fit.PDFLib
{
	/// <summary>
	/// Generic exception for font file errors.
	/// </summary>
	public class FontFileErrorException : Exception
	{
		/// <summary>
		/// Create a new FontFileErrorException.
		/// </summary>
		public FontFileErrorException()
		{
		}

		/// <summary>
		/// Create a new FontFileErrorException.
		/// </summary>
		public FontFileErrorException(string message) : base(message)
		{
		}

		/// <summary>
		/// Create a new FontFileErrorException.
		/// </summary>
		public FontFileErrorException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
