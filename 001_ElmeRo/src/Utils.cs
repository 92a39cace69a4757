using System;
using System.Text;
using System.IO;

namespace ElmeRo
{
	/// <summary>
	/// Utility functions.
	/// </summary>
	public class Utils
	{
		/// <summary>
		/// Checks if a file contains data in ASCII Hex format
		/// </summary>
		/// <param name="fileData">The data within a given file</param>
		/// <returns>True if data is in ASCII Hex format</returns>
		public bool dataIsASCIIHex(byte[] fileData)
		{

			// get length to check
			int searchLen = getSearchLen(fileData.Length);

			// analyse contents
			for (int i = 0; i < searchLen; ++i)
			{
				// Accepts digits, A-F, a-f, CR, LF, space and tab. Only the first getSearchLen
				// bytes are examined, so later bytes are not checked.
				if (!((fileData[i] >= 0x30 && fileData[i] <= 0x39) ||
					(fileData[i] == 0x41) || //A
				   (fileData[i] == 0x42) || //B
				   (fileData[i] == 0x43) || //C
				   (fileData[i] == 0x44) || //D
				   (fileData[i] == 0x45) || //E
				   (fileData[i] == 0x46) || //F
					(fileData[i] == 0x61) || //a
				   (fileData[i] == 0x62) || //b
				   (fileData[i] == 0x63) || //c
				   (fileData[i] == 0x64) || //d
				   (fileData[i] == 0x65) || //e
				   (fileData[i] == 0x66) || //f
				   (fileData[i] == 0x0D) || //carriage return
				   (fileData[i] == 0x0A) || //new line
				   (fileData[i] == 0x20) || //space
				   (fileData[i] == 0x09)))  //tab
				{
					return false;
				}
			}
			// An empty array returns true, since the loop never runs.
			return true;
		}

		/// <summary>
		/// Checks if a file contains text - based on contents of file
		/// </summary>
		/// <param name="fileData">The data within a given file</param>
		/// <returns>True if data is text</returns>
		public bool dataIsText(byte[] fileData)
		{
			// get length to check
			int searchLen = getSearchLen(fileData.Length);

			// analyse contents
			for (int i = 0; i < searchLen; ++i)
			{
				// Accepts 0x20-0x7E plus CR, LF and tab, again over the sampled prefix only.
				if (!((fileData[i] >= 0x20 && fileData[i] <= 0x7E) || //Printable Characters
			   (fileData[i] == 0x0D) ||  //carriage return
			   (fileData[i] == 0x0A) ||  //new line
			   (fileData[i] == 0x20) || //space
			   (fileData[i] == 0x09)))  //tab
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads the specified file and puts its contents in a byte array.
		/// </summary>
		/// <param name="filename">The file to read.</param>
		/// <returns>A byte array containing the contents of the file.</returns>
		public byte[] readFileToByteArray(string filename)
		{
			byte[] filedata = null;

			FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
			BinaryReader sr = new BinaryReader(fs);
			// Reads the whole file in one call. The length is cast to int.
			filedata = sr.ReadBytes((int)fs.Length);

			fs.Flush();
			sr.Close();
			fs.Close();

			return filedata;
		}

		/// <summary>
		/// Return a portion of the byte array for performing type-detection analysis.
		/// </summary>
		/// <param name="dataLen">The length of the content in the byte array.</param>
		/// <returns>
		/// The number to read.
		/// </returns>
		private int getSearchLen(int dataLen)
		{
			// get length to check
			int searchLen = dataLen;
			// Up to 1024 bytes, the whole array is scanned. Above that, integer division gives 512
			// to 767, e.g. 1025/2 = 512, 2000/3 = 666, 1535/2 = 767.
			if (dataLen > 1024)
				searchLen = dataLen / (searchLen / 512);

			return searchLen;
		}

		/// <summary>
		/// Determines whether the data passed consist of base64-encoded data.
		/// </summary>
		/// <param name="fileData">The file data data to check.</param>
		/// <returns>
		/// 	<c>true</c> if the data is 64==bit encoded; otherwise, <c>false</c>.
		/// </returns>
		public bool dataIsBase64(byte[] fileData)
		{
			try
			{
				// The whole array is decoded, not a sample. Encoding.ASCII turns non-ASCII bytes
				// into '?', which makes FromBase64String throw.
				String base64String = System.Text.Encoding.ASCII.GetString(fileData);

				byte[] bytes = System.Convert.FromBase64String(base64String);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Converts a byte array containing an ASCII-Hex string into binary data.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <returns>A string containing the data from the byte array.</returns>
		public string convertByteArrayToHexString(byte[] data)
		{
			string hex = "";
			foreach (byte b in data)
			{
				// Uppercase, two digits per byte, e.g. 10 gives "0A".
				hex += String.Format("{0:X2}", Convert.ToUInt32(b.ToString()));
			}
			return hex;
		}


		/// <summary>
		/// Converts hex hashed value into a string so it can be displayed/compared.
		/// </summary>
		/// <param name="ba">Input to be converted to string.</param>
		/// <returns>String representation of inp.</returns>
		public string byteArrayToASCIIString(byte[] ba)
		{
			// Lowercase, two digits per byte, e.g. {0xAB, 0x01} gives "ab01".
			StringBuilder hex = new StringBuilder(ba.Length * 2);
			foreach (byte b in ba)
				hex.AppendFormat("{0:x2}", b);
			return hex.ToString();
		}

		/// <summary>
		/// Converts a string containing ASCII-Hex data into a byte array.
		/// </summary>
		/// <param name="hex">The string containing the hex data.</param>
		/// <returns>The binary data as a byte array</returns>
		public byte[] asciiStringToByteArray(string hex)
		{

			// Expects an even length of hex digits only. An odd length makes the last Substring
			// throw, and whitespace makes Convert.ToByte throw.
			int NumberChars = hex.Length;
			byte[] bytes = new byte[NumberChars / 2];
			for (int i = 0; i < NumberChars; i += 2)
				bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
			return bytes;

		}

	}
}
