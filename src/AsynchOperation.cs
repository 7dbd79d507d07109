/*
 * Serves one HTTP request through the IAsyncResult pattern. The constructor stores the callback,
 * context and state, and StartAsyncWork then runs the whole job on the calling thread before
 * returning. StartAsyncTask builds a name/value collection from the request, merging a hand-parsed
 * POST body with Request.Params, and dispatches on its "operation" value. The branches download or
 * zip posted content, return stored files, echo uploads, encrypt or decrypt values, build
 * spreadsheets or run queries. Most branches end by calling CompleteRequest, setting _completed
 * and invoking _callback, but the success paths of excelfromdata and query do not signal through
 * this instance. CallSoe.gestioneErrori and CallSoe.jsonInput are static and are reset or
 * overwritten on each request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace ServiceEsri
{


    /// <summary>
    /// Async result for one request. AsyncWaitHandle returns null, so a caller learns of completion
    /// only through the callback or by polling IsCompleted. CompletedSynchronously always reports
    /// false.
    /// </summary>
    internal class AsynchOperation : IAsyncResult
    {
        /// <summary>
        /// Key passed to Crypto.Encrypt and Crypto.Decrypt by the enc and decrypt operations. Every
        /// request shares it.
        /// </summary>
        private const string chiave = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Set to true just before _callback runs, so IsCompleted becomes true only after the
        /// response is written and CompleteRequest is called.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// Caller state, returned unchanged through AsyncState.
        /// </summary>
        private Object _state;
        /// <summary>
        /// Invoked with this instance as the IAsyncResult when a branch finishes.
        /// </summary>
        private AsyncCallback _callback;
        /// <summary>
        /// Request and response that every branch reads from and writes to.
        /// </summary>
        private HttpContext _context;

        bool IAsyncResult.IsCompleted { get { return _completed; } }
        /// <summary>
        /// No wait handle is ever created, so code that blocks on AsyncWaitHandle would get null.
        /// </summary>
        WaitHandle IAsyncResult.AsyncWaitHandle { get { return null; } }
        Object IAsyncResult.AsyncState { get { return _state; } }
        Boolean IAsyncResult.CompletedSynchronously { get { return false; } }

        public AsynchOperation(AsyncCallback callback, HttpContext context,
            Object state)
        {
            _callback = callback;
            _context = context;
            _state = state;
            _completed = false;
        }

        public void StartAsyncWork()
        {
            // on the request thread: Mono's HttpApplication loses a callback that a worker thread
            // calls while BeginProcessRequest is returning, and the request then never completes
            StartAsyncTask(null);
        }

        /// <summary>
        /// Does the full request before returning: collects parameters, dispatches on operation,
        /// writes the response and signals completion.
        /// </summary>
        private void StartAsyncTask(Object workItemState)
        {
            // Installs the certificate-validation callback for outgoing HTTPS calls before any
            // branch reaches CallSoe. The setting is process-wide, so each request reassigns the
            // same rule.
            InitiateSSLTrust();

        
                // Collection that every branch reads its arguments from. For POST it is a fresh
                // collection; otherwise it is Request.Params itself.
                System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
                if (_context.Request.HttpMethod.ToUpper() == "POST")
                {
                    CallSoe.ScriviSuFile("Caso POST");

                    // Reads the raw body as text so the url-encoded pairs can be parsed by hand.
                    // The reader is left undisposed, because disposing it would close
                    // Request.InputStream, which is read again later.
                    System.IO.StreamReader stream = new System.IO.StreamReader(_context.Request.InputStream);
                    string text = stream.ReadToEnd();
                    // Rewinds the input stream so later readers, such as Request.Files or the
                    // upload branch's raw read, start at the beginning of the body.
                    _context.Request.InputStream.Position = 0;

                    // Splits on "&" only. An empty body gives a single empty entry, which the pair
                    // parsing below skips.
                    string[] formVariables = text.Split(new string[] { "&" }, StringSplitOptions.None);

                    for (int i = 0; i < formVariables.Length; i++)
                    {
                        // Only the text between the first and second "=" is kept as the value, so
                        // "x=a=b" stores "a". An entry without "=" throws IndexOutOfRangeException
                        // on formSingleVar[1] and is skipped by the empty catch. Values are
                        // URL-decoded ("a%20b" becomes "a b"); keys are not.
                        string[] formSingleVar = formVariables[i].Split(new string[] { "=" }, StringSplitOptions.None);
                        try
                        {
                            nvc.Add(formSingleVar[0], HttpUtility.UrlDecode(formSingleVar[1]));

                            CallSoe.ScriviSuFile("nvc[" + formSingleVar[0] + "] = " + HttpUtility.UrlDecode(formSingleVar[1]));
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Adds each Request.Params key (query string, form, cookies, server variables)
                    // that the body did not already supply, so body values win over same-named
                    // query-string values.
                    foreach (string key in _context.Request.Params.AllKeys)
                    {
                        string[] vals = _context.Request.Params.GetValues(key);
                        foreach (string val in vals)
                        {
                            // A key is added with its first value, so its later values are
                            // dropped: a query string "k=1&k=2" leaves nvc["k"] as "1".
                            if (!nvc.AllKeys.Contains(key)) { nvc.Add(key, val); }
                        }
                    }
                }
                else
                {
                    // GET and other methods use Request.Params directly, with no body parsing.
                    nvc = _context.Request.Params;
                }

                // Get the operation variable
                string operation = nvc["operation"];
                CallSoe.ScriviSuFile("operation= " + operation);

                bool forceZip = false;
                // A missing or empty operation gets a plain-text hint and completes at once.
                if (string.IsNullOrEmpty(operation))
                {
                    _context.Response.AddHeader("Content-Type", "text/plain");
                    _context.Response.Write("Possible values for operation: download, downloadZip, upload");

                    // CompleteRequest skips the remaining pipeline events; then _completed and
                    // _callback report the end to the async caller. Most branches below close with
                    // the same three steps.
                    _context.ApplicationInstance.CompleteRequest();

                    _completed = true;
                    _callback(this);
                }


                else
                {
                    _context.Response.AddHeader("Content-Type", "text/plain");
                    //if operation is equal to download, we try to download a file by its original name
                    //http://localhost:2238/ServiceUPLOAD_DOWNLOAD/handlerFile.ashx?operation=download&forceZIP=0&fileName=pqr.pdf&fileContent=GDSD+AGAA+GASH=

                    switch (operation.ToLower())
                    {
                        // The operation is compared lower-cased, so "Download" and "DOWNLOAD" also
                        // land here.
                        case "download":
                            try
                            {

                                // Only the exact string "1" forces zipping; "true" or "0" leave
                                // forceZip false.
                                if (!string.IsNullOrEmpty(nvc["forceZIP"]))
                                {
                                    if (nvc["forceZIP"].Equals("1"))
                                        forceZip = true;

                                }
                                // devo controllare se devo forzare l'archiviazione in formato ZIP (via parametro)
                                if (forceZip)
                                {
                                    _context.Response.AddHeader("Cache-Control", "max-age=0");
                                    // Before returning the zipped bytes, getData also sets the
                                    // content-disposition header with the archive name.
                                    _context.Response.BinaryWrite(getData(nvc));
                                }
                                else
                                {
                                    // A jsonObject parameter takes precedence over the
                                    // fileName/fileContent pair. Only its first file is sent, and
                                    // an empty files list writes no body.
                                    if (!string.IsNullOrEmpty(nvc["jsonObject"]))
                                    {
                                        ServiceFile.filesArrived tmpJsonFile = Newtonsoft.Json.JsonConvert.DeserializeObject<ServiceFile.filesArrived>(nvc["jsonObject"]);
                                        if (tmpJsonFile.files.Count >= 1)
                                        {
                                            _context.Response.AppendHeader("content-disposition", "attachment; filename=\"" + tmpJsonFile.files.ElementAt(0).fileName + "\"");
                                            string fileContent = tmpJsonFile.files.ElementAt(0).content;
                                            _context.Response.AddHeader("Cache-Control", "max-age=0");
                                            _context.Response.Write(_context.Server.UrlDecode(fileContent));
                                        }
                                    }
                                    else
                                    {
                                        // Spaces in the name become "%20" inside the quoted
                                        // filename, so "my file.txt" is offered as
                                        // "my%20file.txt". A missing fileName throws
                                        // NullReferenceException, which the catch below turns into
                                        // an error message.
                                        string attachmentName = nvc["fileName"].Replace(" ", "%20");
                                        _context.Response.AppendHeader("content-disposition", "attachment; filename=\"" + attachmentName + "\"");
                                        string fileContent = nvc["fileContent"];
                                        // Content-Length is the byte count of the decoded text in
                                        // the response encoding, matching what Write emits. For
                                        // example, "caf%C3%A9" decodes to "café", which is 5 bytes
                                        // under UTF-8.
                                        _context.Response.AddHeader("Content-Length", _context.Response.ContentEncoding.GetByteCount(_context.Server.UrlDecode(fileContent)).ToString());
                                        _context.Response.AddHeader("Cache-Control", "max-age=0");
                                        _context.Response.Write(_context.Server.UrlDecode(fileContent));
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // Any failure in this branch, including bad JSON or a missing
                                // parameter, is logged and echoed as text after whatever headers
                                // were already added. The request still completes normally below.
                                CallSoe.ScriviSuFile(exc.Message);
                                _context.Response.Write("Invalid operation!\n");
                                _context.Response.Write(exc.Message);
                            }
                            _context.ApplicationInstance.CompleteRequest();

                            _completed = true;
                            _callback(this);
                            break;

                        case "getfile":

                            // nomeFile names the stored file; fileName is only the download name
                            // offered to the client.
                            String fileName = nvc["nomeFile"];
                            try
                            {

                                // A missing rename parameter makes Equals throw
                                // NullReferenceException. The empty catch absorbs it and nomeFile
                                // stays the download name.
                                if (!nvc["rename"].Equals(""))
                                {

                                    // The extension starts at the first dot, so nomeFile "a.b.zip"
                                    // with rename "x" gives "x.b.zip". A name without a dot makes
                                    // Substring(-1) throw, and the original name is kept.
                                    string ext = fileName.Substring(fileName.IndexOf("."));
                                    fileName = nvc["rename"] + ext;


                                }
                            }
                            catch (Exception x)
                            {


                            }

                            _context.Response.ContentType = "application/zip";
                            _context.Response.AddHeader("content-disposition", "attachment;  filename=" + fileName);
                            // The bytes always come from the original nomeFile; rename changes
                            // only the header.
                            _context.Response.BinaryWrite(CallSoe.getFile(nvc["nomeFile"]));
                            _context.ApplicationInstance.CompleteRequest();

                            _completed = true;
                            _callback(this);

                            break;
                        //if operation is upload
                        case "upload":
                            // fd-callback names a client JavaScript function to call with the
                            // result. It is used only if it passes the identifier check further
                            // down.
                            var callback = nvc["fd-callback"];

                            string saveAsName, content;
                            // A multipart field named fd-file takes precedence. Otherwise the
                            // whole raw body is treated as the file, and its name comes from the
                            // X-File-Name header.
                            var file = _context.Request.Files["fd-file"];
                            if (file != null)
                            {
                                //Standard HTTP
                                saveAsName = file.FileName;
                                var fileData = new byte[file.ContentLength];
                                // The bytes are decoded as UTF-8 text, so invalid UTF-8 sequences
                                // become replacement characters in the echoed content.
                                file.InputStream.Read(fileData, 0, file.ContentLength);
                                content = Encoding.UTF8.GetString(fileData);
                            }
                            else
                            {
                                //Flash or HTML5
                                saveAsName = _context.Server.UrlDecode(_context.Request.Headers["X-File-Name"]);
                                // Relies on the Position reset after the POST parse, because the
                                // body was already read once to build nvc.
                                var fileData = new byte[_context.Request.InputStream.Length];
                                _context.Request.InputStream.Read(fileData, 0, (int)_context.Request.InputStream.Length);
                                content = Encoding.UTF8.GetString(fileData);
                            }
                            // Define content that will be sent back in respons
                            String contentResponse = String.Format("{0}", content);
                            // Only leading and trailing BOM and zero-width-space characters are
                            // removed; for example, a file saved with a UTF-8 BOM loses that first
                            // character.
                            contentResponse = contentResponse.Trim('\uFEFF', '\u200B');     // unicode BOM and zero width space 

                            // Extra input that can passed to the response by
                            // Setting "upload_option" on the client
                            var op = _context.Request["upload_option"];
                            // upload_option is read through Request's combined lookup, not nvc,
                            // and is appended as an extra line.
                            if (!string.IsNullOrEmpty(op))
                                contentResponse += "\nReceived upload_option with value " + op;
                            // explicit callback set by user (will use onComplete option
                            // if not set, or not a function name)
                            if (!string.IsNullOrEmpty(callback) && System.Text.RegularExpressions.Regex.IsMatch(callback, @"^[\w$]+(\.[\w$]+)*$"))
                            {
                                // Reached only when the callback matches the pattern of dotted
                                // identifiers, such as "app.done" or "$cb". Names with brackets,
                                // quotes or spaces fall through to the plain-text answer.
                                _context.Response.ContentType = "text/html; charset=utf-8";
                                // The encoding escapes quotes, backslashes and control characters
                                // so the content fits inside the double-quoted JavaScript string
                                // built below. The file name is encoded the same way.
                                contentResponse = HttpUtility.JavaScriptStringEncode(contentResponse);

                                // Not html/text mime encoded - See http://code.google.com/p/swfupload/wiki/HTTPUploadHandlers
                                // We need to wrap the response in a script that calls an external
                                // method to avoid security errors relating to tampering with the dom
                                _context.Response.Write("<!DOCTYPE html><html><head></head><body><script type=\"text/javascript\">try{window.top." + callback
                                    + "(\"" + contentResponse + "\", \"" + HttpUtility.JavaScriptStringEncode(saveAsName) + "\")}"
                                    + "catch(e){}</script></body></html>"
                                    );
                            }
                            // We can also just return the output as is for HTML text response
                            else
                            {
                                _context.Response.ContentType = "text/plain; charset=utf-8";
                                _context.Response.Write(contentResponse);
                            }
                            _context.ApplicationInstance.CompleteRequest();

                            _completed = true;
                            _callback(this);
                            break;

                        case "decrypt":
                            // Clear discards the output buffered so far before the HTML page is
                            // set up.
                            _context.Response.Clear();

                            _context.Response.ContentType = "text/html; charset=utf-8";
                            _context.Response.AddHeader("content-disposition", 
                                string.Format("inline"));

                            // Decrypt gets the valore parameter and chiave, and its result becomes
                            // the body text of a minimal HTML page.
                            _context.Response.Output.Write("<!DOCTYPE html><html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\"><body>" +Crypto.Decrypt(nvc["valore"],  chiave) +"</body></html>");

                            _context.ApplicationInstance.CompleteRequest();
                            _completed = true;
                            _callback(this);
                            break;
                        case "random":
                            _context.Response.Clear();

                            _context.Response.ContentType = "text/html; charset=utf-8";
                            _context.Response.AddHeader("content-disposition",
                                string.Format("inline"));
                            
                                                 
                            // Reads no parameters; it returns a fresh 20-character string from
                            // Crypto.RandomString in the same page wrapper.
                            _context.Response.Output.Write("<!DOCTYPE html><html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\"><body>" + Crypto.RandomString(20) + "</body></html>");

                            _context.ApplicationInstance.CompleteRequest();
                            _completed = true;
                            _callback(this);
                            break;
                        case "enc":
                            _context.Response.Clear();

                            _context.Response.ContentType = "text/html; charset=utf-8";
                            _context.Response.AddHeader("content-disposition",
                                string.Format("inline"));

                        

                            // Encrypts valore with the same chiave used by decrypt and wraps the
                            // result the same way.
                            _context.Response.Output.Write("<!DOCTYPE html><html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\"><body>" + Crypto.Encrypt(nvc["valore"],
                               chiave) + "</body></html>");

                            _context.ApplicationInstance.CompleteRequest();
                            _completed = true;
                            _callback(this);
                            break;

                        case "excelfromdata":
                            CallSoe.JsonInput ji = new CallSoe.JsonInput();
                            try
                            {
                                // The raw jData is logged before parsing, so the log keeps even
                                // input that fails to deserialize.
                                CallSoe.ScriviSuFile("JSON-->" + nvc["jData"]);

                                // CRLF pairs are stripped before deserializing, but lone "\n"
                                // characters stay. A missing jData throws NullReferenceException
                                // here and ends in the catch.
                                var chld = nvc["jData"].Replace("\r\n", "");
                                // gestioneErrori is static on CallSoe and persists between
                                // requests, so its four fields are reset before this request can
                                // set them.
                                CallSoe.gestioneErrori.isError = false;
                                CallSoe.gestioneErrori.errMessage = "";
                                CallSoe.gestioneErrori.errNumber = "";                             
                                CallSoe.gestioneErrori.nomeFile = "";

                                // A null result is reported as an error below; malformed JSON
                                // throws instead and is handled by the catch.
                                ji = Newtonsoft.Json.JsonConvert.DeserializeObject<CallSoe.JsonInput>(chld);

                                ServiceFile.FilesToZip ftz = null;
                                if (ji == null)
                                {

                                    CallSoe.gestioneErrori.isError = true;
                                    CallSoe.gestioneErrori.errMessage = "Serializzazione non riuscita-->" + chld;                                    
                                    CallSoe.gestioneErrori.errNumber = "na";
                                    
                              
                                }
                                else
                                {
                                    CallSoe.ScriviSuFile("Serializzazione OK");
                                    // Only files[0] becomes a sheet, and its nameFile is passed
                                    // twice.
                                    ftz = CallSoe.CreateSheetFromDati(ji.files[0].objData,
                                        ji.files[0].nameFile, ji.isCSV, ji.files[0].nameFile);
                                }


                                _context.Response.Clear();

                                // Checked after sheet creation, so the flag reflects both the
                                // parse result and whatever gestioneErrori holds at this point.
                                if (CallSoe.gestioneErrori.isError)
                                {
                                    _context.Response.ContentType = "text/html; charset=utf-8";
                                    _context.Response.AddHeader("content-disposition", "inline");
                                    // The error state is exposed as a window.returnError function
                                    // that returns gestioneErrori serialized as JSON.
                                    _context.Response.Output.Write("<!DOCTYPE html><html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\"><body> <script>"
                                        + "window.returnError = function () {return " + Newtonsoft.Json.JsonConvert.SerializeObject(CallSoe.gestioneErrori) + "; } </script>"
                                        + "</body></html>");
                                }
                                else
                                {
                                    // directDownload "1" stores the result on the server and
                                    // answers with the stored name in gestioneErrori.nomeFile; any
                                    // other value streams the bytes. A missing directDownload
                                    // throws NullReferenceException and ends in the catch.
                                    if (ji.directDownload.Equals("1"))
                                    {
                                        if (ji.nameZip.Equals(""))
                                        {
                                            CallSoe.gestioneErrori.nomeFile = CallSoe.saveFile(ftz.contenutoByte, ftz.fileName);
                                        }
                                        else
                                        {
                                            ServiceFile.filesArrived zipArchive = new ServiceFile.filesArrived();
                                            zipArchive.files = new List<ServiceFile.FilesToZip>();
                                            zipArchive.files.Add(ftz);
                                            zipArchive.fileZipName = ji.nameZip + ".zip";
                                            // With nameZip "report", the single sheet is archived
                                            // as "report.zip" before saving.
                                            CallSoe.gestioneErrori.nomeFile = CallSoe.saveFile(CallSoe.archive(zipArchive), ji.nameZip + ".zip");
                                        }

                                        _context.Response.ContentType = "text/html; charset=utf-8";
                                        _context.Response.AddHeader("content-disposition", "inline");
                                        _context.Response.Output.Write("<!DOCTYPE html><html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\"><body> <script>"
                                            + "window.returnError = function () {return " + Newtonsoft.Json.JsonConvert.SerializeObject(CallSoe.gestioneErrori) + "; } </script>"
                                            + "</body></html>");
                                    }
                                    else
                                    {
                                        if (ji.nameZip.Equals(""))
                                        {
                                            // Without nameZip the sheet bytes go out directly
                                            // under ftz.fileName, still labelled application/zip.
                                            _context.Response.ContentType = "application/zip";
                                            _context.Response.AddHeader("content-disposition",
                                                "attachment;  filename=" + (ji == null ? "null" : ftz.fileName));
                                            _context.Response.BinaryWrite(ftz.contenutoByte);
                                        }
                                        else
                                        {
                                            ServiceFile.filesArrived zipArchive = new ServiceFile.filesArrived();
                                            zipArchive.files = new List<ServiceFile.FilesToZip>();
                                            zipArchive.files.Add(ftz);
                                            zipArchive.fileZipName = ji.nameZip + ".zip";

                                            _context.Response.ContentType = "application/zip";
                                            _context.Response.AddHeader("content-disposition",
                                                "attachment;  filename=" + (ji == null ? "null" : ji.nameZip) + ".zip");
                                            _context.Response.BinaryWrite(CallSoe.archive(zipArchive));
                                        }
                                    }
                                }
                                                                   
                                _context.ApplicationInstance.CompleteRequest();
                                // Completion is signalled through ServiceFile's static
                                // miocompleted and miocallback with ServiceFile.asynchMio, so this
                                // instance's _completed stays false on this path.
                                ServiceFile.miocompleted = true;
                                ServiceFile.miocallback((AsynchOperation)ServiceFile.asynchMio);
                            }
                            catch (Exception exce)
                            {
                                // On any exception the error is stored in gestioneErrori and
                                // logged, and no further output is written here. Completion then
                                // goes through this instance's callback.
                                CallSoe.gestioneErrori.isError = true;
                                CallSoe.gestioneErrori.errMessage = exce.Message + "-->" + exce.StackTrace;
                                CallSoe.ScriviSuFile(exce.Message + "-->" + exce.StackTrace);
                                CallSoe.gestioneErrori.errNumber = "na";


                                _context.ApplicationInstance.CompleteRequest();

                                _completed = true;
                                _callback(this);
                            }
                            break;

                        case "query":
                            CallSoe.JsonInput jiq = new CallSoe.JsonInput();
                            try
                            {
                                CallSoe.ScriviSuFile("JSON-->" + nvc["jData"]);

                                var chld = nvc["jData"].Replace("\r\n", "");
                                CallSoe.gestioneErrori.isError = false;
                                CallSoe.gestioneErrori.errMessage = "";
                                CallSoe.gestioneErrori.errNumber = "";                             
                                CallSoe.gestioneErrori.nomeFile = "";

                                // Same cleanup, reset and null check as excelfromdata.
                                jiq = Newtonsoft.Json.JsonConvert.DeserializeObject<CallSoe.JsonInput>(chld);

                                if (jiq == null)
                                {

                                    CallSoe.gestioneErrori.isError = true;
                                    CallSoe.gestioneErrori.errMessage = "Serializzazione non riuscita-->" + chld;                                   
                                    CallSoe.gestioneErrori.errNumber = "na";

                                    // A parse failure completes at once without writing response
                                    // text.
                                    _context.ApplicationInstance.CompleteRequest();
                                    _completed = true;
                                    _callback(this);
                                }
                                else
                                {
                                    CallSoe.ScriviSuFile("Serializzazione OK");
                                    // The parsed input reaches CallSoe through a static field,
                                    // which concurrent query requests share.
                                    CallSoe.jsonInput = jiq;
                                    // On this path nothing in this class calls CompleteRequest or
                                    // _callback after callQuery.
                                    CallSoe.callQuery();
                                }
                            }
                            catch (Exception exce)
                            {
                                CallSoe.gestioneErrori.isError = true;
                                CallSoe.gestioneErrori.errMessage = exce.Message + "-->" + exce.StackTrace;
                                CallSoe.ScriviSuFile(exce.Message + "-->" + exce.StackTrace);
                                CallSoe.gestioneErrori.errNumber = "na";

                                _context.ApplicationInstance.CompleteRequest();

                                _completed = true;
                                _callback(this);
                            }
                            break;


                        default:
                            // Any other operation clears the output and answers with an error
                            // text.
                            _context.Response.Clear();

                            _context.Response.ContentType = "text/html; charset=utf-8";
                            _context.Response.AddHeader("content-disposition", "inline");
                            _context.Response.Write("Invalid operation!\n");
                            _context.Response.Write("Possible values for operation: infoutente, insegne, gruppi, campagne, settori, prodotti, trackterminaligiorni, tracksettorigiorniterminali, statoterminali");

                            _context.ApplicationInstance.CompleteRequest();
                            _completed = true;
                            _callback(this);
                            break;
                    }

                }

          

        }

        //file to zip to return
        public static byte[] ReadFully(Stream input)
        {
            // Copies the stream in 16 KB chunks until Read returns 0, then returns everything as
            // one array; the stream is left at its end.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }


        //gets the data from the params nvc and returns a single compressed object
        public byte[] getData(System.Collections.Specialized.NameValueCollection nvc)
        {
            // Builds the archive description either from one jsonObject parameter or from numbered
            // per-file parameters.
            ServiceFile.filesArrived arrivedFile = new ServiceFile.filesArrived();
            int numberOfSingleFiles = 1;
            if (!string.IsNullOrEmpty(nvc["jsonObject"]))
            {
                arrivedFile = Newtonsoft.Json.JsonConvert.DeserializeObject<ServiceFile.filesArrived>(nvc["jsonObject"]);
            }
            else
            {
                // numeroTotale defaults to 1, so a request with only fileNameSingle_0 and
                // fileContent_0 works. A non-number makes int.Parse throw, which the download
                // branch's catch handles.
                if (!string.IsNullOrEmpty(nvc["numeroTotale"]))
                    numberOfSingleFiles = int.Parse(nvc["numeroTotale"]);
                arrivedFile.files = new List<ServiceFile.FilesToZip>();

                for (int i = 0; i < numberOfSingleFiles; i++)
                {
                    ServiceFile.FilesToZip singleFile = new ServiceFile.FilesToZip();
                    // Indexes start at 0, so numeroTotale=2 reads fileNameSingle_0 and
                    // fileNameSingle_1. A missing name throws NullReferenceException. The content
                    // is stored as sent, not URL-decoded here.
                    singleFile.fileName = nvc["fileNameSingle_" + i].Replace(" ", "%20");
                    singleFile.content = nvc["fileContent_" + i];
                    arrivedFile.files.Add(singleFile);
                }

                // The archive name comes from fileName, with spaces turned into "%20".
                arrivedFile.fileZipName = nvc["fileName"].Replace(" ", "%20");
            }
            // The header is set here as a side effect, before the caller writes the body. In the
            // jsonObject case fileZipName is whatever the JSON supplied.
            _context.Response.AppendHeader("content-disposition", "attachment; filename=\"" + arrivedFile.fileZipName + "\"");

            return CallSoe.archive(arrivedFile);

        }

        /// <summary>
        /// Has an empty body; the logging calls in this class go to CallSoe.ScriviSuFile instead.
        /// </summary>
        static public void ScriviSuFile(String message)
        {
        }

  
      
    

        public static void InitiateSSLTrust()
        {
            try
            {
                // Accepts a server certificate only when sslPolicyErrors is None. It applies to
                // every outgoing connection made through ServicePointManager in the process.
                System.Net.ServicePointManager.ServerCertificateValidationCallback
                            = new RemoteCertificateValidationCallback(delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                        { return sslPolicyErrors == SslPolicyErrors.None; });
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as ApplicationException carrying only the original
                // message.
                throw new ApplicationException(ex.Message);
            }
        }

        
       
        
    }

}
