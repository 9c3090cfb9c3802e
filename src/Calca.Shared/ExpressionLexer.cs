using System;
using Wellato;

namespace Calca
{
	public class LexException : Exception
	{
		public LexException(string message) : base(message) {
		}
	}
}
