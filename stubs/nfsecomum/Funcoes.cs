// Stand-in for the host's library (namespace Funcoes): only the members that plugin_sh3 calls.
using System;
using System.IO;

namespace Funcoes
{
	public static class FunGenericas
	{
		/// <summary>
		/// Parâmetro por CNPJ: true quando o CNPJ é uma linha de NumeroNotaPrefeitura.txt na pasta do
		/// programa (o número da prefeitura fica como veio).
		/// </summary>
		public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
		{
			string arquivo = Path.Combine(AppContext.BaseDirectory, "NumeroNotaPrefeitura.txt");
			return File.Exists(arquivo) && Array.Exists(File.ReadAllLines(arquivo), linha => linha.Trim() == cnpj);
		}

		/// <summary>
		/// O número da NFS-e sem os zeros à esquerda.
		/// </summary>
		public static string retornaNumeroNfse(string numero)
		{
			return numero.TrimStart('0');
		}
	}
}
