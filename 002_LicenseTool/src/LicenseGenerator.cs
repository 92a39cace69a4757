/*
 * Command-line front end that writes one signed licence file; returns 0 on success and 1 on bad
 * usage or a failed write.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace LicenseTool
{
	public class LicenseGenerator
	{
		public static int Main(String[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: LicenseGenerator <licence file> <licence key> [licence type]");
				return 1;
			}
			String type = args.Length > 2 ? args[2] : null;
			// Null vendor, product and version keep the licence object's defaults; validity starts
			// now.
			if (!new KLicense().generate(args[0], null, null, null, args[1], type, DateTime.Now))
			{
				Console.WriteLine("Could not write the licence file " + args[0]);
				return 1;
			}
			Console.WriteLine("Licence written to " + args[0]);
			return 0;
		}
	}
}
