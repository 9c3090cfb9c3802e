/*
 * Error raised when the lexer meets a character it cannot tokenize.
 */
using System;
using Praeclarum;

namespace Calca
{
	public class LexException : Exception
	{
		public LexException(string message) : base(message) {
		}
	}
}
