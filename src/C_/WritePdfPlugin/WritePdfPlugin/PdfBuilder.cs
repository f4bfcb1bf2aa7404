/*
 * Builds one PDF from a sequence of input files. Each HTML, image or text file becomes its own
 * page with a drawn title and an outline bookmark, and every other file is collected to be
 * embedded as an attachment. The constructor opens the iText document at once, so Append calls can
 * follow directly. Each append method sets the page size, starts a page and then adds content,
 * because iText applies a size only to the next page. Close must run last: it writes the queued
 * attachments page, closes the document, disposes the output stream and clears both fields, so a
 * second call does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BralaNor.Transformer.Sdk;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;

namespace BralaNor.Integration.Plugins
{
    public class PdfBuilder : IDisposable
    {
        /// <summary>
        /// Margins and header spacing are in PDF points; HeaderSize is the gap left above body
        /// content for the title that AddPageHeader draws.
        /// </summary>
        private const int SideMargin = 24;
        private const int BottomMargin = 24;
        private const int TopMargin = 12;
        private const int HeaderSize = 24;
        private const float HeaderFontSize = 12.0f;
        /// <summary>
        /// Limit in pixels for the larger side of an image before AppendImage scales it down.
        /// </summary>
        private const int MaxImageDimension = 14000;

        /// <summary>
        /// FileMode.Create replaces any existing file at the path; the builder owns the stream and
        /// disposes it in Close.
        /// </summary>
        public PdfBuilder(string pFilePath, ILogWriter pLog)
            :this (new FileStream(pFilePath, FileMode.Create, FileAccess.Write), pLog)
        {
        }

        /// <summary>
        /// Files with no renderer, held until Close writes them as embedded attachments.
        /// </summary>
        private List<FileInfo> _filesToAttach = new List<FileInfo>();
        private ILogWriter _log;
        private Document _doc;
        private FileStream _outputStream = null;
        private PdfWriter _writer;
        private BaseFont _baseFont;
        private Font _font;

        /// <summary>
        /// The builder takes ownership of the stream, and Close disposes it. Showing outlines on
        /// open makes the bookmark added for each page visible in a viewer.
        /// </summary>
        public PdfBuilder(FileStream pPdfOutputStream, ILogWriter pLog)
        {
            this._outputStream = pPdfOutputStream;
            this._log = pLog;
            this._doc = new Document();

            this._writer = PdfWriter.GetInstance(_doc, pPdfOutputStream);

            this._writer.ViewerPreferences = PdfWriter.PageModeUseOutlines;

            this._doc.SetPageSize(PageSize.Letter);
            this._doc.SetMargins(SideMargin, SideMargin, TopMargin, BottomMargin);


            // Opening here lets the append methods call NewPage and Add right away; the size and
            // margins set above apply to the first page.
            this._doc.Open();

            // Times Roman with Windows-1252 encoding, not embedded; the drawn headers and the body
            // paragraphs share it.
            this._baseFont = BaseFont.CreateFont(BaseFont.TIMES_ROMAN, BaseFont.CP1252, false);
            this._font = new Font(_baseFont, HeaderFontSize);
        }

        /// <summary>
        /// Failures from Close are logged instead of thrown, so a caller that needs to see them
        /// must call Close itself before disposal.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Close();
            }
            catch (Exception e)
            {
                this._log.Log(string.Format("Exception calling Close from Dispose in PdfBuilder. Caught {0}: {1}", e.GetType().Name, e.Message), LogLevel.Error);
            }
        }

        /// <summary>
        /// The finally block disposes the stream even when writing attachments or closing the
        /// document throws; nulling each field makes repeated calls do nothing.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this._doc != null)
                {
                    this.AppendAttachedFiles();
                    this._doc.Close();
                    this._doc = null;
                }
            }
            finally
            {
                if (this._outputStream != null)
                {
                    this._outputStream.Dispose();
                    this._outputStream = null;
                }
            }
        }

        public void Append(FileInfo[] pFiles)
        {
            foreach (FileInfo file in pFiles)
            {
                this.Append(file);
            }
        }

        public void Append(FileInfo pFile)
        {
            // Matching ignores case after ToLower, so "PHOTO.JPG" goes to AppendImage; a file with
            // an unlisted extension or none falls through to the attachment queue.
            switch (pFile.Extension.ToLower())
            {
                case ".html":
                case ".htm":
                        this.AppendHtml(pFile);
                        return;

                case ".jpeg":
                case ".jpg":
                case ".bmp":
                case ".gif":
                case ".png":
                case ".tif":
                case ".tiff":
                        this.AppendImage(pFile);
                        return;

                case ".txt":
                        this.AppendTextFile(pFile);
                        return;
            }

            this._filesToAttach.Add(pFile);
        }

        //
        // Add HTML content from the specified file
        //
        public void AppendHtml(FileInfo pFile)
        {
            using (StreamReader reader = new StreamReader(pFile.FullName))
            {
                this.AppendHtml(reader, pFile.Name);
            }
        }

        //
        // Add HTML content from the HTML string
        //
        public void AppendHtml(string pHtml, string pTitle)
        {
            using (StringReader reader = new StringReader(pHtml))
            {
                this.AppendHtml(reader, pTitle);
            }
        }

        // Add HTML content from the passed-in reader
        public void AppendHtml(TextReader pHtmlReader, string pTitle)
        {
            // Resetting to Letter undoes any custom size left by an earlier AppendImage call; the
            // size takes effect only on the page that NewPage starts.
            this._doc.SetPageSize(PageSize.Letter);

            this._doc.NewPage();
            this.AddPageHeader(pTitle);
            this.AddPageBookmark(pTitle);

            // The empty paragraph with SpacingBefore pushes the parsed HTML below the drawn title.
            // Marking the page non-empty keeps iText from treating it as blank when the only thing
            // on it is the header text drawn directly.
            Paragraph paragraph = new Paragraph("", _font);
            paragraph.SpacingBefore = HeaderSize;

            _writer.PageEmpty = false;
            this._doc.Add(paragraph);

            // HtmlWorker adds the parsed elements straight into the open document, and they flow
            // onto further Letter pages as needed.
            HtmlWorker worker = new HtmlWorker(this._doc);
            worker.Parse(pHtmlReader);
            worker.Close();
        }

        // Add Image Content from the passed-in file.
        public void AppendImage(FileInfo pFile)
        {
            byte[] imageData;
            System.Drawing.Size imageSize;
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(pFile.FullName))
            {
                // Within the limit the file's own bytes are used unchanged; here Bitmap only
                // supplies the dimensions.
                if (bitmap.Width <= MaxImageDimension && bitmap.Height <= MaxImageDimension)
                {
                    imageSize = bitmap.Size;
                    // Add the file's bytes as-is
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (FileStream fs = new FileStream(pFile.FullName, FileMode.Open, FileAccess.Read))
                        {
                            fs.CopyTo(ms);
                            imageData = ms.ToArray();
                        }
                    }
                }
                else
                {
                    // Scales by the tighter ratio so both sides fit: 28000 by 7000 gives min(0.5,
                    // 2.0) = 0.5 and a 14000 by 3500 result, which is saved back in the source's
                    // format.
                    float scale = Math.Min((float)MaxImageDimension / bitmap.Width, (float)MaxImageDimension / bitmap.Height);
                    imageSize = new System.Drawing.Size((int)(bitmap.Width * scale), (int)(bitmap.Height * scale));

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (System.Drawing.Bitmap newSizedBitmap = new System.Drawing.Bitmap(bitmap, imageSize))
                        {
                            newSizedBitmap.Save(ms, bitmap.RawFormat);
                            imageData = ms.ToArray();
                        }
                    }
                }

            }
            // The page is the image size plus margins, 48 wider and 60 taller (12 top, 24 header,
            // 24 bottom): 800 by 600 gives an 848 by 660 page, with the image placed at (24, 24).
            Rectangle newPdfPageSize = new Rectangle(0, 0, imageSize.Width + SideMargin + SideMargin, imageSize.Height + TopMargin + HeaderSize + BottomMargin);
            this._doc.SetPageSize(newPdfPageSize);

            this._doc.NewPage();
            this.AddPageHeader(pFile.Name);
            this.AddPageBookmark(pFile.Name);

            iTextSharp.text.Image itImg = iTextSharp.text.Image.GetInstance(imageData);
            itImg.SetAbsolutePosition(SideMargin, BottomMargin);

            this._doc.Add(itImg);
        }

        // Add text content from the passed-in file.
        public void AppendTextFile(FileInfo pFile)
        {
            // As for HTML, the page is reset to Letter and a new one is started; the whole file is
            // read into one paragraph, which iText wraps across pages.
            this._doc.SetPageSize(PageSize.Letter);

            this._doc.NewPage();
            this.AddPageHeader(pFile.Name);
            this.AddPageBookmark(pFile.Name);

            string text;
            using (StreamReader reader = new StreamReader(pFile.FullName))
            {
                text = reader.ReadToEnd();
            }

            Paragraph paragraph = new Paragraph(text, _font);
            paragraph.SpacingBefore = HeaderSize;

            // Forcing the page non-empty keeps the header page even when the file has no text.
            _writer.PageEmpty = false;
            this._doc.Add(paragraph);
        }

        // Append a page to the document listing the files that were not rendered, then add them as embedded attachments.
        // One entry for each file, each with a bookmark.
        private void AppendAttachedFiles()
        {
            // Runs from Close before the document closes; when nothing is queued, no extra page is
            // added.
            if (this._filesToAttach.Count == 0)
                return;

            this._doc.SetPageSize(PageSize.Letter);
            this._doc.NewPage();
            _writer.PageEmpty = false;
            this.AddPageHeader("Attached Files");

            bool firstEntry = true;


            // Add an entry for every attachment.
            foreach (FileInfo attachment in this._filesToAttach)
            {
                // The current writing height is read before the paragraph is added, so the icon
                // rectangle can be placed relative to where this entry starts.
                float y = _writer.GetVerticalPosition(true);
                // The first entry clears the drawn title with HeaderSize; later entries use the
                // smaller TopMargin gap.
                float spacingBefore = firstEntry ? HeaderSize : TopMargin;
                firstEntry = false;

                // Add text for this attachment.
                Paragraph paragraph = new Paragraph(attachment.Name, _font);
                paragraph.SpacingBefore = spacingBefore;
                paragraph.IndentationLeft = SideMargin;
                // Names a destination at this entry, which the outline added below jumps to; two
                // attachments with the same name share one destination name.
                paragraph.Chunks[0].SetLocalDestination(attachment.Name);
                this._doc.Add(paragraph);

                // The paperclip rectangle spans x 24 to 36, in the indent left of the name. For
                // the first entry at height y it runs from y - 44 to y - 32, and for later entries
                // from y - 32 to y - 20.
                Rectangle rect = new Rectangle(SideMargin, y - (spacingBefore + 20), 36, y - (spacingBefore + 8));
                // Embeds the file's bytes in the PDF under its name and attaches them to the
                // current page through a file-attachment annotation.
                PdfFileSpecification fileSpec = PdfFileSpecification.FileEmbedded(_writer, attachment.FullName, attachment.Name, null);
                PdfAnnotation embeddedFileAnnotation = PdfAnnotation.CreateFileAttachment(_writer, rect, null, fileSpec);
                embeddedFileAnnotation.Put(PdfName.Name, new PdfString("Paperclip"));
                _writer.AddAnnotation(embeddedFileAnnotation);

                new PdfOutline(this._writer.RootOutline, PdfAction.GotoLocalPage(attachment.Name, false), attachment.Name);
            }
        }

        // Add a standard header to the top of the current page that includes the passed-in text in the header.
        private void AddPageHeader(string pTitle)
        {
            // Drawn on the direct content layer, outside the page flow, with its baseline two font
            // sizes (24 points) below the top of the current page size; the body content gets
            // HeaderSize spacing so it starts below this line.
            this._writer.DirectContent.BeginText();
            this._writer.DirectContent.SetFontAndSize(this._baseFont, HeaderFontSize);
            this._writer.DirectContent.SetTextMatrix(SideMargin, this._doc.PageSize.Top - HeaderFontSize - HeaderFontSize);
            this._writer.DirectContent.ShowText(pTitle);
            this._writer.DirectContent.EndText();
        }

        /// <summary>
        /// Must follow NewPage, because it targets the writer's current page number, shown fitted
        /// to the page width.
        /// </summary>
        private void AddPageBookmark(string pTitle)
        {
            PdfOutline root = _writer.RootOutline;
            PdfAction action = PdfAction.GotoLocalPage(_writer.CurrentPageNumber, new PdfDestination(PdfDestination.FITH), _writer);
            new PdfOutline(root, action, pTitle);

        }

    }
}
