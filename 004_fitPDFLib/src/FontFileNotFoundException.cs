using System;

namespace fit.PDFLib
{
	/// <summary>
	/// Generic exception for missing font files.
	/// </summary>
	public class FontFileNotFoundException : Exception
	{
		/// <summary>
		/// Create a new FontFileNotFoundException.
		/// </summary>
		public FontFileNotFoundException()
		{
		}

		/// <summary>
		/// Create a new FontFileNotFoundException.
		/// </summary>
		public FontFileNotFoundException(string message) : base(message)
		{
		}

		/// <summary>
		/// Create a new FontFileNotFoundException.
		/// </summary>
		public FontFileNotFoundException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
