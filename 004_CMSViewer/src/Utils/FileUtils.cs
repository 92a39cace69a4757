/*
 * Reads and writes whole files, and inspects raw bytes to guess whether they are base64, hex or
 * printable text. The save methods create or overwrite the target and report failure as a message
 * string, returning null on success, while ReadFileToByteArray lets exceptions reach the caller.
 * CleanData combines the checks: data that passes DataIsBase64 has any certificate-request
 * BEGIN/END markers removed and is then base64-decoded. All conversions between text and bytes use
 * ASCII.
 */
using System;
using System.IO;
using System.Text;

namespace CMSViewer.Utils
{
	
	internal class FileUtils
	{
        public FileUtils()
        {
        }

        /// <summary>
        /// Returns null on success, or an error message that includes the exception text;
        /// FileMode.Create truncates any existing file.
        /// </summary>
        public static string SaveDataAsBinary(byte[] data, string filename)
        {
            try
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(data);
                bw.Close();
                fs.Close();
            }
            catch (Exception e)
            {
                return "There was an error saving the data: " + e.Message;
            }
            return null;
        }

        /// <summary>
        /// Follows the same null-or-message contract as SaveDataAsBinary, writing the string
        /// through a StreamWriter with its default encoding.
        /// </summary>
        public static string SaveDataAsText(string data, string filename)
        {
            try {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs);
                sw.Write(data);
                sw.Close();
                fs.Close();
            }
            catch (Exception e)
            {
                return "There was an error saving the data: " + e.Message;
            }
            return null;
        }

        /// <summary>
        /// ASCII decoding turns each byte above 127 into '?', so non-ASCII content is not
        /// preserved.
        /// </summary>
        public static string SaveDataAsText(byte[] data, string filename)
        {
            return SaveDataAsText(System.Text.Encoding.ASCII.GetString(data), filename);
        }

        /// <summary>
        /// Writes the string exactly as given; nothing checks that it really is base64.
        /// </summary>
        public static string SaveDataAsBase64(string data, string filename)
        {
            try
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs);
                sw.Write(data);
                sw.Close();
                fs.Close();
            }
            catch (Exception e)
            {
                return "There was an error saving the data: " + e.Message;
            }
            return null;
        }

        /// <summary>
        /// Encodes the raw bytes first; for example, {0x00} is written as "AA==".
        /// </summary>
        public static string SaveDataAsBase64(byte[] data, string filename)
        {
            return SaveDataAsBase64(Convert.ToBase64String(data), filename);
        }

        /// <summary>
        /// Accepts base64 alphabet characters, '=', '-' and whitespace (space, tab, CR, LF), which
        /// lets BEGIN/END marker lines pass. An empty array returns true.
        /// </summary>
        public static bool DataIsBase64(byte[] fileData)
        {
            for (int i = 0; i < fileData.Length; i++)
            {
                if ((fileData[i] >= 48 && fileData[i] <= 57) || //NUMBERS
                    (fileData[i] == '/' || fileData[i] == '+' || //SPECIAL CHARS.
                    fileData[i] == '-' || fileData[i] == ' ' ||
                    fileData[i] == '='
                    || (fileData[i] >= 65 && fileData[i] <= 90) || //CAPITAL  LETTERS
                    (fileData[i] >= 97 && fileData[i] <= 122)  || //LOWER CASE LETTERS
                    fileData[i] == '\r'
                    || fileData[i] == 10 // LINE FEED
                    || fileData[i] == '\t'))
                    //If we get here, it is a valid base64 character.
                    continue;
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts digits, A to F in either case, and whitespace, stopping at the first other byte;
        /// empty or all-whitespace input returns true.
        /// </summary>
        public static bool DataIsASCIIHex(byte[] fileData)
        {
            for (int i = 0; i < fileData.Length; i++)
            {
                if ((fileData[i] >= 48 && fileData[i] <= 57) || //NUMBERS
                    fileData[i] == 65 || //A
                    fileData[i] == 66 || //B
                    fileData[i] == 67 || //C
                    fileData[i] == 68 || //D
                    fileData[i] == 69 || //E
                    fileData[i] == 70 || //F
                    fileData[i] == 97 || //a
                    fileData[i] == 98 || //b
                    fileData[i] == 99 || //c
                    fileData[i] == 100 || //d
                    fileData[i] == 101 || //e
                    fileData[i] == 102 || //f
                    fileData[i] == '\r' // CARRIAGE RETURN
                    || fileData[i] == 10 // LINE FEED
                    || fileData[i] == ' ' || 
                    fileData[i] == '\t')
                    //If we get here, it is a valid hex character.
                    continue;
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Printable ASCII from 32 to 126, plus CR, LF and tab, counts as text; any other control
        /// byte, or any byte of 127 or more, returns false.
        /// </summary>
        public static bool DataIsText(byte[] fileData)
        {
            for(int i = 0; i < fileData.Length; i++)
            {
                if ((fileData[i] >= 32 && fileData[i] <= 126) 
                    || fileData[i] == '\r' 
                    || fileData[i] == '\n' 
                    || fileData[i] == ' ' 
                    || fileData[i] == '\t')
                    continue;
                else{
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Bytes that already pass the base64 check come back as their ASCII text, so "QUJD" stays
        /// "QUJD" and so does plain "hello"; anything else is encoded, so {0x00} becomes "AA==".
        /// </summary>
        public static string GetDataAsBase64String(byte[] fileData)
        {
            if (DataIsBase64(fileData))
            {
                return Encoding.ASCII.GetString(fileData);
            }
            else
            {
                return Convert.ToBase64String(fileData);
            }
        }

        public static byte[] GetStringAsByteArray(string str)
        {
            return new ASCIIEncoding().GetBytes(str);
        }

        /// <summary>
        /// Invalid length or characters raise FormatException, which is not caught here.
        /// </summary>
        public static byte[] GetBase64StringAsByteArray(string str)
        {
            char[] charArray = str.ToCharArray();

            return Convert.FromBase64CharArray(charArray,0,charArray.Length);
        }

        /// <summary>
        /// Removes only the first occurrence of each marker and leaves the surrounding line breaks:
        /// "-----BEGIN CERTIFICATE REQUEST-----\nQUJD\n-----END CERTIFICATE REQUEST-----" becomes
        /// "\nQUJD\n", which the base64 decoders accept because they skip whitespace.
        /// </summary>
        public static string StripOffRequestHeadersAndFooters(string str)
        {
            string[] beginHeaders = { "-----BEGIN CERTIFICATE REQUEST-----", 
			                        "-----BEGIN NEW CERTIFICATE REQUEST-----"};

	        string[] endHeaders = { "-----END CERTIFICATE REQUEST-----", 
                                    "-----END NEW CERTIFICATE REQUEST-----" };
            for(int i = 0; i < beginHeaders.Length; i++)
            {
                if(str.Contains(beginHeaders[i]))
                {
                    int idx = str.IndexOf(beginHeaders[i]);
                    str = str.Remove(idx, beginHeaders[i].Length);
                }
            }
            for(int i = 0; i < endHeaders.Length; i++)
            {
                if(str.Contains(endHeaders[i]))
                {
                    int idx = str.IndexOf(endHeaders[i]);
                    str = str.Remove(idx, endHeaders[i].Length);
                }
            }
            return str;
        }

        /// <summary>
        /// Round-trips the data through ASCII, so bytes above 127 come back as '?'.
        /// </summary>
        public static byte[] StripOffRequestHeadersAndFooters(byte[] data)
        {
            string orgStr = System.Text.Encoding.ASCII.GetString(data);
            return GetStringAsByteArray(StripOffRequestHeadersAndFooters(orgStr));
        }

        /// <summary>
        /// Reads the whole file into memory at once, with its length cast to int; a missing file or
        /// an IO error throws to the caller instead of being returned as a message.
        /// </summary>
        public static byte[] ReadFileToByteArray(string filename)
        {
            byte[] data = null;
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            data = br.ReadBytes((int)fs.Length);
            br.Close();
            fs.Close();
            return data;
        }

         /// <summary>
         /// Only data passing DataIsBase64 is stripped and decoded; anything else comes back
         /// unchanged. A request file with BEGIN and END lines yields the decoded bytes. Plain text
         /// that only looks like base64 comes back unchanged too.
         /// </summary>
         public static byte[] CleanData(byte[] fileData)
        {
            if(FileUtils.DataIsBase64(fileData))
            {
                //encode it 
                char[] charArray = FileUtils.StripOffRequestHeadersAndFooters(Encoding.ASCII.GetString(fileData)).ToCharArray();
                try
                {
                    // The decoder skips the line breaks left after marker removal; a leftover '-'
                    // or a bad length raises FormatException.
                    fileData = Convert.FromBase64CharArray(charArray, 0, charArray.Length);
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
