/*
 * Drives the running service over HTTP through the shared ServiceFixture, posting form fields to
 * each operation and checking the bodies, headers and zip or xlsx contents that come back. Report
 * is one jData document that several tests reuse, changing a single value in it with string
 * Replace to reach the CSV, zip, direct-download and error cases. Entry, Entries and Body extract
 * the parts of a response that the assertions compare. The query tests read the SOE URL from the
 * service's web.config, so that requests go to the operation listed there for token generation.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace ServiceEsri.Tests
{
    /// <summary>
    /// Every class in the "service" collection shares one ServiceFixture, so the service is started
    /// once, and xUnit does not run these tests in parallel with each other.
    /// </summary>
    [Collection("service")]
    public class OperationTests
    {
        private readonly ServiceFixture s;
        public OperationTests(ServiceFixture fixture) { s = fixture; }

        /// <summary>
        /// Row 1 takes the italic row-level myStyle, B2 carries its own bold red-on-green style,
        /// and A3:C3 is the range the merge assertions look for. Tests derive their variants by
        /// replacing 'isCSV', 'directDownload', 'nameZip', 'Bold', '#FF0000', 'A3:C3' or
        /// report.xlsx in this text, so each of those substrings must stay unique.
        /// </summary>
        private const string Report = "{'files':[{'nameFile':'report.xlsx','objData':{'tab':[{'tabName':'Foglio1','rows':["
            + "{'myStyle':{'FontStyle':'Italic'},'cells':[{'index':'A1','value':'Nome'},{'index':'B2','value':'Valore','myStyle':{'FontStyle':'Bold','FontColor':'#FF0000','FillPatternType':'solid','BackgroundColor':'#00FF00'}}]},"
            + "{'rangeCells':[{'index':'A3:C3','value':'Totale'}]}]}]}}],'isCSV':false,'directDownload':'0','nameZip':''}";

        /// <summary>
        /// Reads one entry of a zip, such as a part of an xlsx, as text. GetEntry returns null for
        /// a missing name, so a wrong path throws on Open instead of failing an assertion.
        /// </summary>
        private static string Entry(byte[] zip, string name)
        {
            using var archive = new ZipArchive(new MemoryStream(zip));
            using var reader = new StreamReader(archive.GetEntry(name).Open());
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Lists the entries in archive order as "name=content", so a whole zip can be compared
        /// with one expected array.
        /// </summary>
        private static string[] Entries(byte[] zip) =>
            new ZipArchive(new MemoryStream(zip)).Entries.Select(e => e.FullName + "=" + new StreamReader(e.Open()).ReadToEnd()).ToArray();

        /// <summary>
        /// Without Singleline, . does not cross newlines, so this takes text from the first
        /// &lt;body&gt; to the last &lt;/body&gt; on a single line. It gives "" both for an empty
        /// body and when nothing matches.
        /// </summary>
        private static string Body(string page) => Regex.Match(page, "<body>(.*)</body>").Groups[1].Value;

        [Fact]
        public void NoOperationGivesTheUsageAndAnUnknownOneIsInvalid()
        {
            // The same "Possible values" prefix is what ServiceFixture polls for to detect that
            // the service is up.
            Assert.StartsWith("Possible values for operation: download", s.Client.GetStringAsync(s.Url).Result);
            Assert.StartsWith("Invalid operation!", s.PostText("operation", "nessuna"));
        }

        [Fact]
        public void EveryOperationCompletesFiftyTimesInARow()
        {
            // 4 queries × 50 gives 200 requests, covering no operation, an unknown operation and a
            // decrypt of text that is not a cipher; each must still answer 200.
            foreach (var query in new[] { "", "?operation=random", "?operation=nessuna", "?operation=decrypt&valore=x" })
                for (int i = 0; i < 50; i++)
                    Assert.Equal(200, (int)s.Client.GetAsync(s.Url + query).Result.StatusCode);
        }

        [Fact]
        public void DownloadSendsTheDecodedContentWithItsLength()
        {
            // The service percent-decodes fileContent, so "hello%20there%21" becomes "hello
            // there!", 12 bytes. It percent-encodes the file name in the header, so "a b.txt"
            // becomes "a%20b.txt".
            var risposta = s.Post("operation", "download", "fileName", "a b.txt", "fileContent", "hello%20there%21");
            Assert.Equal("hello there!", risposta.Content.ReadAsStringAsync().Result);
            Assert.Equal(12, risposta.Content.Headers.ContentLength);
            Assert.Equal("attachment; filename=\"a%20b.txt\"", risposta.Content.Headers.GetValues("content-disposition").Single());

            // The jsonObject form gives the same plain download for a single elencoFiles entry,
            // with its content decoded.
            Assert.Equal("ciao mondo", s.PostText("operation", "download",
                "jsonObject", "{'elencoFiles':[{'fileName':'a.txt','content':'ciao%20mondo'}]}"));
        }

        [Fact]
        public void DownloadWithForceZipZipsEveryFile()
        {
            // With forceZIP=1, each elencoFiles entry becomes a zip entry in list order. Both name
            // and content are decoded, so "a%20b.txt" becomes "a b.txt" and "uno%21" becomes
            // "uno!".
            var daJson = s.Post("operation", "download", "forceZIP", "1",
                "jsonObject", "{'fileZipName':'x.zip','elencoFiles':[{'fileName':'a%20b.txt','content':'uno%21'},{'fileName':'c.txt','content':'due'}]}");
            Assert.Equal(new[] { "a b.txt=uno!", "c.txt=due" }, Entries(daJson.Content.ReadAsByteArrayAsync().Result));

            // In the field form, numeroTotale=2 pairs fileNameSingle_0 with fileContent_0 and
            // fileNameSingle_1 with fileContent_1, and fileName names the zip in the header.
            var daNumero = s.Post("operation", "download", "forceZIP", "1", "numeroTotale", "2", "fileName", "tot.zip",
                "fileNameSingle_0", "uno.txt", "fileContent_0", "primo", "fileNameSingle_1", "due.txt", "fileContent_1", "secondo");
            Assert.Equal("attachment; filename=\"tot.zip\"", daNumero.Content.Headers.GetValues("content-disposition").Single());
            Assert.Equal(new[] { "uno.txt=primo", "due.txt=secondo" }, Entries(daNumero.Content.ReadAsByteArrayAsync().Result));
        }

        /// <summary>
        /// campi holds alternating names and values. A fixed file part, dati.txt, is always
        /// appended in field fd-file; its quotes and newline are what the callback assertions
        /// expect to see escaped.
        /// </summary>
        private string Upload(params string[] campi)
        {
            var form = new MultipartFormDataContent();
            for (int i = 0; i < campi.Length; i += 2)
                form.Add(new StringContent(campi[i + 1]), campi[i]);
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("riga \"uno\"\n")), "fd-file", "dati.txt");
            return s.Client.PostAsync(s.Url, form).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void UploadEchoesTheFile()
        {
            // Without fd-callback the file comes back unchanged, followed by a blank line and a
            // note naming upload_option.
            Assert.Equal("riga \"uno\"\n\nReceived upload_option with value x", Upload("operation", "upload", "upload_option", "x"));
            // A plain callback name wraps the content and the file name as JavaScript string
            // arguments of window.top.fatto, with quotes escaped as \" and the newline as \n.
            Assert.Contains("window.top.fatto(\"riga \\\"uno\\\"\\n\", \"dati.txt\")", Upload("operation", "upload", "fd-callback", "fatto"));
            // A name containing parentheses, "fatto()", gets no wrapper, and only the bare content
            // comes back.
            Assert.Equal("riga \"uno\"\n", Upload("operation", "upload", "fd-callback", "fatto()"));
        }

        [Fact]
        public void UploadEchoesARawBody()
        {
            // A raw octet-stream body with an X-File-Name header is treated as the upload.
            var raw = new ByteArrayContent(Encoding.UTF8.GetBytes("contenuto grezzo"));
            raw.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            raw.Headers.Add("X-File-Name", "grezzo.txt");
            Assert.Equal("contenuto grezzo", s.Client.PostAsync(s.Url + "?operation=upload", raw).Result.Content.ReadAsStringAsync().Result);
            // The old header is removed first, because Add would append a second X-File-Name
            // value. The new name is percent-decoded before it is escaped, so
            // "grezzo%20%22uno%22.txt" becomes grezzo \"uno\".txt.
            raw.Headers.Remove("X-File-Name");
            raw.Headers.Add("X-File-Name", "grezzo%20%22uno%22.txt");
            Assert.Contains("window.top.fatto(\"contenuto grezzo\", \"grezzo \\\"uno\\\".txt\")",
                s.Client.PostAsync(s.Url + "?operation=upload&fd-callback=fatto", raw).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void EncThenDecryptGiveTheTextBack()
        {
            // The cipher text is taken from the page body and posted back to decrypt, and "è"
            // checks that non-ASCII text survives the round trip. Text that was never encrypted
            // decrypts to an empty body.
            var cifrato = Body(s.PostText("operation", "enc", "valore", "testo è segreto"));
            Assert.NotEqual("", cifrato);
            Assert.Equal("testo è segreto", Body(s.PostText("operation", "decrypt", "valore", cifrato)));
            Assert.Equal("", Body(s.PostText("operation", "decrypt", "valore", "non cifrato")));
        }

        [Fact]
        public void RandomGivesTwentyCharacters()
        {
            Assert.Matches("^[A-Za-z0-9]{20}$", Body(s.PostText("operation", "random")));
        }

        [Fact]
        public void ExcelFromDataGivesTheSheet()
        {
            // nameFile becomes the attachment name. Row 1 gets style index 1 from its row-level
            // italic style.
            var risposta = s.Post("operation", "excelfromdata", "jData", Report);
            Assert.Equal("report.xlsx", risposta.Content.Headers.ContentDisposition.FileName);
            var xlsx = risposta.Content.ReadAsByteArrayAsync().Result;
            Assert.Contains("<mergeCell ref=\"A3:C3\" />", Entry(xlsx, "xl/worksheets/sheet1.xml"));
            Assert.Contains("<row r=\"1\" s=\"1\"", Entry(xlsx, "xl/worksheets/sheet1.xml"));
            // Shared strings appear in order of first use: A1, then B2, then the range value.
            Assert.Equal(new[] { "Nome", "Valore", "Totale" },
                XDocument.Parse(Entry(xlsx, "xl/sharedStrings.xml")).Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
            var stili = Entry(xlsx, "xl/styles.xml");
            // Colours gain an FF alpha prefix: "#FF0000" is written as FFFF0000, and "#00FF00" as
            // the fill's fgColor FF00FF00.
            Assert.Contains("<font><i /><sz val=\"11\" />", stili);
            Assert.Contains("<font><b /><sz val=\"11\" /><color rgb=\"FFFF0000\"", stili);
            Assert.Contains("<patternFill patternType=\"solid\"><fgColor rgb=\"FF00FF00\"", stili);

            Assert.Equal("\"Città\";\"\"\n\"\";\"Valore\"\n\"Totale\";\"\"", s.PostText("operation", "excelfromdata",
                "jData", Report.Replace("'isCSV':false", "'isCSV':true").Replace("Nome", "Città")).Replace("\r", ""));

            // A non-empty nameZip wraps the workbook in archivio.zip as its only entry.
            var zip = s.Post("operation", "excelfromdata", "jData", Report.Replace("'nameZip':''", "'nameZip':'archivio'"));
            Assert.Equal("archivio.zip", zip.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("report.xlsx", new ZipArchive(zip.Content.ReadAsStream()).Entries.Single().FullName);
        }

        [Fact]
        public void ExcelFromDataSavesTheFileForGetFile()
        {
            // directDownload '1' saves the workbook and answers a page whose JSON has isError
            // false and a saved name ending in report.xlsx. getfile then serves that file as
            // rename plus .xlsx, byte for byte equal to the copy in web/App_Data/files.
            var pagina = s.PostText("operation", "excelfromdata", "jData", Report.Replace("'directDownload':'0'", "'directDownload':'1'"));
            var nomeFile = Regex.Match(pagina, "\"isError\":false,.*\"nomeFile\":\"([^\"]+report.xlsx)\"").Groups[1].Value;
            var file = s.Client.GetAsync(s.Url + "?operation=getfile&rename=finale&nomeFile=" + nomeFile).Result;
            Assert.Equal("finale.xlsx", file.Content.Headers.ContentDisposition.FileName);
            Assert.Equal(File.ReadAllBytes(Path.Combine(ServiceFixture.Root, "web/App_Data/files", nomeFile)), file.Content.ReadAsByteArrayAsync().Result);
            Assert.Contains("<mergeCell ref=\"A3:C3\" />", Entry(file.Content.ReadAsByteArrayAsync().Result, "xl/worksheets/sheet1.xml"));
        }

        [Theory]
        [InlineData("'Bold'", "'Grassetto'", "Requested value 'Grassetto' was not found.")]
        [InlineData("'#FF0000'", "'rosso'", "Colore non valido-->rosso")]
        [InlineData("'A3:C3'", "'A3:'", "Indice non valido-->A3:")]
        public void ExcelFromDataAnswersTheErrorPageOnAFault(string valore, string sbagliato, string messaggio)
        {
            // Each case swaps one valid value for a bad one. An unknown font style yields the enum
            // parse message, while a bad colour and a half-finished range yield the service's own
            // messages, all inside the returnError JSON of the error page.
            var pagina = s.PostText("operation", "excelfromdata", "jData", Report.Replace(valore, sbagliato));
            Assert.Matches("window.returnError = function \\(\\) {return {\"isError\":true,\"errMessage\":\"" + Regex.Escape(messaggio), pagina);
        }

        [Fact]
        public void NullJDataIsAnsweredAndCompleted()
        {
            // jData "null" deserializes to null. excelfromdata reports this as an error, and query
            // must still complete with 200.
            Assert.Contains("{\"isError\":true,\"errMessage\":\"Serializzazione non riuscita-->null\"", s.PostText("operation", "excelfromdata", "jData", "null"));
            Assert.Equal(200, (int)s.Post("operation", "query", "jData", "null").StatusCode);
        }

        /// <summary>
        /// Takes the url attribute of the first add element under generateToken in web.config.
        /// </summary>
        private static string SoeUrl() => XDocument.Load(Path.Combine(ServiceFixture.Root, "web/web.config"))
            .Descendants("generateToken").Descendants("add").First().Attribute("url").Value;

        [Fact]
        public void QueryAnswersWithTheSoeJsonThroughAToken()
        {
            // The parameters string is split into decoded fields, so COD%3D12 becomes COD=12, and
            // the service adds f=json. The answer is the SOE's JSON of the parameters it received,
            // with no token field in it.
            var json = s.PostText("operation", "query", "jData", "{'url':'" + SoeUrl() + "','parameters':'where=COD%3D12&outFields=*'}");
            Assert.Equal("{\"where\":\"COD=12\",\"outFields\":\"*\",\"f\":\"json\"}", json);
        }

        [Fact]
        public void ConcurrentQueriesAndSheetsEachGetTheirOwnAnswer()
        {
            // Sixteen requests run in parallel. Even i sends a query with n=i. Odd i builds
            // r{i}.xlsx with direct download, and i%4==1 (1, 5, 9, 13) uses a bad colour.
            // AsOrdered keeps the results in i order, so risposte[i-1] belongs to request i.
            var risposte = Enumerable.Range(1, 16).AsParallel().AsOrdered().WithDegreeOfParallelism(16).Select(i => i % 2 == 0
                ? s.PostText("operation", "query", "jData", "{'url':'" + SoeUrl() + "','parameters':'n=" + i + "'}")
                : s.PostText("operation", "excelfromdata", "jData", Report.Replace("'#FF0000'", i % 4 == 1 ? "'rosso'" : "'#FF0000'")
                    .Replace("report.xlsx", "r" + i + ".xlsx").Replace("'directDownload':'0'", "'directDownload':'1'"))).ToArray();
            // Each answer must match its own request: the echoed n, the colour error, or a saved
            // name ending in _r{i}.xlsx. A mismatch would show one request receiving another's
            // answer.
            for (int i = 1; i <= 16; i++)
                Assert.Matches(i % 2 == 0 ? "^{\"n\":\"" + i + "\"," : i % 4 == 1 ? "\"isError\":true,\"errMessage\":\"Colore non valido" : "\"isError\":false,.*_r" + i + ".xlsx\"", risposte[i - 1]);
        }

        [Fact]
        public void QueryToAUrlWithNoServerEntryGoesWithoutAToken()
        {
            // Changing QuerySoe to AltraSoe gives a URL with no configured token entry, so the
            // request is sent without a token and the SOE's 499 "Token Required" error comes back.
            var json = s.PostText("operation", "query", "jData", "{'url':'" + SoeUrl().Replace("QuerySoe", "AltraSoe") + "','parameters':'a=1'}");
            Assert.Contains("\"message\":\"Token Required\"", json);
        }
    }
}
