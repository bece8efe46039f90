/*
 * Static helpers used across the program: number parsing that falls back to zero, conversions
 * among hex, binary, byte and character strings, a background file logger that rotates by size,
 * passphrase-based encryption, XML pretty-printing and building numeric format strings. The class
 * also keeps two pieces of shared state: a one-to-one reader-to-pump ID map and a queue of payment
 * transaction records. Card data arrives through AddEMVInfoToSPQue as a new record.
 * AddDispenserInfoToSPQue matches pump sale data to the waiting record of its mapped reader. A
 * consumer reads the head with GetTopPSQueEntry and removes it with ClearTopSPQueEntry. Queue adds
 * and removals take one semaphore, and log writes take a second one that CreateLogLock must create
 * before LogMsg runs.
 */
using TelroLia;
using System;
using System.Xml;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;

namespace TelroLia
{
    public class General
    {

        /// <summary>
        /// Computed once during static initialisation of the class, giving "23.03.01".
        /// </summary>
        public static string Version = GetFormattedVersion();
        public static bool cont = true;
        public static string xmlconfig = String.Empty;
        public static int currentdllindex = 0;
        public static Thread DLLDiagThread = null;

        public static string DLLBuildDate = String.Empty;
        public static string DLLBuildTime = String.Empty;
        public static string DLLCommonLibVer = String.Empty;
        public static string DLLPlatformType = String.Empty;
        public static string DLLPlatformVer = String.Empty;

        public const int MAX_HOSES = 8;

        /// <summary>
        /// Joins three numbers, each zero-padded to two digits, with dots, so 23, 3 and 1 become
        /// "23.03.01".
        /// </summary>
        public static string GetFormattedVersion()
        {
            string strVersion;
            strVersion = (23).ToString("00");
            strVersion = strVersion + "." + (3).ToString("00");
            strVersion = strVersion + "." + (1).ToString("00");
            return strVersion;
        }

        /// <summary>
        /// Returns the parsed value, or 0 when the text is null, empty or not an integer, so a real
        /// "0" and bad input give the same result.
        /// </summary>
        public static int parseint(string sval)
        {
            int val = 0;

            if (!Int32.TryParse(sval, out val))
            {
                val = 0;
            }

            return val;
        }

        /// <summary>
        /// Boolean.TryParse accepts "true" or "false" in any letter case, and "1" is also taken as
        /// true. Null, "0" and any other text give false.
        /// </summary>
        public static bool ParseBoolean(string sval)
        {
            bool val = false;

            if (!Boolean.TryParse(sval, out val))
            {
                val = false;
            }

            if (sval == "1")
                val = true;

            return val;
        }

        /// <summary>
        /// decimal.TryParse uses the current culture, so the decimal separator it expects depends
        /// on the machine's settings. Unparseable text gives 0.
        /// </summary>
        public static decimal parsedecimal(string sval)
        {
            decimal val = 0.0m;

            if (!decimal.TryParse(sval, out val))
            {
                val = 0.0m;
            }

            return val;
        }

        public static int[] ParseIPAddr(string IPstr)
        {
            int[] retVal = new Int32[4];
            int n = 0; // wich octet we are dealing with
            for (int i = 0; i < IPstr.Length; i++)
            {
                char ch = IPstr[i];
                // A character that is neither a digit nor a dot, or any character after a fourth
                // dot, zeroes all four octets and returns at once. So "10.a.0.1" and "1.2.3.4.5"
                // both give {0,0,0,0}.
                if (n >= 4 || (ch != '.' && !IsInt(ch)))
                {
                    for (int j = 0; j < 4; j++) retVal[j] = 0;
                    return retVal;
                }
                if (ch == '.') n++;
                else
                {
                    // Digits build the current octet in base ten: "168" becomes 1, then 16, then
                    // 168.
                    retVal[n] *= 10;
                    retVal[n] += ch - '0';
                }
            }
            return retVal;
        }

        /// <summary>
        /// Accepts only the ASCII digits '0' to '9'. Other Unicode digits are rejected.
        /// </summary>
        public static bool IsInt(char ch)
        {
            if (ch >= '0' && ch <= '9') return true;
            return false;
        }

        /// <summary>
        /// Each hex character becomes exactly four bits, so "A3" gives "1010" plus "0011", which is
        /// "10100011". A non-hex character makes Convert.ToInt32 throw a FormatException.
        /// </summary>
        public static string HexStringToBinaryString(string hexstring)
        {
            string retval = string.Empty;
            foreach (char thechar in hexstring)
            {
                retval += Convert.ToString(Convert.ToInt32(thechar.ToString(), 16), 2).PadLeft(4, '0');
            }
            return retval;
        }

        /// <summary>
        /// Writes each character's code as upper-case hex with at least two digits, so "AB" gives
        /// "4142". A code above 255 takes more digits, e.g. U+263A gives "263A", so the output is
        /// no longer two characters per input character.
        /// </summary>
        public static string CharStringToHexString(string chars)
        {
            string retval = string.Empty;
            foreach (char item in chars)
            {
                int n = Convert.ToInt32(item);
                retval += String.Format("{0:X2}", n);
            }
            return retval;
        }

        /// <summary>
        /// Left-pads with zeros to a multiple of eight bits, then emits two hex digits per byte.
        /// "1111000011" (10 bits) becomes "0000001111000011", which gives "03C3". An empty string
        /// gives "".
        /// </summary>
        public static string BinaryStringToHexString(string binary)
        {
            StringBuilder result = new StringBuilder(binary.Length / 8 + 1);

            int mod4Len = binary.Length % 8;
            if (mod4Len != 0)
            {
                // pad to length multiple of 8
                binary = binary.PadLeft(((binary.Length / 8) + 1) * 8, '0');
            }

            for (int i = 0; i < binary.Length; i += 8)
            {
                string eightBits = binary.Substring(i, 8);
                result.AppendFormat("{0:X2}", Convert.ToByte(eightBits, 2));
            }

            return result.ToString();
        }

        /// <summary>
        /// Reads the text as a base-2 integer and returns the character with that code, so
        /// "1000001" gives 65, which is 'A'. A value above 0xFFFF makes Convert.ToChar throw an
        /// OverflowException.
        /// </summary>
        public static char BinaryStringToChar(string binary)
        {
            int intValue = Convert.ToInt32(binary, 2);
            return Convert.ToChar(intValue);
        }

        /// <summary>
        /// Drops every '\0' wherever it occurs, not just trailing padding, so {'A','\0','B'} gives
        /// "AB".
        /// </summary>
        public static string CharArrayToString(char[] arr)
        {
            string retval;
            retval = string.Empty;
            foreach (char mchar in arr)
            {
                if (mchar != '\0')
                {
                    retval = retval + mchar;
                }
            }
            return retval;
        }

        public static void WriteConsole(string msg)
        {
            Console.WriteLine("------------ C# " + msg);
        }

        /// <summary>
        /// Stays null until CreateLogLock runs. LogMsg's background task waits on it, so
        /// CreateLogLock has to be called first.
        /// </summary>
        private static Semaphore LogLock;
        public static void CreateLogLock()
        {
            LogLock = new Semaphore(1, 1);
        }
        /// <summary>
        /// Returns as soon as the write is handed to the thread pool. The semaphore lets only one
        /// task at a time rotate and append, so writes from different calls never interleave within
        /// the file.
        /// </summary>
        public static void LogMsg(string msg, string file = "fdserror.txt", Exception exc = null)
        {
            try
            {
                Task.Run(() =>
                {
                    LogLock.WaitOne();
                    try
                    {
                    if (File.Exists(file))
                    {
                        FileInfo f = new FileInfo(file);
                        // Above 10,000,000 bytes the file rotates before the append. .bak5 is
                        // deleted, .bak4 to .bak1 each move up one number, and the live file
                        // becomes .bak1. This leaves at most five backups, and the append then
                        // starts a fresh file.
                        if (f.Length > 10000000)
                        {
                            if (File.Exists(file + ".bak5")) File.Delete(file + ".bak5");
                            if (File.Exists(file + ".bak4")) File.Move(file + ".bak4", file + ".bak5");
                            if (File.Exists(file + ".bak3")) File.Move(file + ".bak3", file + ".bak4");
                            if (File.Exists(file + ".bak2")) File.Move(file + ".bak2", file + ".bak3");
                            if (File.Exists(file + ".bak1")) File.Move(file + ".bak1", file + ".bak2");
                            if (File.Exists(file)) File.Move(file, file + ".bak1");
                        }
                    }
                    // The "o" format gives an ISO 8601 round-trip timestamp. When an exception is
                    // passed, its message, stack trace and source follow on separate lines.
                    string sMsg = msg + " " + DateTime.Now.ToString("o") + Environment.NewLine;
                    if (exc != null)
                        sMsg += "Exception -> " + exc.Message + Environment.NewLine
                      + "StackTrace: " + exc.StackTrace + Environment.NewLine
                      + "Source: " + exc.Source + Environment.NewLine;
                    File.AppendAllText(file, sMsg);
                    }
                    finally { LogLock.Release(); }
                });
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Forwards its arguments unchanged to LogMsg. It writes nothing to the console.
        /// </summary>
        public static void LogAndPrintMsg(string msg, string file = "fdserror.txt", Exception exc = null)
        {
            LogMsg(msg, file, exc);
        }

        /// <summary>
        /// Turns each pair of hex digits into one character with that code (0 to 255), so "4142"
        /// gives "AB". An odd-length input gives "". A pair that is not hex makes byte.Parse throw
        /// a FormatException.
        /// </summary>
        public static string HexStringToCharString(string hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                return string.Empty; //Hex string wrong format. There is no clear mapping between hexstrings with an odd number of chars and hex bytes.
            }

            string responseString = string.Empty;
            for (int i = 0; i < hexString.Length / 2; i++)
            {
                string next2hexchars = hexString.Substring(i * 2, 2);
                byte dataByteConverted = byte.Parse(next2hexchars, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                responseString += ((char)dataByteConverted).ToString();
            }

            return responseString;
        }

        /// <summary>
        /// Two upper-case hex digits per byte, so {0x0A, 0xFF} gives "0AFF". Any exception, such as
        /// the one a null array causes in the loop, yields "".
        /// </summary>
        public static string ByteArrayToHexString(byte[] input)
        {
            try
            {
                string result = string.Empty;

                foreach (byte mb in input)
                {
                    result += mb.ToString("X2");
                }

                return result;
            }
            catch (Exception exc)
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// The inverse of ByteArrayToHexString: "0AFF" gives {0x0A, 0xFF}. Odd-length input gives
        /// an empty array. Non-hex pairs make byte.Parse throw.
        /// </summary>
        public static byte[] ConvertHexStringToByteArray(string hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                return new byte[] { }; //Hex string wrong format
            }

            byte[] mbytes = new byte[hexString.Length / 2];
            for (int i = 0; i < mbytes.Length; i++)
            {
                string next2hexchars = hexString.Substring(i * 2, 2);
                mbytes[i] = byte.Parse(next2hexchars, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            }

            return mbytes;
        }

        /// <summary>
        /// Keeps the first MAX_LEN characters, so ("ABCDEF", 3) gives "ABC". A negative MAX_LEN
        /// makes Substring throw an ArgumentOutOfRangeException.
        /// </summary>
        public static string TruncateStringIfNeeded(string str, int MAX_LEN)
        {
            if (str.Length <= MAX_LEN)
                return str;
            else
                return str.Substring(0, MAX_LEN);
        }

        /////////ENCRYPTION//DECRYPTION//ENCRYPTION//DECRYPTION//ENCRYPTION//DECRYPTION//

        private const int Keysize = 256;
        /// <summary>
        /// Keysize is in bits. Keysize / 8 = 32 bytes is used for the salt, the IV and the derived
        /// key. Encrypt and Decrypt must agree on both constants, or old ciphertext can no longer
        /// be read.
        /// </summary>
        private const int DerivationIterations = 1000;

        /// <summary>
        /// Fills 32 bytes from the cryptographic random generator, for use as salt or IV.
        /// </summary>
        private static byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[32]; // 32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }

        /// <summary>
        /// Undoes Encrypt. It derives the same key from the passphrase and the stored salt, then
        /// runs Rijndael with 256-bit blocks, CBC and PKCS7 padding over the remaining bytes. The
        /// input must be Base64 in the exact layout Encrypt writes.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);

            // Bytes 0–31 are the salt, 32–63 the IV, and everything after is ciphertext.
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();

            // Rfc2898DeriveBytes is PBKDF2. With the same passphrase, salt and iteration count it
            // yields the same 32-byte key that Encrypt derived.
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    // A 256-bit block, not the 128-bit AES block, is why the IV is 32 bytes. These
                    // settings have to match Encrypt's.
                    symmetricKey.BlockSize = 256;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // PKCS7 output is never longer than the ciphertext, so this buffer
                                // is big enough. Only decryptedByteCount bytes are then decoded as
                                // UTF-8.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Output layout is salt (32 bytes), then IV (32 bytes), then ciphertext, all
        /// Base64-encoded. "hello" is 5 UTF-8 bytes, which pad to one 32-byte block, making 96
        /// bytes and 128 Base64 characters. The random salt and IV make every call give different
        /// text for the same input.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            // Salt and IV is randomly generated each time, but is preprended to encrypted cipher text
            // so that the same Salt and IV values can be used when decrypting.  
            var saltStringBytes = Generate256BitsOfRandomEntropy();
            var ivStringBytes = Generate256BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = 256;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // FlushFinalBlock writes the last padded block. Reading
                                // memoryStream before it would miss that block.
                                cryptoStream.FlushFinalBlock();
                                // Create the final bytes as a concatenation of the random salt bytes, the random iv bytes and the cipher bytes.
                                var cipherTextBytes = saltStringBytes;
                                cipherTextBytes = cipherTextBytes.Concat(ivStringBytes).ToArray();
                                cipherTextBytes = cipherTextBytes.Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the string as an XmlDocument and writes it back out with indentation, so
        /// "&lt;a&gt;&lt;b/&gt;&lt;/a&gt;" comes back with &lt;b/&gt; on its own indented line.
        /// Malformed XML throws an XmlException, which is caught, and the result is then "".
        /// </summary>
        public static string PrintXML(String xml)
        {
            string Result = "";

            System.IO.MemoryStream MS = new System.IO.MemoryStream();
            // The writer encodes as UTF-16. The StreamReader below decodes the same stream after
            // the rewind.
            System.Xml.XmlTextWriter XmlTW = new System.Xml.XmlTextWriter(MS, System.Text.Encoding.Unicode);
            System.Xml.XmlDocument XmlDoc = new System.Xml.XmlDocument();

            try
            {
                //Load the the string passed into a XmlDocument
                XmlDoc.LoadXml(xml);

                XmlTW.Formatting = System.Xml.Formatting.Indented;

                //Write the XML into a formatting XmlTextWriter
                XmlDoc.WriteContentTo(XmlTW);
                XmlTW.Flush();
                MS.Flush();

                //Have to rewind the MemoryStream in order to read
                //its contents.
                MS.Position = 0;

                //Read MemoryStream contents into a StreamReader.
                System.IO.StreamReader SR = new System.IO.StreamReader(MS);

                //Extract the text from the StreamReader.
                String FormattedXML = SR.ReadToEnd();

                Result = FormattedXML;
            }
            catch (XmlException)
            {
            }

            MS.Close();
            XmlTW.Close();

            return Result;
        }
        /// <summary>
        /// Builds a .NET custom numeric format string with `digits` zero placeholders. When 0 &lt;
        /// DP &lt;= digits, a '.' sits DP places from the end. digits=5, DP=2 gives "000.00", and
        /// digits=3, DP=3 gives ".000". DP of 0, below 0 or above digits gives digits zeros with no
        /// point, e.g. "00000".
        /// </summary>
        public static string GetStringFormatUsingDP(int digits, int DP)
        {
            StringBuilder sb = new StringBuilder();

            // Reserves one extra slot for the decimal point. Each branch either trims back to
            // `digits` or fills that last slot.
            sb.Length = digits + 1;

            for (int i = 0; i < digits; i++) sb[i] = '0';

            if (DP == 0)
            {
                sb.Length = digits;

                return sb.ToString(); //do not do decimal places
            }
            else if (DP < 0)
            {
                sb.Length = digits;

                return sb.ToString();
            }
            else if (DP <= digits)
            {
                sb[digits] = '0';

                // Overwrites a zero with the point, so the total count of zeros stays `digits`.
                sb[digits - DP] = '.';

                return sb.ToString();
            }
            else
            {
                sb.Length = digits;

                return sb.ToString();
            }
        }

        /// <summary>
        /// One reader-to-pump pairing in IDMap.
        /// </summary>
        struct IDMapStruct
        {
            public int ReaderID;
            public int PumpID;

            public IDMapStruct(int RID, int PID)
            {
                ReaderID = RID;
                PumpID = PID;
            }

        };

        static List<IDMapStruct> IDMap = new List<IDMapStruct>();

        /// <summary>
        /// Adds a pairing only if neither ID is already used, which keeps the map one-to-one. It
        /// returns 0 on success, -1 if the reader ID is taken and -2 if the pump ID is taken.
        /// Entries are checked in order, so the first conflicting entry decides which code comes
        /// back.
        /// </summary>
        public static int AddIDMap(int ReaderID, int DispenserID)
        {
            foreach (IDMapStruct sd in IDMap)
            {
                if (sd.ReaderID == ReaderID)
                    return -1;
                if (sd.PumpID == DispenserID)
                    return -2;
            }

            IDMapStruct nsd = new IDMapStruct(ReaderID, DispenserID);

            IDMap.Add(nsd);

            return 0;
        }

        /// <summary>
        /// Falls back to the same number when the reader is not mapped. With (3,7) mapped, 3 gives
        /// 7 and 5 gives 5.
        /// </summary>
        public static int GetMappedPumpID(int ReaderID)
        {
            foreach (IDMapStruct sd in IDMap)
            {
                if (sd.ReaderID == ReaderID)
                    return sd.PumpID;
            }

            return ReaderID;
        }

        /// <summary>
        /// The reverse lookup: with (3,7) mapped, 7 gives 3, and an unmapped pump ID comes back
        /// unchanged.
        /// </summary>
        public static int GetMappedReaderID(int PumpID)
        {
            foreach (IDMapStruct sd in IDMap)
            {
                if (sd.PumpID == PumpID)
                    return sd.ReaderID;
            }

            return PumpID;
        }

        /// <summary>
        /// One queued payment record combining card and EMV data from a reader with sale totals
        /// from a pump. SaleReady marks that the sale data has been filled in.
        /// </summary>
        public struct SoundPaymentsTransactionStruct
        {
            public int pumpID;
            public decimal SaleDollar;
            public decimal Volume;
            public decimal PPU;
            public bool IsCash;
            public int ReaderID;
            public bool HasCardInfo;
            public bool IsEMV;
            public string PAN_Last4;
            public string PAN_Hash;
            public bool FromBridge;
            public string EMVTagStr;
            public string CardHolderName;
            public string AID;
            public string _5F2A;
            public string _5F34;
            public string _82;
            public string _8A;
            public string _9A;
            public string _9F02;
            public string _9F03;
            public string _9F07;
            public string _9F0D;
            public string _9F0E;
            public string _9F0F;
            public string _9F10;
            public string _9F12;
            public string _9F1A;
            public string _9F21;
            public string _9F26;
            public string _9F27;
            public string _9F34;
            public string _9F36;
            public string _9F37;
            public string _9B;
            public string _95;
            public string TAC_DEFAULT;
            public string TAC_DENIAL;
            public string TAC_ONLINE;
            public bool SaleReady;

            /// <summary>
            /// Sets every string to "" rather than the null that default(struct) would leave, so
            /// callers use new SoundPaymentsTransactionStruct(0) for an empty record.
            /// </summary>
            public SoundPaymentsTransactionStruct(int j)
            {
                pumpID = 0;
                SaleDollar = 0;
                Volume = 0;
                PPU = 0;
                IsCash = false;
                ReaderID = 0;
                HasCardInfo = false;
                IsEMV = false;
                PAN_Last4 = "";
                PAN_Hash = "";
                FromBridge = false;
                EMVTagStr = "";
                CardHolderName = "";
                AID = "";
                _5F2A = "";
                _5F34 = "";
                _82 = "";
                _8A = "";
                _9A = "";
                _9F02 = "";
                _9F03 = "";
                _9F07 = "";
                _9F0D = "";
                _9F0E = "";
                _9F0F = "";
                _9F10 = "";
                _9F12 = "";
                _9F1A = "";
                _9F21 = "";
                _9F26 = "";
                _9F27 = "";
                _9F34 = "";
                _9F36 = "";
                _9F37 = "";
                _9B = "";
                _95 = "";
                TAC_DEFAULT = "";
                TAC_DENIAL = "";
                TAC_ONLINE = "";
                SaleReady = false;
            }
        }

        /// <summary>
        /// FIFO of records, oldest at index 0. SPTQLock guards the add and remove methods.
        /// </summary>
        static List<SoundPaymentsTransactionStruct> SoundPaymentsTransactionQue = new List<SoundPaymentsTransactionStruct>();
        static Semaphore SPTQLock = new Semaphore(1, 1);

        /// <summary>
        /// Translates the pump ID to its reader through IDMap, then writes the sale figures into
        /// every record for that reader whose SaleReady is still false. If none exists, it appends
        /// a new record that holds sale data without card info. MOP 1 marks cash. Either way the
        /// touched records end with SaleReady true.
        /// </summary>
        public static void AddDispenserInfoToSPQue(int PumpID, decimal Amount, decimal Volume, decimal PPU, int MOP, bool wasAuthedByBridge)
        {
            SPTQLock.WaitOne();

            try
            {
                int ReaderID = GetMappedReaderID(PumpID);

                bool pumpfound = false;

                for (int i = 0; i < SoundPaymentsTransactionQue.Count; i++)
                {
                    // The list indexer returns a copy of the struct, so the edited copy has to be
                    // stored back at index i or the change is lost.
                    SoundPaymentsTransactionStruct u = SoundPaymentsTransactionQue[i];

                    // Only records still waiting for sale data match. A record already completed
                    // for the same reader is left alone.
                    if ((u.ReaderID == ReaderID) && (!u.SaleReady))
                    {
                        pumpfound = true;

                        u.pumpID = PumpID;
                        u.SaleDollar = Amount;
                        u.Volume = Volume;
                        u.PPU = PPU;
                        u.FromBridge = wasAuthedByBridge;

                        if (MOP == 1) u.IsCash = true;
                        else u.IsCash = false;

                        u.SaleReady = true;

                        SoundPaymentsTransactionQue[i] = u;
                    }
                }

                // The new record's IsCash stays false from the constructor unless MOP is 1.
                if (!pumpfound)
                {
                    SoundPaymentsTransactionStruct spts = new SoundPaymentsTransactionStruct(0);
                    spts.ReaderID = ReaderID;
                    spts.pumpID = PumpID;
                    spts.SaleDollar = Amount;
                    spts.Volume = Volume;
                    spts.PPU = PPU;
                    spts.FromBridge = wasAuthedByBridge;
                    if (MOP == 1) spts.IsCash = true;
                    spts.SaleReady = true;

                    SoundPaymentsTransactionQue.Add(spts);
                }
            }
            catch (Exception exc)
            {
            }

            // Exceptions inside the try are caught above, so this release is reached and the lock
            // is not left held.
            SPTQLock.Release();
        }

        /// <summary>
        /// Always appends a new record for the reader, with card flags set and SaleReady false, so
        /// that a later AddDispenserInfoToSPQue for the mapped pump can complete it. An exception
        /// anywhere in the try, such as a null PAN or a tag string too short for Substring, is
        /// swallowed and the record is not added.
        /// </summary>
        public static void AddEMVInfoToSPQue(int ReaderID, string EMVTags, string PAN, string cardholder_name)
        {
            SPTQLock.WaitOne();

            try
            {
                SoundPaymentsTransactionStruct spts = new SoundPaymentsTransactionStruct(0);
                spts.ReaderID = ReaderID;
                spts.HasCardInfo = true;
                spts.IsEMV = true;

                spts.EMVTagStr = EMVTags;
                spts.CardHolderName = cardholder_name;

                // Takes the last four characters, or the whole PAN if it is shorter than four.
                spts.PAN_Last4 = PAN.Substring(Math.Max(PAN.Length - 4, 0));
                // Holds the full PAN encrypted with Encrypt under a fixed passphrase. Because of
                // the random salt and IV, the same card gives a different value on each call.
                spts.PAN_Hash = Encrypt(PAN, "<PAN_PASSPHRASE>");

                foreach (string itr in ConexxusChannel.SeperateEMVTags(EMVTags))
                {
                    // Each tag string is matched by its first two characters as a one-byte tag or
                    // its first four as a two-byte tag, and the two characters after the tag are
                    // skipped. "8A023030" stores "3030" in _8A, and "9F270180" stores "80" in
                    // _9F27. Strings matching none of the listed tags are ignored.
                    string tagcmp = itr.Substring(0, 2).ToUpper();
                    string twobytetag = itr.Substring(0, 4).ToUpper();

                    if (tagcmp == "82") spts._82 = itr.Substring(4, itr.Length - 4);
                    else if (tagcmp == "8A") spts._8A = itr.Substring(4, itr.Length - 4);
                    else if (tagcmp == "9A") spts._9A = itr.Substring(4, itr.Length - 4);
                    else if (twobytetag == "9F06") spts.AID = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "5F2A") spts._5F2A = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "5F34") spts._5F34 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F02") spts._9F02 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F03") spts._9F03 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F07") spts._9F07 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F0D") spts._9F0D = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F0E") spts._9F0E = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F0F") spts._9F0F = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F10") spts._9F10 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F12") spts._9F12 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F1A") spts._9F1A = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F21") spts._9F21 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F26") spts._9F26 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F27") spts._9F27 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F34") spts._9F34 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F36") spts._9F36 = itr.Substring(6, itr.Length - 6);
                    else if (twobytetag == "9F37") spts._9F37 = itr.Substring(6, itr.Length - 6);
                    else if (tagcmp == "9B") spts._9B = itr.Substring(4, itr.Length - 4);
                    else if (tagcmp == "95") spts._95 = itr.Substring(4, itr.Length - 4);
                }

                // Appended under the lock, behind any records already waiting.
                SoundPaymentsTransactionQue.Add(spts);
            }
            catch (Exception exc)
            {
            }

            SPTQLock.Release();
        }

        /// <summary>
        /// Peeks at the oldest record without removing it and without taking SPTQLock. rc reports
        /// whether one existed, and an empty queue returns an empty record with rc false. The
        /// struct comes back as a copy, so edits to it do not reach the queue.
        /// </summary>
        public static SoundPaymentsTransactionStruct GetTopPSQueEntry(ref bool rc)
        {
            if (SoundPaymentsTransactionQue.Count > 0) rc = true;
            else rc = false;

            if (!rc) return new SoundPaymentsTransactionStruct(0);

            return SoundPaymentsTransactionQue[0];
        }

        /// <summary>
        /// Removes the oldest record under the lock and returns whether one was there. It is meant
        /// to follow GetTopPSQueEntry once that record has been handled.
        /// </summary>
        public static bool ClearTopSPQueEntry()
        {
            bool rc = false;

            SPTQLock.WaitOne();

            try
            {
                if (SoundPaymentsTransactionQue.Count > 0)
                {
                    SoundPaymentsTransactionQue.RemoveAt(0);

                    rc = true;
                }
            }
            catch (Exception exc)
            {
            }

            SPTQLock.Release();

            return rc;
        }

        /// <summary>
        /// The values are implicit, counting from 0 in declaration order, so inserting or
        /// reordering members changes the number stored or compared for every later member.
        /// </summary>
        public enum PumpModelType_t
        {
            UNKNOWN_MODEL_TYPE,

            GILBARCO_MODULAR,
            GILBARCO_LEGACY,

            BENNETT_1_HANDLE_SPD,
            BENNETT_1_HANDLE_SPD_6000,
            BENNETT_3_HANDLE_MPD,
            BENNETT_3_HANDLE_MPD_8000,
            BENNETT_1_HANDLE_BLENDER,
            BENNETT_2_HANDLE_BLENDER,

            KRAUS_KRAUS_HEAD,
            KRAUS_MTI_HEAD,

            TOKHEIM_162,
            TOKHEIM_262,
            TOKHEIM_MMD,
            TOKHEIM_TCS,
            TOKHEIM_TCS_BLENDER,
            TOKHEIM_TCS_VARIABLE_BLENDER

        }

        public enum Bennett2fOverride_t
        {
            B2FO_8,
            B2FO_7,
            B2FO_DISALLOWED,
            B2FO_reserved
        }

        //Card Readers
        public enum ReaderProtocols
        {
            /// <summary>
            /// Explicit numbers. Changing one changes which protocol any stored or configured
            /// number selects.
            /// </summary>
            GILBARCO = 202,
            GILBARCO_ETHERNET = 203,
            LEGACYCAT = 205,
            SECUREIXCAT = 206,
            ETHERNETIXCAT = 207,
            TOKHEIM = 208,
            GENERIC = 210,
            PITERM = 220,
            ORPAK485 = 223,
            ORPAKETH = 224,
            BENNETT = 226,
            VERIFONE = 227,
            CONEXXUS = 500
        }

        //Fuel Dispensers
        public enum DispenserProtocols
        {
            /// <summary>
            /// GENERIC (210) and TOKHEIM (208) carry the same numbers as in ReaderProtocols.
            /// Members are not in numeric order.
            /// </summary>
            GENERIC = 210,
            GILBARCO = 201,
            WAYNE = 204,
            TOKHEIM = 208,
            BENNETT = 211,
            BENNETT485 = 225,
            KRAUS = 212,
            TATSUNO = 213,
            DEER = 215,
            DONGHWA = 216,
            PMC = 221,
            MECHANICAL = 219,
            MECHANICALRELAY = 228,
            EMR3 = 229,
            DW_DART = 230,
            CALCOPAK = 218,
            GASBOY = 222,
            NUOVOPIGNONE = 214,
            HONGYANG = 501,
            WAYNEDART = 502,
        }

        public enum CarWashProtocols
        {
            RYKO,
            UNITECPOS4000,
            UNITECE3000,
            UNITECE4000,
            UNITECENTERLINK
        }
        //Sign Protocols
        public enum SignProtocols
        {
            BEVER,
            NUMERITEX,
            DAKTRONICS,
            EVERBRITE,
            SKYLINE,
            PASSPORTCOMPATIBLE,
            VERIFONECOMPATIBLE,
            PWM
        }

        public enum POSProtocol
        {
            FuelDirectSocket,
            FuelDirectOLE,
            PCC,
            PAM1000,
            WayneHyperPIB,
            PAM5000,
            IFSF,
            Conexxus
        }

        public enum ATGProtocols
        {
            VR350,
            VR250,
            INCON
        }

        /// <summary>
        /// Like the other Parse helpers: the parsed value, or 0 when the text cannot be parsed.
        /// </summary>
        public static long ParseLong(string sval)
        {
            long val = 0;

            if (!Int64.TryParse(sval, out val))
            {
                val = 0;
            }

            return val;
        }
        public static decimal ParseDecimal(string sval)
        {
            decimal val = 0.0m;

            if (!Decimal.TryParse(sval, out val))
            {
                val = 0m;
            }

            return val;
        }
        /// <summary>
        /// Double.TryParse follows the current culture's number format. Unparseable text gives 0.
        /// </summary>
        public static double ParseDouble(string sval)
        {
            double val = 0;

            if (!Double.TryParse(sval, out val))
            {
                val = 0;
            }

            return val;
        }
        public static int ParseInt(string sval)
        {
            int val = 0;

            if (!int.TryParse(sval, out val))
            {
                val = 0;
            }

            return val;
        }
        /// <summary>
        /// Null gives 0. Otherwise the object's ToString text is parsed, so a boxed 42 gives 42,
        /// while a boxed 3.5 ("3.5") fails and gives 0.
        /// </summary>
        public static int ParseInt(object sval)
        {
            if (sval == null)
            {
                return 0;
            }

            string ssval = sval.ToString();

            int val = 0;

            if (!int.TryParse(ssval, out val))
            {
                val = 0;
            }

            return val;
        }
    }
    /// <summary>
    /// One command for a fuel dispenser: `type` selects the action and the other fields carry its
    /// arguments.
    /// </summary>
    public class GeneralDispenserCommand
    {
        public enum commandtype
        {
            authorize,
            stop,
            resume,
            payout,
            ppu,
            deauth,
            setblend,
            setoperatinglevel
        }

        public commandtype type = commandtype.authorize;
        public int authorizeamount = 0;
        public int authorizetier = 0;
        public int grade = 0;
        public decimal pricecash = 0;
        public decimal pricecredit = 0;
        public int blendratio = 0;
        public int hose = 0;
        public int MOP = 0;
        public int MHLFlag = 0;

        //Extra bools for Autopause
        public bool IsAuthFromBridge = false;

        //Extra auth tags for IFSF
        public string IFSF_ReleaseToken = "";
        public string IFSF_AuthAppSender = "";
        public string IFSF_AuthWorkstationID = "";
        public string IFSF_AuthTransSeqNum = "";
        /// <summary>
        /// Sets only type, the authorise amount and tier, grade and the two prices. Hose, MOP,
        /// blend ratio, the flags and the IFSF fields keep their defaults until the caller assigns
        /// them.
        /// </summary>
        public GeneralDispenserCommand(commandtype type, int authorizeamount = 0, int authorizetier = 0, int grade = 0, decimal pricecash = 0, decimal pricecredit = 0)
        {
            this.type = type;
            this.authorizeamount = authorizeamount;
            this.authorizetier = authorizetier;
            this.grade = grade;
            this.pricecash = pricecash;
            this.pricecredit = pricecredit;
        }
    }
}
