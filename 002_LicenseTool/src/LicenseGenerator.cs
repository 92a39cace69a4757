using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace LicenseTool
{
	public class LicenseGenerator
	{
		public static void main(String[] args)
		{
		}
	}
}
