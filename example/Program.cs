using System;
using System.IO;
using System.IO.Abstractions;
using System.Xml;

using Daten;

using Logik;
using Logik.Import.Xml.TextReaders;
using Logik.Web.REST;

namespace Beispiel
{
	/// <summary>
	/// GETs the URL of the first argument and reports it, then prints the local name of each
	/// element of the XML file of the second argument.
	/// </summary>
	internal static class Program
	{
		private class SeitenClient : ApiBaseClient
		{
			public SeitenClient(string URL) : base(HttpClientProvider.GetClient(URL), new FileSystem(), new RetryPolicy(TimeSpan.FromSeconds(1)), new CircuitBreaker(TimeSpan.FromSeconds(30)))
			{
			}
		}

		private static void Main(string[] Argumente)
		{
			new LogVerweisManager(ZephirPaket.Admin, true);

			Logik.VerweisManager.SendMessage(new SeitenClient(Argumente[0]).GetStringAsync(Argumente[0]).Result);

			using (var Reader = new NamespaceIgnoringXmlReader(File.OpenText(Argumente[1]), new XmlReaderSettings()))
			{
				while (Reader.Read())
				{
					if (Reader.NodeType == XmlNodeType.Element)
						Console.WriteLine(Reader.LocalName);
				}
			}
		}
	}
}
