/*
 * Builds Excel workbooks or semicolon-separated text from a JSON description of sheets, rows and
 * cells, packs files into a zip, encrypts strings with a passphrase, and forwards a query to a
 * configured SOE URL, adding a portal token when one is configured. ServiceFile is the
 * asynchronous HTTP handler: BeginProcessRequest stores the context, callback and async object in
 * thread-static fields, which callQuery later uses to write the JSON reply and signal completion.
 * CreateSheetFromDati walks excelFile tabs, rows and cells into an ExcelPackage, styles them
 * through applicaStile and colore, and returns XLSX bytes or CSV bytes from ExcelFunction.Process.
 * Files go under percorsoSalva, and errors are appended to a log there by ScriviSuFile.
 */
using System;
using System.Web;
using ICSharpCode.SharpZipLib.Zip;
using System.Text;
using System.Configuration;
using System.Collections.Generic;
using OfficeOpenXml;
using Newtonsoft.Json;
using System.IO;
using ServiceEsri;
using System.Linq;
using OfficeOpenXml.Style;
using System.Security.Cryptography;

namespace ServiceEsri
{
    /// <summary>
    /// Reads the configuration section named "generateToken"; its "server" collection lists portal
    /// and url pairs that callQuery looks up by url.
    /// </summary>
    public class ConfigClass : ConfigurationSection
    {
        [ConfigurationProperty("server", IsRequired = true)]
        public dominiCollection server
        {
            get { return base["server"] as dominiCollection; }
        }
        public static ConfigClass GetConfig()
        {
            // When the section is absent, a new empty ConfigClass is returned instead of null.
            return (ConfigClass)ConfigurationManager.GetSection("generateToken") ?? new ConfigClass();
        }
    }

    /// <summary>
    /// One configured server, pairing the SOE url that requests name with the portal that issues
    /// its tokens.
    /// </summary>
    public class dominio : ConfigurationElement
    {
        [ConfigurationProperty("portal", IsRequired = true)]
        public string Portal
        {
            get { return (string)this["portal"]; }
        }
        [ConfigurationProperty("url", IsRequired = true)]
        public string Url
        {
            get { return (string)this["url"]; }
        }
    }

    // You define a custom ConfigurationElementCollection with an indexer property.
    public class dominiCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new dominio();
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            // Keying by Url is what lets callQuery find an entry with the string indexer, passing
            // jsonInput.url as the key.
            return ((dominio)element).Url;
        }

        public dominio this[int index]
        {
            get { return BaseGet(index) as dominio; }
        }

        new public dominio this[string key]
        {
            // BaseGet returns null when no entry has this url, and callQuery then skips the token
            // request.
            get { return BaseGet(key) as dominio; }
        }


    }

/// <summary>
/// Passphrase-based encryption whose Base64 output holds 32 bytes of salt, 32 bytes of IV and the
/// ciphertext, in that order; Decrypt reads the same layout back.
/// </summary>
public class Crypto
    {
        /// <summary>
        /// In bits; Keysize / 8 gives the 32-byte key taken from the derivation below.
        /// </summary>
        private const int Keysize = 256;

        // This constant determines the number of iterations for the password bytes generation function.
        private const int DerivationIterations = 1000;

        /// <summary>
        /// Picks length characters from a 62-character alphabet using System.Random; a length of 0
        /// returns an empty string.
        /// </summary>
        public static string RandomString(int length)
        {
            Random random = new Random();
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// A new salt and IV on each call make the output differ even for the same text and
        /// passphrase. Sizes: "abc" pads to one 32-byte block, so 32+32+32 = 96 bytes, or 128
        /// Base64 characters. An exception is logged and gives "", which never results from a
        /// successful call because even empty text yields 128 characters.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            try
            {
                // Salt and IV are prepended to the encrypted cipher text
                // so that the same Salt and IV values can be used when decrypting.  
                var saltStringBytes = Generate256BitsOfRandomEntropy();
                // The IV is 32 bytes because the block size below is 256 bits, and the IV must
                // match the block size.
                var ivStringBytes = Generate256BitsOfRandomEntropy();
                var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
                {
                    var keyBytes = password.GetBytes(Keysize / 8);
                    using (var symmetricKey = new RijndaelManaged())
                    {
                        // Decrypt sets the same block size, mode and padding; these settings must
                        // change together, or existing ciphertext can no longer be decrypted.
                        symmetricKey.BlockSize = 256;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;
                        using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                        {
                            using (var memoryStream = new System.IO.MemoryStream())
                            {
                                using (var cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                                {
                                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                    // FlushFinalBlock writes the last padded block into
                                    // memoryStream; without it ToArray below would miss the final
                                    // block.
                                    cryptoStream.FlushFinalBlock();
                                   
                                    // The salt and IV are placed first, matching the offsets 0 and
                                    // 32 that Decrypt reads them from.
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
            catch(Exception err)
            {
                CallSoe.ScriviSuFile("Errore=" + err.Message + "-->" + err.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// Logs the incoming ciphertext first. Bad Base64, or a padding failure from a different
        /// passphrase, ends in the catch and returns "".
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            CallSoe.ScriviSuFile("cipherText="+cipherText);
            try
            {
                // Get the complete stream of bytes that represent:
                // [32 bytes of Salt] + [32 bytes of IV] + [n bytes of CipherText]
                var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
                // Get the saltbytes by extracting the first 32 bytes from the supplied cipherText bytes.
                var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(32).ToArray();
                // Get the IV bytes by extracting the next 32 bytes from the supplied cipherText bytes.
                var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(32).Take(32).ToArray();
                // Get the actual cipher text bytes by removing the first 64 bytes from the cipherText string.
                var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip(32 + 32).Take(cipherTextBytesWithSaltAndIv.Length - (32 + 32)).ToArray();

                using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
                {
                    var keyBytes = password.GetBytes(Keysize / 8);
                    using (var symmetricKey = new RijndaelManaged())
                    {
                        symmetricKey.BlockSize = 256;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;
                        using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                        {
                            using (var memoryStream = new MemoryStream(cipherTextBytes))
                            {
                                using (var cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                                {
                                    // With PKCS7 the plaintext is never longer than the
                                    // ciphertext, so a buffer of that length is enough;
                                    // decryptedByteCount trims it to the real length.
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
            catch (Exception err)
            {
                CallSoe.ScriviSuFile("Errore=" + err.Message + "-->" + err.StackTrace);
                return "";
            }
        }

        private static byte[] Generate256BitsOfRandomEntropy()
        {
            // Used for both salt and IV, filled from the cryptographic random generator rather
            // than System.Random.
            var randomBytes = new byte[32]; // 32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }
    }


    /// <summary>
    /// Turns an EPPlus worksheet into semicolon-separated UTF-8 text for the CSV output of
    /// CreateSheetFromDati.
    /// </summary>
    static class ExcelFunction
    {
        public static string DuplicateTicksForSqlL(string s)
        {
            // Doubles each single quote, so O'Neil becomes O''Neil.
            return s.Replace("'", "''");
        }

        /// <summary>
        /// Joins the items with the delimiter, wrapping each in qualifier when it is not empty.
        /// ["a","b"] with ";" gives a;b, and with qualifier " gives "a";"b". An empty list gives
        /// "". Process passes only the delimiter, because AddCellValue has already quoted each
        /// value.
        /// </summary>
        public static string ToDelimitedStringL(List<string> list, string delimiter = "\t", bool insertSpaces = false,
            string qualifier = "", bool duplicateTicksForSQL = false)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                var s = duplicateTicksForSQL ? DuplicateTicksForSqlL(list[i]) : list[i];
                sb.Append(qualifier == string.Empty ? s : string.Format("{1}{0}{1}", s, qualifier));

                // No delimiter follows the last item, and insertSpaces adds one space only after a
                // delimiter.
                if (i < list.Count - 1)
                {
                    sb.Append(delimiter);
                    if (insertSpaces)
                    {
                        sb.Append(' ');
                    }
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// The sheet is written as a semicolon-separated UTF-8 file under CallSoe.percorsoSalva,
        /// and then that file is read back and returned as bytes. Worksheet.Dimension is null on
        /// an empty sheet, so this method needs at least one cell.
        /// </summary>
        public static byte[] Process(ExcelWorksheet worksheet, string nomeFile)
        {
            // Dimension ends at the last used cell, and the loops start at 1, so leading empty
            // rows and columns become empty quoted fields.
            int columnNumberMax = worksheet.Dimension.End.Column;
            // One list is reused for every row and cleared after each write.
            List<string> currentRow = new List<string>(columnNumberMax);

            var rowNumberMax = worksheet.Dimension.End.Row;

            int currentRowNum = 1;
            // The name has no GUID prefix, so a second CSV with the same nomeFile overwrites the
            // first.
            var fileName = CallSoe.percorsoSalva + CallSoe.getValidFile(nomeFile);
            // UTF8Encoding(false) writes no byte order mark at the start of the file.
            using (StreamWriter sw = new StreamWriter(fileName, false, new UTF8Encoding(false)))
            {
                while (currentRowNum <= rowNumberMax)
                {
                    BuildRow(worksheet, currentRow, currentRowNum, columnNumberMax);
                    WriteRecordToFile(currentRow, sw, currentRowNum, rowNumberMax);
                    currentRow.Clear();
                    currentRowNum++;
                }
            }
            // The file is read after the using block has closed the writer, so all buffered text
            // is on disk.
            return File.ReadAllBytes(fileName);
        }
       
        private static void WriteRecordToFile(List<string> record, StreamWriter sw, int rowNumber, int totalRowCount)
        {
            // Values are wrapped in double quotes in AddCellValue, with embedded quotes doubled.
            var r = ToDelimitedStringL(record,";");
            // The last row gets no line break, so three rows produce exactly two line breaks.
            if (rowNumber == totalRowCount)
                sw.Write(r);
            else
                sw.WriteLine(r);
        }

        private static void BuildRow(ExcelWorksheet worksheet, List<string> currentRow, int currentRowNum, int maxColumnNumber)
        {
            for (int currentColNum = 1; currentColNum <= maxColumnNumber; currentColNum++)
            {
                var cell = worksheet.Cells[currentRowNum, currentColNum];
                if (cell == null)
                    AddCellValue(string.Empty, currentRow);
                else
                    AddCellValue(GetCellText(cell), currentRow);
            }
        }


        private static string GetCellText(ExcelRangeBase cell)
        {
            // Values written by CreateSheetFromDati are strings, so ToString returns them exactly
            // as they were sent.
            return cell.Value == null ? string.Empty : cell.Value.ToString();
        }

        private static void AddCellValue(string s, List<string> record)
        {
            // Wraps the value in double quotes and doubles inner quotes: He said "hi" becomes "He
            // said ""hi""".
            record.Add(string.Format("{0}{1}{0}", "\"",s.Replace("\"", "\"\"")));
        }

    }

    /// <summary>
    /// Request state is kept in thread-static fields: a request runs on the thread that calls
    /// BeginProcessRequest, so concurrent requests each keep their own.
    /// </summary>
    public class ServiceFile : IHttpAsyncHandler
    {
        /// <summary>
        /// Set by BeginProcessRequest and read by callQuery to write the reply, mark completion and
        /// invoke the callback.
        /// </summary>
        [ThreadStatic] public static HttpContext mioContext;
        [ThreadStatic] public static bool miocompleted;
        [ThreadStatic] public static AsyncCallback miocallback;
        [ThreadStatic] public static object asynchMio;

        /// <summary>
        /// Style names from JSON are parsed against these enums, then only the number is cast to
        /// EPPlus's types, so each value must stay equal to the EPPlus member of the same name.
        /// </summary>
        public enum ExcelHorizontalAlignment
        {
            Center = 2,
            Justify = 7,
            Right = 4,
            Left = 1
        }
        public enum FillPatternType
        {
            solid = 1,
            none = 0
        }
        /// <summary>
        /// Values are powers of two, so Enum.Parse of "bold, underline" gives 5 and HasFlag then
        /// turns on bold and underline but not italic.
        /// </summary>
        public enum FontStyleE
        {
            Italic = 2,
            Bold = 1,
            Underline = 4
        }

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            // These fields are filled before the work starts because callQuery reads them when it
            // answers.
            mioContext = context;
            miocallback = cb;
            miocompleted = false;
            AsynchOperation asynch = new AsynchOperation(cb, context, extraData);
            asynchMio = asynch;
            asynch.StartAsyncWork();
            // The same object is later passed by callQuery to the callback as the IAsyncResult.
            return asynch;
        }
        /// <summary>
        /// Nothing is done here; callQuery writes the response and completes the request before the
        /// callback runs.
        /// </summary>
        public void EndProcessRequest(IAsyncResult result)
        {

        }

        public void ProcessRequest(HttpContext context)
        {

        }
        public bool IsReusable
        {
            // One instance can serve many requests, because per-request data sits in thread-static
            // fields and not in instance fields.
            get { return true; }
        }

        /// <summary>
        /// One zip entry. content carries URL-encoded text from JSON, contenutoByte carries
        /// generated bytes and takes precedence in archive, and excelP keeps the package built by
        /// CreateSheetFromDati.
        /// </summary>
        public class FilesToZip
        {

            private string _fileName;
            private string _content;
            private byte[] _contenutoByte;
            private ExcelPackage _excelP;

            [JsonProperty(PropertyName = "fileName")]
            public string fileName { get => _fileName; set => _fileName = value; }
            [JsonProperty(PropertyName = "content")]
            public string content { get => _content; set => _content = value; }
            public byte[] contenutoByte { get => _contenutoByte; set => _contenutoByte = value; }
            public ExcelPackage excelP { get => _excelP; set => _excelP = value; }
        }


        public class filesArrived
        {
            private List<FilesToZip> _files;
            private string _fileZipName;
            /// <summary>
            /// The JSON array is named elencoFiles, while the C# property is files.
            /// </summary>
            [JsonProperty(PropertyName = "elencoFiles")]
            public List<FilesToZip> files { get => _files; set => _files = value; }
            [JsonProperty(PropertyName = "fileZipName")]
            public string fileZipName { get => _fileZipName; set => _fileZipName = value; }
            
        }


        /// <summary>
        /// All values are strings; a null or empty one leaves that style property unchanged.
        /// FontSize is read with the invariant culture, so "10.5" works, and colors must be
        /// #RRGGBB.
        /// </summary>
        public class styleExcel
        {
            private string _FontName;
            private string _FontSize;
            private string _FontStyle;
            private string _FontColor;
            private string _FillPatternType;
            private string _BackgroundColor;
            private string _HorizontalAlignment;

            [JsonProperty(PropertyName = "FontName")]
            public string FontName { get => _FontName; set => _FontName = value; }
            [JsonProperty(PropertyName = "FontSize")]
            public string FontSize { get => _FontSize; set => _FontSize = value; }
            [JsonProperty(PropertyName = "FontStyle")]
            public string FontStyle { get => _FontStyle; set => _FontStyle = value; }
            [JsonProperty(PropertyName = "FontColor")]
            public string FontColor { get => _FontColor; set => _FontColor = value; }
            [JsonProperty(PropertyName = "FillPatternType")]
            public string FillPatternType { get => _FillPatternType; set => _FillPatternType = value; }
            [JsonProperty(PropertyName = "BackgroundColor")]
            public string BackgroundColor { get => _BackgroundColor; set => _BackgroundColor = value; }
            [JsonProperty(PropertyName = "HorizontalAlignment")]
            public string HorizontalAlignment { get => _HorizontalAlignment; set => _HorizontalAlignment = value; }
        }

        /// <summary>
        /// index is an A1 address such as B3 in cells, or a range such as A1:C1 in rangeCells.
        /// </summary>
        public class singleCell
        {
            private string _value;
            private string _index;
            private styleExcel _myStyle;
            [JsonProperty(PropertyName = "value")]
            public string value { get => _value; set => _value = value; }
            [JsonProperty(PropertyName = "index")]
            public string index { get => _index; set => _index = value; }
            [JsonProperty(PropertyName = "myStyle")]
            public styleExcel myStyle { get => _myStyle; set => _myStyle = value; }
        }

        /// <summary>
        /// myStyle styles the worksheet row at this row's position in the list, while cell
        /// addresses may point at any row.
        /// </summary>
        public class singleRow
        {
            private styleExcel _myStyle;
            private List<singleCell> _cells;
            private List<singleCell> _rangeCells;

            [JsonProperty(PropertyName = "myStyle")]
            public styleExcel myStyle { get => _myStyle; set => _myStyle = value; }
            [JsonProperty(PropertyName = "cells")]
            public List<singleCell> cells { get => _cells; set => _cells = value; }
            [JsonProperty(PropertyName = "rangeCells")]
            public List<singleCell> rangeCells { get => _rangeCells; set => _rangeCells = value; }
        }

        public class singleSheet
        {
            private string _tabName;
            private List<singleRow> _rows;
            [JsonProperty(PropertyName = "tabName")]
            public string tabName { get => _tabName; set => _tabName = value; }
            [JsonProperty(PropertyName = "rows")]
            public List<singleRow> rows { get => _rows; set => _rows = value; }
        }

        public class excelFile
        {
            private List<singleSheet> _tab;
            [JsonProperty(PropertyName = "tab")]
            public List<singleSheet> tab { get => _tab; set => _tab = value; }
        }
    }

    public class CallSoe
    {
        /// <summary>
        /// Error state for the current thread, filled by CreateSheetFromDati when building a sheet
        /// fails.
        /// </summary>
        public class ErroreCorrente
        {
            public bool isError;
            public string errMessage = "";
            public string errNumber = "";
            public string nomeFile = "";
        }

        public class FileInput
        {
            public ServiceFile.excelFile objData { get; set; }
            public string nameFile { get; set; }
        }

        /// <summary>
        /// Shape of the request body; url is both the address posted to and the key into the server
        /// configuration.
        /// </summary>
        public class JsonInput
        {
            public List<FileInput> files { get; set; }
            public bool isCSV { get; set; }
            public string directDownload { get; set; } = "";
            public string nameZip { get; set; } = "";
            public string url { get; set; }
            public string parameters { get; set; }
        }

        private static readonly object lockLog = new object();
        [ThreadStatic] private static ErroreCorrente erroreCorrente;
        /// <summary>
        /// Created on first read on each thread, and the same object is returned to later reads on
        /// that thread.
        /// </summary>
        public static ErroreCorrente gestioneErrori { get { return erroreCorrente ?? (erroreCorrente = new ErroreCorrente()); } }
        [ThreadStatic] public static JsonInput jsonInput;

        /// <summary>
        /// The folder from the appSettings key percorsoSalva; a relative path is taken from the
        /// web application folder.
        /// </summary>
        public static string percorsoSalva
        {
            get
            {
                // With application path C:\site\ and setting out, the result is C:\site\out\; an
                // absolute setting replaces the base, and a missing setting makes Path.Combine
                // throw.
                string percorso = Path.Combine(HttpRuntime.AppDomainAppPath ?? "", ConfigurationManager.AppSettings["percorsoSalva"]);
                if (!percorso.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    percorso += Path.DirectorySeparatorChar;
                // Runs on every read; it does nothing when the folder already exists.
                Directory.CreateDirectory(percorso);
                return percorso;
            }
        }

        /// <summary>
        /// The lock keeps appends from threads of this process from interleaving, and the empty
        /// catch means logging never throws to callers, including the catch blocks that log errors.
        /// </summary>
        public static void ScriviSuFile(string message)
        {
            try
            {
                lock (lockLog)
                {
                    File.AppendAllText(percorsoSalva + "ServiceEsri.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        public static string getValidFile(string name)
        {
            // Each invalid character becomes an underscore, so a/b:c.xlsx becomes a_b_c.xlsx;
            // Union drops duplicates between the two sets.
            foreach (char c in Path.GetInvalidFileNameChars().Union("\\/:*?\"<>|"))
                name = name.Replace(c, '_');
            return name;
        }

        public static string saveFile(byte[] contenuto, string name)
        {
            // The 32-hex-digit GUID prefix keeps two saves with the same name apart. The returned
            // name is already valid, so getFile leaves it unchanged.
            string nomeFile = Guid.NewGuid().ToString("N") + "_" + getValidFile(name);
            File.WriteAllBytes(percorsoSalva + nomeFile, contenuto);
            return nomeFile;
        }

        public static byte[] getFile(string nomeFile)
        {
            return File.ReadAllBytes(percorsoSalva + getValidFile(nomeFile));
        }

        /// <summary>
        /// Each FilesToZip becomes one entry named by its URL-decoded fileName. A null files list
        /// throws.
        /// </summary>
        public static byte[] archive(ServiceFile.filesArrived filesArrived)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipOutputStream zip = new ZipOutputStream(ms))
                {
                    foreach (ServiceFile.FilesToZip file in filesArrived.files)
                    {
                        // Generated bytes win; otherwise content is URL-decoded and UTF-8 encoded,
                        // and a null content gives an empty entry.
                        byte[] contenuto = file.contenutoByte ?? Encoding.UTF8.GetBytes(HttpUtility.UrlDecode(file.content ?? ""));
                        zip.PutNextEntry(new ZipEntry(HttpUtility.UrlDecode(file.fileName)) { DateTime = DateTime.Now, Size = contenuto.Length });
                        zip.Write(contenuto, 0, contenuto.Length);
                        zip.CloseEntry();
                    }
                }
                // ToArray runs after the zip stream is disposed, so the zip's closing records are
                // already in ms; ToArray still works on a closed MemoryStream.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Rows map by list position to sheet rows 1, 2 and so on, and cells map by their address.
        /// On any exception the error is logged and stored in gestioneErrori, and ftz is returned
        /// with contenutoByte null.
        /// </summary>
        public static ServiceFile.FilesToZip CreateSheetFromDati(ServiceFile.excelFile objData, string nameFile, bool isCSV, string nomeFile)
        {
            ServiceFile.FilesToZip ftz = new ServiceFile.FilesToZip();
            ftz.fileName = nameFile;
            try
            {
                ExcelPackage package = new ExcelPackage();
                ftz.excelP = package;
                foreach (ServiceFile.singleSheet sheet in objData.tab)
                {
                    // EPPlus throws on a duplicate worksheet name, which lands in the catch below.
                    ExcelWorksheet ws = package.Workbook.Worksheets.Add(sheet.tabName);
                    List<ServiceFile.singleRow> rows = sheet.rows ?? new List<ServiceFile.singleRow>();
                    for (int i = 0; i < rows.Count; i++)
                    {
                        ServiceFile.singleRow row = rows[i];
                        applicaStile(ws.Row(i + 1).Style, row.myStyle);
                        foreach (ServiceFile.singleCell cell in row.cells ?? new List<ServiceFile.singleCell>())
                        {
                            // IsValidCellAddress accepts a single cell only; ranges go through
                            // IsValidAddress below.
                            if (!ExcelCellBase.IsValidCellAddress(cell.index))
                                throw new ArgumentException("Indice non valido-->" + cell.index);
                            // Values are stored as strings, so numbers arrive in the workbook as
                            // text.
                            ws.Cells[cell.index].Value = cell.value;
                            applicaStile(ws.Cells[cell.index].Style, cell.myStyle);
                        }
                        foreach (ServiceFile.singleCell range in row.rangeCells ?? new List<ServiceFile.singleCell>())
                        {
                            if (!ExcelCellBase.IsValidAddress(range.index))
                                throw new ArgumentException("Indice non valido-->" + range.index);
                            ExcelRange celle = ws.Cells[range.index];
                            celle.Merge = true;
                            // A merged range shows the value of its top-left cell, so for A1:C1
                            // the value goes into A1.
                            ws.Cells[celle.Start.Row, celle.Start.Column].Value = range.value;
                            applicaStile(celle.Style, range.myStyle);
                        }
                    }
                }
                // Only the worksheet at index 1 becomes CSV; any other tabs are not written.
                if (isCSV)
                    ftz.contenutoByte = ExcelFunction.Process(package.Workbook.Worksheets[1], nomeFile);
                else
                    ftz.contenutoByte = package.GetAsByteArray();
            }
            catch (Exception err)
            {
                ScriviSuFile("Errore=" + err.Message + "-->" + err.StackTrace);
                gestioneErrori.isError = true;
                gestioneErrori.errMessage = err.Message;
                gestioneErrori.errNumber = "na";
            }
            return ftz;
        }

        /// <summary>
        /// Applied to rows first and then to cells, so cell settings override row settings. A bad
        /// size, style name or color throws into the caller's catch.
        /// </summary>
        private static void applicaStile(ExcelStyle style, ServiceFile.styleExcel myStyle)
        {
            if (myStyle == null)
                return;
            if (!string.IsNullOrEmpty(myStyle.FontName))
                style.Font.Name = myStyle.FontName;
            if (!string.IsNullOrEmpty(myStyle.FontSize))
                style.Font.Size = float.Parse(myStyle.FontSize, System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(myStyle.FontStyle))
            {
                // Names are case-insensitive, and a comma list combines them; all three font flags
                // are set, so a style lacking Bold clears bold inherited from the row.
                ServiceFile.FontStyleE fontStyle = (ServiceFile.FontStyleE)Enum.Parse(typeof(ServiceFile.FontStyleE), myStyle.FontStyle, true);
                style.Font.Bold = fontStyle.HasFlag(ServiceFile.FontStyleE.Bold);
                style.Font.Italic = fontStyle.HasFlag(ServiceFile.FontStyleE.Italic);
                style.Font.UnderLine = fontStyle.HasFlag(ServiceFile.FontStyleE.Underline);
            }
            if (!string.IsNullOrEmpty(myStyle.FontColor))
                style.Font.Color.SetColor(colore(myStyle.FontColor));
            if (!string.IsNullOrEmpty(myStyle.FillPatternType))
                style.Fill.PatternType = (ExcelFillStyle)Enum.Parse(typeof(ServiceFile.FillPatternType), myStyle.FillPatternType, true);
            if (!string.IsNullOrEmpty(myStyle.BackgroundColor))
                style.Fill.BackgroundColor.SetColor(colore(myStyle.BackgroundColor));
            if (!string.IsNullOrEmpty(myStyle.HorizontalAlignment))
                style.HorizontalAlignment = (OfficeOpenXml.Style.ExcelHorizontalAlignment)Enum.Parse(typeof(ServiceFile.ExcelHorizontalAlignment), myStyle.HorizontalAlignment, true);
        }

        private static System.Drawing.Color colore(string rgb)
        {
            // Only # followed by six hex digits passes: #FF0000 does, while red or #F00 throw.
            if (!System.Text.RegularExpressions.Regex.IsMatch(rgb, "^#[0-9A-Fa-f]{6}$"))
                throw new FormatException("Colore non valido-->" + rgb);
            return System.Drawing.ColorTranslator.FromHtml(rgb);
        }

        /// <summary>
        /// Calls the SOE operation at jsonInput.url, with a token from the portal of its server
        /// entry, and answers the request with the JSON that came back.
        /// </summary>
        public static void callQuery()
        {
            // With parameters null this is just &f=json.
            string parametri = jsonInput.parameters + "&f=json";
            // A url with no configured entry gives null, and the query is then sent without a
            // token.
            dominio server = ConfigClass.GetConfig().server[jsonInput.url];
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                client.Encoding = Encoding.UTF8;
                if (server != null && !string.IsNullOrEmpty(server.Portal))
                {
                    System.Collections.Specialized.NameValueCollection account = new System.Collections.Specialized.NameValueCollection();
                    account.Add("username", ConfigurationManager.AppSettings["username"]);
                    account.Add("password", ConfigurationManager.AppSettings["password"]);
                    account.Add("f", "json");
                    // Credentials from appSettings are posted as a form to the portal's
                    // generateToken path; the JSON reply must hold a token field.
                    string risposta = Encoding.UTF8.GetString(client.UploadValues(server.Portal + "/sharing/rest/generateToken", account));
                    string token = (string)Newtonsoft.Json.Linq.JObject.Parse(risposta)["token"];
                    if (string.IsNullOrEmpty(token))
                        throw new Exception("generateToken-->" + risposta);
                    // The token is URL-encoded because it is appended to the form body in
                    // parametri.
                    parametri += "&token=" + HttpUtility.UrlEncode(token);
                }
                // Set after the token call so the query body in parametri is sent as a form.
                client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                string json = client.UploadString(jsonInput.url, parametri);

                // The reply is written before the request is completed and the callback runs,
                // since the response is done once the callback fires.
                ServiceFile.mioContext.Response.ContentType = "application/json; charset=utf-8";
                ServiceFile.mioContext.Response.Write(json);
            }
            ServiceFile.mioContext.ApplicationInstance.CompleteRequest();
            ServiceFile.miocompleted = true;
            ServiceFile.miocallback((IAsyncResult)ServiceFile.asynchMio);
        }
    }
}
