/*
 * Exception types for update failures; the subtype also keeps its path argument separately from
 * Message.
 */
using System;

namespace Launcher
{
	internal class UpdateException : Exception
	{
		public UpdateException(string msg) : base(msg) { }
	}

	internal class ArquivoEmUsoException : UpdateException
	{
		public readonly string Caminho;
		public ArquivoEmUsoException(string caminho)
			: base("Arquivo em uso: " + caminho)
		{
			// Lets handlers read the path without parsing Message.
			this.Caminho = caminho;
		}
	}

}
