using System;
using System.IO;
using System.Text;

	// File utility class - load and save data to files,
	// convert between datatypes.

namespace LicenseTool
{
	/// <summary>
	/// Static helpers for license and request files. The save methods return null on success and an
	/// error message on failure, rather than throwing.
	/// </summary>
	class FileUtils
	{
		/// <summary>
		/// FileMode.Create truncates any existing file, so a failed write can leave an empty or
		/// partial file behind.
		/// </summary>
		public static String SaveDataAsBinary(byte [] data, String filename)
		{
			try
			{
				FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write);
	            BinaryWriter binWriter = new BinaryWriter(fileStream);

				// Write(byte[]) emits only the array contents, with no length prefix, so the file
				// holds exactly the given bytes.
				binWriter.Write(data);
				binWriter.Close();
				fileStream.Close();
			}
			catch(System.Exception e)
			{
				return ("There was an error saving the data: " + e.Message);
			}
			return null;
		}

		public static String SaveDataAsText(String data, String filename)
		{
			try
			{
				FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write);
	            StreamWriter strWriter = new StreamWriter(fileStream);

					// put data into the stream
				strWriter.Write(data);

					// flush output and shutdown
				strWriter.Close();
				fileStream.Close();
			}
			catch(System.Exception e)
			{
				return ("There was an error saving the data: " + e.Message);
			}
			return null;
		}

		public static String SaveDataAsText(byte [] data, String filename)
		{
			// ASCII decoding turns every byte above 127 into '?', so binary data does not survive
			// this overload.
			String str = Encoding.ASCII.GetString(data);
			return SaveDataAsText(str, filename);
		}

        // Save data as Base 64, this doesn't put the file in a RFC compliant format
        public static String SaveDataAsBase64(String data, String filename)
        {
            try
            {
                FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write);
                StreamWriter strWriter = new StreamWriter(fileStream);

                // put data into the stream
                strWriter.Write(data);

                // flush output and shutdown
                strWriter.Close();
                fileStream.Close();
            }
            catch (System.Exception e)
            {
                return ("There was an error saving the data: " + e.Message);
            }
            return null;
        }

        public static String SaveDataAsBase64(byte[] data, String filename)
        {
            // The Base64 text is written as one unbroken line, with no header or line breaks.
            String str = System.Convert.ToBase64String(data);
            return SaveDataAsBase64(str, filename);
        }

		/// <summary>
		/// An empty array counts as Base64. Spaces, line breaks and '-' are accepted so that a
		/// request still wrapped in its header and footer lines passes.
		/// </summary>
		public static bool DataIsBase64(byte [] fileData)
		{
			int i=0;
			for (i=0;i<fileData.Length;i++)
			{
					// check for '/', '+', '-', '=', 0-9, a-z, A-Z, '\n', '\r', ' '
                if (((fileData[i] < 48) || (fileData[i] > 57)) && (fileData[i] != 47) &&
                    (fileData[i] != 43) && (fileData[i] != 45) && (fileData[i] != 32) &&
                    (fileData[i] != 61) && ((fileData[i] < 65) || (fileData[i] > 90)) && 
                    ((fileData[i] < 97) || (fileData[i] > 122)) && (fileData[i] != 13) && (fileData[i] != 10))
				{
						// not Base64 encoded
					return false;
				}
			}
			return true;
		}

        public static string GetDataAsBase64String(byte[] fileData)
        {
            // check to see if data is base64, if so return the data
            // as a string
            if (FileUtils.DataIsBase64(fileData))
            {
                return Encoding.ASCII.GetString(fileData);
            }
            // Otherwise convert it to a Base64 string and return it
            else
            {
                return System.Convert.ToBase64String(fileData);
            }
        }

		public static byte [] GetStringAsByteArray(String str)
		{
		    ASCIIEncoding aConvert = new ASCIIEncoding();
		    Byte[] arrayToHash = aConvert.GetBytes(str);
		
		    return arrayToHash;
		}

		public static byte [] GetBase64StringAsByteArray(String str)
		{
            // Throws FormatException when the string is not valid Base64.
            char[] charToHash = str.ToCharArray();
            return Convert.FromBase64CharArray(charToHash, 0, charToHash.Length);
		}

		public static string StripOffRequestHeadersAndFooters(String str)
		{
			// Strip off Certificate Request headers and footers if required.
			// Code will check for "-----BEGIN CERTIFICATE REQUEST-----" and
		    // "-----BEGIN NEW CERTIFICATE REQUEST-----" headers as well as corresponding
			// footer bits.
			String [] certReqHeaders = {"-----BEGIN CERTIFICATE REQUEST-----", "-----BEGIN NEW CERTIFICATE REQUEST-----"};
			String [] certReqFooters = {"-----END CERTIFICATE REQUEST-----", "-----END NEW CERTIFICATE REQUEST-----"};
			int i, j, index;

			// Only the first occurrence of each header is removed. The NEW variant does not
			// contain the plain one, so removing one never cuts into the other.
			for (i=0;i<certReqHeaders.Length;i++)
			{
					// Yes, some versions of Microsoft IE put line breaks
					// and line feeds (\r\n) after the footer, but not after
					// the header, so we only have to strip off the header
					// and nothing else.
				if (str.Contains(certReqHeaders[i]))
				{
					index = str.IndexOf(certReqHeaders[i]);
					str = str.Remove(index, certReqHeaders[i].Length);
				}
			}
			for (j=0;j<certReqFooters.Length;j++)
			{
				if (str.Contains(certReqFooters[j]))
				{
					index = str.IndexOf(certReqFooters[j]);
					str = str.Remove(index, certReqFooters[j].Length);
				}
			}
			return str;
		}

		public static byte [] StripOffRequestHeadersAndFooters(byte [] data)
		{
			// Convert data to string and strip off headers and footers
			String str = Encoding.ASCII.GetString(data);

			str = FileUtils.StripOffRequestHeadersAndFooters(str);			

			// Convert back to byte[]
			return FileUtils.GetStringAsByteArray(str);
		}

		/// <summary>
		/// Returns null when the file cannot be opened or read. The exception text is discarded.
		/// </summary>
		public static byte [] ReadFileToByteArray(String filename)
		{
		    byte [] data = null;
			try
			{
			    FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
			    BinaryReader binReader = new BinaryReader(fileStream);

				// The length is cast to int, so files must stay under 2 GB.
				data = binReader.ReadBytes((int)fileStream.Length);
				binReader.Close();
				fileStream.Close();
			}
			catch (System.Exception e)
			{
				return null;
			}
			return data;
		}

		/// <summary>
		/// Data with any character outside the Base64 set is returned unchanged. Otherwise headers
		/// are stripped and the text is decoded.
		/// </summary>
		public static byte [] CleanData(byte [] fileData)
		{
			// If the data is Base 64 (as it could be a Certificate Request)
			// We need to remove any header and footer if they exist and then
			// base64 decode it into the byte array
			if (FileUtils.DataIsBase64(fileData))
			{
					// convert the byte array to a string
				String enc = Encoding.ASCII.GetString(fileData);
					// strip off header and footer
				enc = FileUtils.StripOffRequestHeadersAndFooters(enc);
					// convert the base64 string into a byte array
				char[] charToHash = enc.ToCharArray();
				try
				{
					// The decoder skips whitespace, so line breaks left after stripping the header
					// and footer do not stop decoding.
					fileData = Convert.FromBase64CharArray(charToHash, 0, charToHash.Length);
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
