/*
 * Writes a one-statement SQL script that sets unique_code in m_database_server_information to a
 * value derived from this machine's MAC addresses. Main stores the output path from the first
 * argument in a static field, then CreateData runs the steps in order. It pads the joined
 * addresses, reorders their characters with SliceChange, then hex-encodes them in GenerateCode
 * after encrypting them under a 16-byte key built from ENC_KEY by ResizeBytesArray. The statement
 * is appended to the file, so each run adds another statement.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace UpdateInUCode
{
    class Program
    {
        const string strUpd1 = "update m_database_server_information set";
        const string strUpd2 = "unique_code = '{0}'";
        private const string ENC_KEY = "<ENCRYPTION_KEY>";
        private static string outputFile;

        static void Main(string[] args)
        {
            // With no arguments this indexing throws IndexOutOfRangeException before anything is
            // written.
            outputFile = args[0];
            CreateData();
        }


        /// <summary>
        /// Create Data script file.
        /// </summary>
        private static void CreateData()
        {
            var output = new StringBuilder();
            string sMac = GetMacAddress();
            // PadLeft only lengthens: one adapter's 12 hex digits become 16 with four leading
            // zeros, no adapter gives sixteen zeros, and two adapters' 24 digits stay unchanged.
            sMac = sMac.PadLeft(16, '0');
            string swap = SliceChange(sMac);
            string sGenerator = GenerateCode(swap);

            output.AppendLine(strUpd1);

            // AppendFormat adds no newline, so the semicolon appended next ends this same line.
            output.AppendFormat(strUpd2, sGenerator);

            output.AppendLine(";");

            // Write original data. (mod : file stream, create / append.)
            var output_file = new StreamWriter(outputFile, true, new UTF8Encoding(false));
            // The writer appends rather than overwrites and writes UTF-8 without a byte-order
            // mark; WriteLine adds one more newline after the one AppendLine already put at the
            // end.
            output_file.WriteLine(output.ToString());
            output_file.Close();
        }

        /// <summary>
        /// Get Mac address.
        /// </summary>
        /// <returns>Mac string.</returns>
        private static string GetMacAddress()
        {
            string sData = string.Empty;
            // Fetch MAC Address
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.OperationalStatus != OperationalStatus.Up)
                    continue;

                IPInterfaceProperties adp_properties = adapter.GetIPProperties();
                PhysicalAddress address = adapter.GetPhysicalAddress();
                Byte[] addr_bytes = address.GetAddressBytes();

                if (addr_bytes.Length != 6)
                    continue;

                // PhysicalAddress.ToString gives 12 uppercase hex digits with no separators; the
                // addresses of every up adapter with a six-byte address are joined in enumeration
                // order.
                sData += address.ToString();
            }

            return sData;
        }

        /// <summary>
        /// Change Mac.
        /// </summary>
        /// <param name="code">Mac.</param>
        /// <returns>Swapped Mac.</returns>
        private static string SliceChange(string code)
        {
            string str = string.Empty;

            int length = code.Length;
            // length is code.Length rounded down to even; each odd position takes the character at
            // length minus its index, and even positions keep their own. For "0123456789ABCDEF"
            // this yields "0F2D4B6987A5C3E1".
            length -= length % 2;

            for (int nCount = 0; nCount < code.Length; nCount++)
            {
                if (nCount % 2 == 0)
                {
                    str = str + code[nCount];
                    continue;
                }

                str = str + code[(length - nCount)];
            }
            return str;
        }

        /// <summary>
        /// Generate Code.
        /// </summary>
        /// <param name="code">Swapped Mac String Value.</param>
        /// <returns>Generated Unique Code.</returns>
        private static string GenerateCode(string code)
        {
            var provider = new RijndaelManaged();
            var bytes_des = Encoding.UTF8.GetBytes(ENC_KEY);
            var bytes_code = Encoding.UTF8.GetBytes(code);

            // Key and IV both come from the same bytes fitted to 16, giving a 128-bit key; with
            // the default CBC mode and PKCS7 padding, a 16-character input encrypts to 32 bytes,
            // written as 64 hex digits.
            provider.Key = ResizeBytesArray(bytes_des, 16);
            provider.IV = ResizeBytesArray(bytes_des, 16);
            using (var stream_result = new MemoryStream())
            using (var transform = provider.CreateEncryptor())
            using (var stream_crypto = new CryptoStream(stream_result, transform, CryptoStreamMode.Write))
            {
                stream_crypto.Write(bytes_code, 0, bytes_code.Length);
                stream_crypto.FlushFinalBlock();
                var encrypted = stream_result.ToArray();
                stream_crypto.Close();
                stream_result.Close();

                var sb = new StringBuilder();
                foreach (var b in encrypted)
                {
                    // Each byte becomes two uppercase hex digits.
                    sb.AppendFormat("{0,0:X2}", b);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Change bytes array's size.
        /// </summary>
        /// <param name="bytes">bytes array - source array.</param>
        /// <param name="newSize">new size</param>
        /// <returns>resized bytes array</returns>
        private static byte[] ResizeBytesArray(byte[] bytes, Int32 newSize)
        {
            Byte[] resultBytes = new Byte[newSize];

            // Shorter or equal input is copied and the remaining bytes stay zero.
            if (bytes.Length <= newSize)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    resultBytes[i] = bytes[i];
                }
            }
            else
            {
                // Longer input is XOR-folded: byte j is combined into position j modulo newSize,
                // so for 20 bytes into 16, bytes 16 to 19 are XORed into positions 0 to 3.
                for (int i = 0, j = 0; j < bytes.Length; ++j)
                {
                    resultBytes[i] = (Byte)(resultBytes[i] ^ bytes[j]);
                    ++i;
                    if (i >= resultBytes.Length)
                    {
                        i = 0;
                    }
                }
            }
            return resultBytes;
        }
    }
}
