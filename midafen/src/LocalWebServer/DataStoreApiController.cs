/*
 * Serves a local HTTP API to the app's web content: it gets and saves key-value data through the
 * data repository service, sends plain mail, opens external URLs, reads files under the web root,
 * and shares reviews. Sharing a review decodes a base64 JSON mail payload and writes its
 * spreadsheet and PDF attachments into a temp folder. The mail is sent only after every expected
 * PDF has reported completion. The static fields ReviewJsonData and PdfsToCome carry the review
 * from the request handler to the completion callback, so InitiateShareReview must fill them
 * before any PDF finishes. SendReview then resets ReviewJsonData, so a later completion sends
 * nothing.
 */
using System;
using EmbedIO.WebApi;
using EmbedIO.Routing;
using EmbedIO;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using Newtonsoft.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using System.Threading.Tasks;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using Color = DocumentFormat.OpenXml.Spreadsheet.Color;

namespace midafen.LocalWebServer
{
    public class DataStoreApiController : WebApiController
    {
        /// <summary>
        /// Review being shared. InitiateShareReview sets it and SendReview reads it; it goes back
        /// to null after a send attempt or after a start that fails.
        /// </summary>
        private static MailDataModel ReviewJsonData;
        private static Html2Pdf HtmlToPdf;
        /// <summary>
        /// Base names, without ".pdf", of the PDFs still expected for the current review; the
        /// completion callback removes each one as it arrives.
        /// </summary>
        private static List<string> PdfsToCome = new List<string>();

        public DataStoreApiController()
        {
            // Every instance subscribes. Remove returns false for a name not in the list, so
            // unrelated completions change nothing. With ["a", "b"] expected, finishing "a" leaves
            // ["b"], and finishing "b" leaves [] and calls SendReview.
            MessagingCenter.Subscribe<Html2Pdf, string>(this, "CreatePdfCompleted", (sender, arg) =>
            {
                // The review is mailed once its last PDF is made.
                if (PdfsToCome.Remove(sender.FileName) && PdfsToCome.Count == 0)
                {
                    SendReview();
                }
            });
        }

        [Route(HttpVerbs.Get, "/test")]
        public async Task Test()
        {
            try
            {
                // Answers with a fixed HTML snippet.
                await HttpContext.SendStringAsync("<h1>test</h1><p>test2</p>", "text/html" , Encoding.UTF8);
            }
            catch (Exception error)
            {

            }
        }

        [Route(HttpVerbs.Get, "/get/{key}")]
        public async Task<string> GetDataByKey(string key)
        {
            // Any exception becomes a string starting "error: Get -" followed by its message, so a
            // caller can tell a failure only by that prefix.
            var response = "";

            try
            {                
                response = await DependencyService.Get<IDataRepositoryService>().getKeyValuePair(key);                
            }
            catch (Exception error)
            {
                response = "error: Get -" + error.Message;
            }

            return response;
        }

        [Route(HttpVerbs.Post, "/save/{key}")]
        public async Task<string> Save(string key)
        {
            var response = "not saved";
            try
            {               
                // The body is read as DataStoreDataModel JSON, and its data string is what gets
                // stored under key; any failure is returned as "error: Save - " plus the message.
                var requestData = await HttpContext.GetRequestDataAsync<DataStoreDataModel>();
                await DependencyService.Get<IDataRepositoryService>().setKeyValuePair(key, requestData.data);
                response = "saved data";
            }
            catch (Exception error)
            {
                response = "error: Save - " + error.Message;
            }

            return response;
        }

        // Convert a byte array to an object
        public T FromByteArray<T>(byte[] data)
        {
            // Null input gives default(T), for example null for a reference type or 0 for int;
            // otherwise the bytes are read as UTF-8 JSON.
            if (data == null)
                return default(T);
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        //create excel and send email
        [Route(HttpVerbs.Post, "/sharereview")]
        public async Task ShareReview()
        {
            // Only the body read is awaited here. The rest is queued to the main thread, so this
            // handler returns before any file is built and the HTTP reply carries no result of the
            // share.
            try
            {
                var requestData = await HttpContext.GetRequestDataAsync<DataStoreDataModel>();

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        InitiateShareReview(requestData.data);
                    }
                    catch (Exception error)
                    {
                        // An error while decoding the payload or building the spreadsheet drops
                        // the review and shows an alert instead.
                        ReviewJsonData = null;
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error, Email not sent", "Error:" + error.Message, "OK");
                    }
                });
            }
            catch (Exception error)
            {
                
            }
        }

        /// <summary>
        /// Decodes the payload, empties the temp folder, records the expected PDFs, and then starts
        /// generating each attachment. The expected PDFs are recorded before any GeneratePDF call,
        /// so a completion that fires early still finds its name.
        /// </summary>
        private void InitiateShareReview(string jsondata)
        {
            //decode json mail info
            var mailBytes = Convert.FromBase64String(jsondata);
            // jsondata is base64 of UTF-8 JSON; a malformed base64 string throws FormatException,
            // which the caller turns into the error alert.
            ReviewJsonData = JsonConvert.DeserializeObject<MailDataModel>(Encoding.UTF8.GetString(mailBytes));
            //clear temp folder of files
            ClearTempFolder();
            // Replace removes every ".pdf", so "report.pdf" gives "report". The same stripping is
            // applied to HtmlToPdf.FileName below, which lets sender.FileName in the callback
            // match. EndsWith is case-sensitive, so "REPORT.PDF" is neither expected nor
            // generated.
            PdfsToCome = ReviewJsonData.attachments.Where(a => a.filename.EndsWith(".pdf")).Select(a => a.filename.Replace(".pdf", "")).ToList();
            //create documents           
            foreach (var attachment in ReviewJsonData.attachments)
            {
                //xlsx
                if (attachment.filename.EndsWith(".xlsx"))
                {
                    //decode json excel info
                    var excelBytes = Convert.FromBase64String(attachment.base64data);
                    // Spreadsheet data is encoded twice, as base64 over URL-encoded JSON, so the
                    // text is URL-decoded after the UTF-8 read and before it is deserialized into
                    // ExcelModel.
                    var excelJson = JsonConvert.DeserializeObject<ExcelModel>(WebUtility.UrlDecode(Encoding.UTF8.GetString(excelBytes)));
                    //generate excel
                    GenerateExcel(excelJson);
                }
                //pdf
                if (attachment.filename.EndsWith(".pdf"))
                {
                    //convert into plain html base64 to string
                    var HTMLBytes = Convert.FromBase64String(attachment.base64data);
                    // A PDF attachment carries HTML source rather than PDF bytes; Html2Pdf turns
                    // that HTML into the file.
                    var HTMLData = Encoding.UTF8.GetString(HTMLBytes);

                    // The static field is replaced for each PDF and holds only the latest
                    // converter; completions are matched by file name, not through this field.
                    HtmlToPdf = new Html2Pdf();
                    HtmlToPdf.HTMLString = HTMLData;
                    HtmlToPdf.FileName = attachment.filename.Replace(".pdf", "");
                    HtmlToPdf.GeneratePDF();
                }
            }
        }

        /// <summary>
        /// Builds an xlsx file in the temp folder with one worksheet per sheet in the model and one
        /// inline-string cell per column, then returns the path it used. On any failure the package
        /// is disposed and the exception is rethrown.
        /// </summary>
        public string GenerateExcel(ExcelModel excel)
        {
            var excelFileLocation = "";
            SpreadsheetDocument spreadsheetDocument = null;
            try
            {
                // Sets a process-wide environment variable before the package is created; it stays
                // set after this method returns.
                Environment.SetEnvironmentVariable("MONO_URI_DOTNETRELATIVEORABSOLUTE", "true");

                // The path may differ from excel.filename when a file of that name already exists;
                // see CreateTempPath.
                excelFileLocation = CreateTempPath(excel.filename);

                // Create a spreadsheet document by supplying the filepath. By default, AutoSave = true, Editable = true, and Type = xlsx.
                spreadsheetDocument = SpreadsheetDocument.Create(excelFileLocation, SpreadsheetDocumentType.Workbook);

                // Add a WorkbookPart to the document.
                WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                SharedStringTablePart shareStringPart;
                if (spreadsheetDocument.WorkbookPart.GetPartsOfType<SharedStringTablePart>().Count() > 0)
                {
                    shareStringPart = spreadsheetDocument.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                }

                // Add Sheets to the Workbook.
                Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.AppendChild<Sheets>(new Sheets());
                // Append a new worksheet and associate it with the workbook.
                var index = 0;
                // index counts from 1, so the sheets get SheetId 1, 2, 3 in list order.
                foreach (var sh in excel.sheets)
                {
                    index++;

                    // The part is added empty; its content is built below and then linked to a
                    // Sheet entry by relationship id.
                    WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    var worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet();
                    SheetData sheetData = new SheetData();

                    foreach (var rw in sh.rows)
                    {
                        //add row of cells
                        Row row = sheetData.AppendChild(new Row());

                        // Rows and cells carry no explicit references, so a cell's position is its
                        // order within the row and a row's position is its order within the sheet.
                        foreach (var cl in rw.cols)
                        {
                            //add cell in row
                            Cell cell = this.ConstructCell(cl.value, CellValues.String, cl);
                            row.Append(cell);
                        }
                    }

                    worksheet.Append(sheetData);

                    //add the worksheet part to the overall workbook
                    worksheetPart.Worksheet = worksheet;
                    // The worksheet is saved into its part before the Sheet entry that points at
                    // it is created.
                    worksheetPart.Worksheet.Save();
                    // add info about the part
                    Sheet sheet = new Sheet();
                    sheet.Name = sh.sheetname;
                    sheet.SheetId = Convert.ToUInt32(index);
                    // The relationship id ties this Sheet entry to the worksheet part made for it
                    // in this loop pass.
                    sheet.Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(worksheetPart);
                    sheets.Append(sheet);

                }

                // Save and then Close flush the package to excelFileLocation; only after this is
                // the file complete on disk.
                spreadsheetDocument.Save();
                // Close the document.
                spreadsheetDocument.Close();
            }
            catch (Exception error)
            {
                // Disposing releases the file handle, and the bare throw keeps the original stack
                // trace for the caller's alert.
                spreadsheetDocument?.Dispose();
                throw;
            }
            
            return excelFileLocation;

        }

        /// <summary>
        /// The cell is typed InlineString, so its text sits in a run whose properties can carry a
        /// font color.
        /// </summary>
        private Cell ConstructCell(string value, CellValues dataType, ExcelSheetColModel cm)
        {
            // By adding InlineString, you can customize the color of each cell
            Cell excelCell = new Cell()
            {
                CellValue = new CellValue(value),
                DataType = new EnumValue<CellValues>(CellValues.InlineString)
            };

            var color = "00000000"; //black

            // A null or empty color keeps the default; any other string is used as given, without
            // checks, as the Rgb value.
            if (!string.IsNullOrEmpty(cm.color))
            {
                color = cm.color;
            }

            Run run = new Run();
            // The run holds the same text as CellValue.
            run.Append(new Text(value));
            RunProperties runProperties = new RunProperties();
            runProperties.Append(new Color() { Rgb = color });
            run.RunProperties = runProperties;

            var inlineString = new InlineString();
            inlineString.Append(run);

            excelCell.Append(inlineString);
            return excelCell;
        }

        /// <summary>
        /// Returns a path in the "temp" folder under the file service root and creates that folder
        /// if needed; it does not create the file itself.
        /// </summary>
        public string CreateTempPath(string fileName)
        {
            string folder = Path.Combine(DependencyService.Get<IFileService>().GetRootPath(), "temp");

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            //handle duplicate file names

            fileName = Path.GetFileName(fileName);
            // GetFileName drops any directory part, so "a/b/report.xlsx" becomes "report.xlsx"
            // inside temp.
            string path = Path.Combine(folder, fileName);

            // On a name clash, "_" and the current Unix time in milliseconds go before the
            // extension, turning "report.xlsx" into "report_<ms>.xlsx". If that name also exists,
            // the loop repeats on the new name and gives "report_<ms>_<ms>.xlsx".
            while (File.Exists(path))
            {
                fileName = Path.GetFileNameWithoutExtension(fileName) + "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() + Path.GetExtension(fileName);
                path = Path.Combine(folder, fileName);
            }
            return path;
        }

        /// <summary>
        /// Deletes every file directly inside temp and leaves any subfolders. A missing folder is
        /// created, so the folder always exists afterwards.
        /// </summary>
        public void ClearTempFolder()
        {
            string folder = Path.Combine(DependencyService.Get<IFileService>().GetRootPath(), "temp");

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            DirectoryInfo di = new DirectoryInfo(folder);

            foreach (FileInfo file in di.GetFiles())
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Mails the current review with its generated files read back from temp, and does nothing
        /// when ReviewJsonData is null. It runs on whichever thread raised the completion message,
        /// so its alerts are posted to the main thread.
        /// </summary>
        private void SendReview()
        {
            string folder = Path.Combine(DependencyService.Get<IFileService>().GetRootPath(), "temp");            
            DirectoryInfo di = new DirectoryInfo(folder);

            if (ReviewJsonData != null)
            {
                try
                {
                    MailDataModel email = ReviewJsonData;

                    // One entry per attachment, at its index: null where no file was found.
                    Stream[] attachmentStreams = new Stream[email.attachments.Count];

                    // Each attachment is matched to the first temp file whose name contains its
                    // filename. The file is read fully into memory, so no handle stays open and
                    // the temp files can be deleted right after sending.
                    foreach (var attachment in email.attachments)
                    { 
                        //excel attachment
                        if (attachment.mimetype == "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
                        {
                            foreach (var file in di.GetFiles())
                            {
                                if (file.Name.Contains(attachment.filename))
                                {
                                    var attachmentStream = new MemoryStream(File.ReadAllBytes(Path.Combine(folder, file.Name)));
                                    attachmentStream.Position = 0;

                                    // IndexOf gives the attachment's position in the list, which
                                    // keeps the streams aligned with email.attachments for the
                                    // attaching loop below.
                                    attachmentStreams[email.attachments.IndexOf(attachment)] = attachmentStream;
                                    break;
                                }

                            }
                        }
                        //pdf attachment
                        if (attachment.mimetype == "application/pdf")
                        {
                            foreach (var file in di.GetFiles())
                            {
                                if (file.Name.Contains(attachment.filename))
                                {
                                    var attachmentStream = new MemoryStream(File.ReadAllBytes(Path.Combine(folder, file.Name)));
                                    attachmentStream.Position = 0;

                                    attachmentStreams[email.attachments.IndexOf(attachment)] = attachmentStream;
                                    break;
                                }

                            }
                        }
                    }

                    // email.port is already an int, so Convert.ToInt32 passes it through.
                    // Disposing the message also disposes the attachment streams added to it.
                    using (SmtpClient smtp = new SmtpClient(email.smtp, Convert.ToInt32(email.port)))
                    {
                        using (MailMessage mail = new MailMessage())
                        {
                            // MailAddress throws FormatException on a malformed address; that
                            // leads to the error alert, and no mail is sent.
                            foreach (var account in email.to)
                            {
                                mail.To.Add(new MailAddress(account.email, account.name));
                            }
                            foreach (var account in email.replyto)
                            {
                                mail.ReplyToList.Add(new MailAddress(account.email, account.name));
                            }
                            
                            mail.From = new MailAddress(email.from.email, email.from.name);
                            mail.Subject = email.subject;
                            mail.IsBodyHtml = true;
                            mail.Body = email.body;
                            // The HTML body is set both as Body and as a UTF-8 text/html alternate
                            // view.
                            mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(email.body, Encoding.UTF8, "text/html"));

                            //add attachments
                            for (int i = 0; i < email.attachments.Count; i++)
                            {
                                //excel attachment
                                if (email.attachments[i].mimetype == "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
                                {
                                    // Only the spreadsheet and PDF mime types are attached;
                                    // attachments of any other type in the list are skipped.
                                    mail.Attachments.Add(new Attachment(attachmentStreams[i], email.attachments[i].filename, email.attachments[i].mimetype));
                                }

                                //pdf attachment
                                if (email.attachments[i].mimetype == "application/pdf")
                                {
                                    mail.Attachments.Add(new Attachment(attachmentStreams[i], email.attachments[i].filename, email.attachments[i].mimetype));
                                }
                            }

                            // The credentials come from the payload's sendgrid_username and
                            // sendgrid_password fields.
                            NetworkCredential nc = new NetworkCredential(email.sendgrid_username, email.sendgrid_password);
                            smtp.Credentials = nc;
                            // Send blocks until the SMTP exchange ends. A failure throws, which
                            // skips both the success alert and the temp cleanup.
                            smtp.Send(mail);

                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // The title, text and button of the success alert all come from
                                // the payload's response_ fields.
                                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(email.response_title, email.response_body, email.response_buttontext);
                            });

                            //delete temp files
                            foreach (var file in di.GetFiles())
                            {
                                file.Delete();
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // After a failure the temp files stay in place until the next share
                        // empties the folder.
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error, Email not sent", "Error:" + error.Message, "OK");
                    });
                }

                // The review is cleared after both success and failure, so a stray later
                // completion cannot send it again.
                ReviewJsonData = null;
            }
        }


        [Route(HttpVerbs.Post, "/sendemail")]
        public async Task SendEmail()
        {
            // Sends a mail described by a base64 JSON body within one request and answers with
            // JSON {"status": ...}, holding either "sent successfully" or "error: Send - " plus
            // the message. Attachments are built from their own base64 data, with no temp files.
            var response = "not sent";
            try
            {
                var requestData = await HttpContext.GetRequestDataAsync<DataStoreDataModel>();
                var mailBytes = Convert.FromBase64String(requestData.data);
                MailDataModel email = JsonConvert.DeserializeObject<MailDataModel>(Encoding.UTF8.GetString(mailBytes));

                // Exactly one stream is added per attachment, in order, so attachmentStreams[i]
                // matches email.attachments[i] in the loop below.
                List<Stream> attachmentStreams = new List<Stream>();
                foreach (var attachment in email.attachments)
                {
                    byte[] attachmentBytes = Convert.FromBase64String(attachment.base64data);

                    if (attachment.mimetype == "text/csv")
                    {
                        MemoryStream attachmentStream = new MemoryStream();

                        //url decode csv contents
                        string sheetContents = WebUtility.UrlDecode(Encoding.UTF8.GetString(attachmentBytes));

                        // The writer is flushed but not disposed, because disposing it would close
                        // attachmentStream before the mail reads it; its default UTF-8 encoding
                        // re-encodes the decoded text.
                        StreamWriter writer = new StreamWriter(attachmentStream);
                        writer.Write(sheetContents);
                        writer.Flush();
                        // Rewinding lets the attachment read from the first byte.
                        attachmentStream.Position = 0;

                        attachmentStreams.Add(attachmentStream);
                    }
                    else
                    {
                        MemoryStream attachmentStream = new MemoryStream(attachmentBytes);
                        attachmentStream.Position = 0;

                        attachmentStreams.Add(attachmentStream);
                    }
                }

                using (SmtpClient smtp = new SmtpClient(email.smtp, Convert.ToInt32(email.port)))
                {
                    using (MailMessage mail = new MailMessage())
                    {
                        // Unlike the review path, no reply-to addresses are set here.
                        foreach (var account in email.to)
                        {
                            mail.To.Add(new MailAddress(account.email, account.name));
                        }

                        mail.From = new MailAddress(email.from.email, email.from.name);
                        mail.Subject = email.subject;
                        mail.IsBodyHtml = true;
                        mail.Body = email.body;
                        mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(email.body, Encoding.UTF8, "text/html"));

                        for (int i = 0; i < email.attachments.Count; i++)
                        {
                            mail.Attachments.Add(new Attachment(attachmentStreams[i], email.attachments[i].filename, email.attachments[i].mimetype));
                        }

                        NetworkCredential nc = new NetworkCredential(email.sendgrid_username, email.sendgrid_password);
                        smtp.Credentials = nc;
                        smtp.Send(mail);
                        response = "sent successfully";
                    }
                }
            }
            catch (SmtpException error)
            {
                // Both catches produce the same text, so SMTP errors and other errors differ only
                // in their message.
                response = "error: Send - " + error.Message;
            }
            catch (Exception error)
            {
                response = "error: Send - " + error.Message;
            }

            // The status reply is sent whether or not the mail went out.
            await HttpContext.SendStringAsync(JsonConvert.SerializeObject(new { status = response }), "application/json", Encoding.UTF8);
        }

        [Route(HttpVerbs.Post, "/nav/{key}")]
        public async Task Nav(string key)
        {
            try
            {
                var requestData = await HttpContext.GetRequestDataAsync<DataStoreDataModel>();
                // Passes the body's data string to the subscribers of "OpenExternalUrlEvent" on
                // the main thread; the HTTP reply has no body.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    MessagingCenter.Send<DataStoreApiController, string>(this, "OpenExternalUrlEvent", requestData.data);
                });                
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message);
            }
        }

        [Route(HttpVerbs.Get, "/readfile/{foldername}/{filename}")]
        public async Task Readfile(string foldername, string filename, EmbedIO.WebServer server, HttpListenerContext context)
        {
            // Returns a file under the web root as UTF-8 text with the content type
            // application/json. A path that resolves outside the web root returns at once and
            // leaves the response empty; a read or write error sets status 500.
            try
            {
                //read file data                
                var webRoot = DependencyService.Get<IFileService>().GetWebRoot();
                var filePath = Path.Combine(webRoot, foldername, filename);
                // Path.Combine drops the earlier parts when a later part is rooted, and ".."
                // segments can leave webRoot, so the combined path is checked before anything is
                // read.
                if (!IsInsideFolder(webRoot, filePath))
                {
                    return;
                }
                var fileData = DependencyService.Get<IFileService>().ReadFile(filePath);
                //convert to bytes
                byte[] buffer = Encoding.UTF8.GetBytes(fileData);
                using (var stream = HttpContext.OpenResponseStream(false, true))
                {
                    HttpContext.Response.ContentType = "application/json";
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                }
            }
            catch (Exception error)
            {
                HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }


        }

        /// <summary>
        /// Resolves both paths to full form and checks that the path starts with the folder plus
        /// one separator. For folder "/www" the root is "/www/", so "/www/a.json" passes while
        /// "/www2/a.json" fails, and so does "/www/../x", which resolves to "/x". An empty folder
        /// means the current directory, and the ordinal comparison requires an exact case match.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : Path.GetFullPath(folder);
            // Trimming and then adding one separator gives "/www" and "/www/" the same root.
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? Path.Combine(Directory.GetCurrentDirectory(), path) : path);
            return fullPath.StartsWith(root, StringComparison.Ordinal);
        }
    }
}
