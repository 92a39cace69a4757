/*
 * Helpers for loading, classifying, converting and saving file data, much of it around Base64 and
 * PEM-style certificate request text. Format checks either attempt a full Base64 decode or scan a
 * bounded prefix, sized by getSearchLen, for allowed characters. CleanData strips request marker
 * lines and applies the Base64 test, so armored request text becomes binary. The Save methods
 * return an error message on failure and null on success, so callers test for null rather than
 * catching exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CMSViewer.Utils
{
    class FileUtils
    {
        public FileUtils()
        {
        }


        /// <summary>
        /// Each pair of characters becomes one base-16 byte, so "0A1F" gives {0x0A, 0x1F}; null or
        /// empty input yields a one-element zero array, not an empty one.
        /// </summary>
        public static byte[] ConvertHexStringToByteArray(string HexString)
        {
            if ((HexString == null) || (HexString.Length == 0))
            {
                return new byte[1];
            }

            int StringLen = HexString.Length;
            byte[] ByteArray = new byte[StringLen / 2];

            for (int i = 0; i < StringLen; i += 2)
            {
                // Convert.ToByte with base 16 accepts upper- and lower-case digits and throws on
                // any other character, which reaches the caller.
                ByteArray[i / 2] = Convert.ToByte(HexString.Substring(i, 2), 16);
            }

            return ByteArray;
        }

        public static string SaveDataAsBinary(byte[] data, string filename)
        {
            try {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(data);
                bw.Flush();
                fs.Flush();
                bw.Close();
                fs.Close();
            } catch (Exception e) {
                // Errors come back as a message instead of an exception; a null result means the
                // file was written.
                return "There was an error saving the data: " + e.Message;
            }
            return null;
        }

        public static string SaveDataAsText(string data, string filename)
        {
            try {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                StreamWriter bw = new StreamWriter(fs);
                bw.Write(data);
                bw.Flush();
                fs.Flush();
                bw.Close();
                fs.Close();
            } catch (Exception e) {
                return "There was an error saving the data: " + e.Message;
            }
            return null;
        }

        public static string SaveDataAsText(byte[] data, string filename)
        {
            // Encoding.ASCII turns each byte above 0x7F into '?', so only 7-bit data is written
            // unchanged.
            return SaveDataAsText(Encoding.ASCII.GetString(data), filename);
        }

        public static string SaveDataAsBase64(string data, string filename)
        {
            try {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                StreamWriter bw = new StreamWriter(fs);
                bw.Write(data);
                bw.Flush();
                fs.Flush();
                bw.Close();
                fs.Close();
            } catch (Exception e) {
                return "There was an error saving the data: " + e.Message;
            }
            return null;
        }

        public static string SaveDataAsBase64(byte[] data, string filename)
        {
            // This overload encodes first; the string overload writes its text as given, so it
            // expects text that is already Base64.
            return SaveDataAsBase64(Convert.ToBase64String(data), filename);
        }

        private static int getSearchLen(int dataLen)
        {
            int searchLen = dataLen;
            if (dataLen > 1024) {
                // Inputs over 1024 bytes are sampled rather than scanned in full: dividing by the
                // count of whole 512-byte blocks keeps the length between 512 and 767. For 2000
                // bytes, 2000 / 512 = 3 and 2000 / 3 = 666 bytes are checked.
                searchLen = dataLen / (searchLen / 512);
            }
            return searchLen;
        }

        public static bool DataIsBase64(byte[] fileData)
        {
            try {
                // The whole buffer is read as ASCII and decoded; any decode exception, such as a
                // bad length or character, means not Base64, while whitespace between characters
                // is accepted by the decoder.
                Convert.FromBase64String(Encoding.ASCII.GetString(fileData));
                return true;
            } catch (Exception) {
                return false;
            }
        }


        public static bool DataIsASCIIHex(byte[] fileData)
        {
            int searchLen = getSearchLen(fileData.Length);
            for (int i=0; i< searchLen; i++) {
                // Bytes outside '0' to '9' must be a hex letter in either case or CR, LF, space or
                // tab; only the sampled prefix is examined, and an empty array counts as hex.
                if ((fileData[i] < 0x30) || (fileData[i] > 0x39))
                {
                    if ((fileData[i] != 'A') && (fileData[i] != 'B') && (fileData[i] != 'C') && (fileData[i] != 'D') && (fileData[i] != 'E') && (fileData[i] != 'F') && (fileData[i] != 'a') && (fileData[i] != 'b') && (fileData[i] != 'c') && (fileData[i] != 'd') && (fileData[i] != 'e') && (fileData[i] != 'f') && (fileData[i] != '\r') && (fileData[i] != '\n') && (fileData[i] != ' ') && (fileData[i] != '\t'))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static bool DataIsText(byte[] fileData)
        {
            int searchLen = getSearchLen(fileData.Length);
            for (int i=0; i< searchLen; i++) {
                // Printable ASCII spans 0x20 to 0x7E; besides these only CR, LF and tab pass. An
                // empty array counts as text.
                if ((fileData[i] < 0x20) || (fileData[i] > 0x7E))
                {
                    if ((fileData[i] != '\r') && (fileData[i] != '\n') && (fileData[i] != ' ') && (fileData[i] != '\t'))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static string GetDataAsBase64String(byte[] fileData)
        {
            if (FileUtils.DataIsBase64(fileData))
            {
                // Data that already decodes as Base64 is returned as its own text, not encoded a
                // second time.
                return Encoding.ASCII.GetString(fileData);
            }
            else
            {
                return Convert.ToBase64String(fileData);
            }
        }

        public static byte[] GetStringAsByteArray(string str)
        {
            //Transform string into byte[]  
            ASCIIEncoding enc = new ASCIIEncoding();
            return enc.GetBytes(str);
        }

        public static byte[] GetUnicodeStringAsByteArray(string str)
        {
            //Transform string into byte[]  
            UnicodeEncoding enc = new UnicodeEncoding();
            // UnicodeEncoding with no arguments gives little-endian UTF-16, two bytes per
            // character, and GetBytes adds no byte order mark.
            return enc.GetBytes(str);
        }

        public static byte[] GetBase64StringAsByteArray(string str)
        {
            //Transform string into byte[]
            char[] chs = str.ToCharArray();
            return Convert.FromBase64CharArray(chs, 0, chs.Length);
        }

        public static string StripOffRequestHeadersAndFooters(string str)
        {
            string[] beginHeaders = { "-----BEGIN CERTIFICATE REQUEST-----", "-----BEGIN NEW CERTIFICATE REQUEST-----" };
            string[] endHeaders = { "-----END CERTIFICATE REQUEST-----", "-----END NEW CERTIFICATE REQUEST-----" };
            for (int i = 0; i < beginHeaders.Length; i++)
            {
                // Only the first occurrence of each marker is removed; the line breaks around it
                // stay, and the Base64 decoder skips them as whitespace.
                if (str.Contains(beginHeaders[i]))
                {
                    int idx = str.IndexOf(beginHeaders[i]);
                    str = str.Remove(idx, beginHeaders[i].Length);
                }
            }
            for (int i = 0; i < endHeaders.Length; i++)
            {
                if (str.Contains(endHeaders[i]))
                {
                    int idx = str.IndexOf(endHeaders[i]);
                    str = str.Remove(idx, endHeaders[i].Length);
                }
            }
            return str;
        }

        public static byte[] StripOffRequestHeadersAndFooters(byte[] data)
        {
            return GetStringAsByteArray(StripOffRequestHeadersAndFooters(Encoding.ASCII.GetString(data)));
        }

        public static byte[] ReadFileToByteArray(string filename)
        {
            byte[] fileData = null;
            FileStream f = new FileStream(filename, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(f);
            // The whole file is read in one call with its length cast to int; open or read
            // exceptions are not caught here.
            fileData = br.ReadBytes((int)f.Length);
            f.Flush();
            br.Close();
            f.Close();
            return fileData;
        }

        /// <summary>
        /// Base64 input, with or without request marker lines, is decoded to binary. Any other
        /// input is returned as the same array.
        /// </summary>
        public static byte[] CleanData(byte[] fileData)
        {
            // The test and the decode both work on the marker-stripped text, so armored and bare
            // Base64 input decode the same way.
            if (FileUtils.DataIsBase64(StripOffRequestHeadersAndFooters(fileData)))
            {
                string str = StripOffRequestHeadersAndFooters(Encoding.ASCII.GetString(fileData));
                char[] chs = str.ToCharArray();
                fileData = Convert.FromBase64CharArray(chs, 0, chs.Length);
            }
            return fileData;
        }
    }
}
