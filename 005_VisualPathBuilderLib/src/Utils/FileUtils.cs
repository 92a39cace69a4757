/*
 * Helpers that save bytes or text to files, read a whole file into memory, and turn base64 text
 * into raw bytes, even when it is wrapped in certificate-request header and footer lines. The save
 * and read methods return false or null instead of throwing when a file operation fails. In
 * cleanData, dataIsBase64 decides whether the bytes look like base64 text,
 * stripOffRequestHeadersAndFooters removes the wrapper lines, and the rest is decoded.
 */
using System;
using System.IO;
using System.Text;
namespace VisualPathBuilderLib.Utils
{
	/// <summary>
    /// This class contains several methods to faciliate data/file manipulation.
	/// </summary>
	class FileUtils
	{
		public FileUtils()
		{
		}

		public bool saveDataAsBinary(byte[] data, String filename)
		{
			try
			{
				// FileMode.Create replaces any existing file with the same name.
				FileStream saveFS = new FileStream(filename, FileMode.Create, FileAccess.Write);
				BinaryWriter bw = new BinaryWriter(saveFS);
				bw.Write(data);
				bw.Close();
				saveFS.Close();
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}

		public bool saveDataAsBase64(String data, String filename)
		{
			try
			{
				FileStream saveFS = new FileStream(filename, FileMode.Create, FileAccess.Write);
				StreamWriter base64file = new StreamWriter(saveFS);
				base64file.Write(data);
				base64file.Close();
				saveFS.Close();
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}

		public bool saveDataAsBase64(byte[] data, String filename)
		{
			String convData = Convert.ToBase64String(data);
			return saveDataAsBase64(convData, filename);
		}

		/// <summary>
		/// A byte passes only if it is a digit, a letter, '+', '/', '=', '-', a space, CR or LF. An
		/// empty array therefore returns true, and so does text made only of words and spaces.
		/// </summary>
		public bool dataIsBase64(byte[] fileData)
		{
			for (int count = 0; count < fileData.Length; count++)
			{
				// make sure every character is valid for base64 encoding
				// per RFC 2045
				if (!((fileData[count] >= 0x30 && fileData[count] <= 0x39) ||   // 0-9
					(fileData[count] == 0x2f) ||     // forward slash
					(fileData[count] == 0x2B) ||     // plus sign
					(fileData[count] == 0x2D) ||     // dash
					(fileData[count] == 0x20) ||     // space
					(fileData[count] == 0x3D) ||     // equals sign
					(fileData[count] >= 0x41 && fileData[count] <= 0x5A) ||  // A-Z
					(fileData[count] >= 0x61 && fileData[count] <= 0x7A) ||  // a - z
					(fileData[count] == 0x0D) ||     // carriage return
					(fileData[count] == 0x0A)))      // line feed
					return false;
			}
			return true;
		}

		/// <summary>
		/// Bytes that pass dataIsBase64 are returned as ASCII text. Any other bytes are
		/// base64-encoded. Headers and footers are left as they are.
		/// </summary>
		public String getDataAsBase64String(byte[] fileData)
		{
			if (dataIsBase64(fileData)) // if it's a base64 string
			{
				return Encoding.ASCII.GetString(fileData);
			}
			else
			{
				return Convert.ToBase64String(fileData);
			}
		}

		public byte[] getStringAsByteArray(String str)
		{
			ASCIIEncoding encoding = new ASCIIEncoding();
			return encoding.GetBytes(str);
		}

		public byte[] getBase64StringAsByteArray(String str)
		{
			char[] strAsChars = str.ToCharArray();
			return Convert.FromBase64CharArray(strAsChars, 0, strAsChars.Length);
		}

		/// <summary>
		/// Only the first occurrence of each marker is removed. The line breaks around a marker
		/// stay in place, and base64 decoding skips them as whitespace.
		/// </summary>
		public String stripOffRequestHeadersAndFooters(String str)
		{
			String[] requestHeaders = new String[] { "-----BEGIN CERTIFICATE REQUEST-----", "-----BEGIN NEW CERTIFICATE REQUEST-----" };
			String[] requestFooters = new String[] { "-----END CERTIFICATE REQUEST-----", "-----END NEW CERTIFICATE REQUEST-----" };
			int pos;

			for (int count = 0; count < requestHeaders.Length; count++)
			{
				if (str.Contains(requestHeaders[count]))
				{
					pos = str.IndexOf(requestHeaders[count]);
					str = str.Remove(pos, requestHeaders[count].Length);
				}
			}
			for (int count = 0; count < requestFooters.Length; count++)
			{
				if (str.Contains(requestFooters[count]))
				{
					pos = str.IndexOf(requestFooters[count]);
					str = str.Remove(pos, requestFooters[count].Length);
				}
			}
			return str;
		}
		public byte[] stripOffRequestHeadersAndFooters(byte[] data)
		{
			String strData = Encoding.ASCII.GetString(data);
			strData = stripOffRequestHeadersAndFooters(strData);
			return getStringAsByteArray(strData);
		}

		public byte[] readFileToByteArray(String filename)
		{
			byte[] fileData = null;

			try
			{
				FileStream certStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
				BinaryReader reader = new BinaryReader(certStream);
				// Reads the whole file in one call. Any exception, such as a missing file, makes
				// the method return null.
				fileData = reader.ReadBytes((int)certStream.Length);

				// clean up
				reader.Close();
				certStream.Close();
			}
			catch (Exception e)
			{
				return null;
			}
			return fileData;
		}

        // removes the header and footers (if they are present)
        public byte[] cleanData(byte[] fileData)
        {
            // Input that fails dataIsBase64 is treated as binary and returned unchanged. Otherwise
            // the wrapper lines are stripped and the remaining text is decoded.
            if (dataIsBase64(fileData))
            {
                String strData = Encoding.ASCII.GetString(fileData);
                strData = stripOffRequestHeadersAndFooters(strData);
                char[] convData = strData.ToCharArray();
                try
                {
                    fileData = Convert.FromBase64CharArray(convData, 0, convData.Length);
                }
                catch (FormatException)
                {
                    // plain text made only of base64 characters is kept as it is
                }
            }

            return fileData;
        }
	}
}
