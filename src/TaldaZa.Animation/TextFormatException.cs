/*
 * Exception that carries only a message, which is passed to the base Exception.
 */
using System;

namespace TaldaZa.Animation
{
	public class TextFormatException : Exception
	{
		public TextFormatException(string text) : base(text)
		{
		}
	}
}
