/*
 * Tests WritePdfPlugin and PdfBuilder by writing blank PNG page images into a temporary folder per
 * test, running the plug-in or builder on them, and checking the output with iTextSharp's
 * PdfReader and the captured log text. Run drives the plug-in through Initialize and Execute only.
 * Pages are told apart by width, since the tests expect a page width of the image's pixel width
 * plus 48.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using BralaNor.Forms.Integration;
using BralaNor.Integration.Examples;
using BralaNor.Integration.Plugins;
using BralaNor.Integration.Sdk;
using BralaNor.Transformer.Sdk;
using iTextSharp.text.pdf;
using Xunit;

namespace BralaNor.Integration.Plugins.Tests
{
    public class WritePdfTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own GUID folder;
        /// Dispose removes it with its contents.
        /// </summary>
        private string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private StringWriter _logText = new StringWriter();
        private ILogWriter _log;

        public WritePdfTests()
        {
            this._log = new TextLogWriter(this._logText);
        }

        public void Dispose()
        {
            if (Directory.Exists(this._dir))
                Directory.Delete(this._dir, true);
        }

        /// <summary>
        /// Writes a blank PNG of the given pixel size, creating the test folder on first use.
        /// </summary>
        private string WriteImage(string pName, int pWidth, int pHeight)
        {
            Directory.CreateDirectory(this._dir);
            string path = Path.Combine(this._dir, pName);
            using (Bitmap bitmap = new Bitmap(pWidth, pHeight))
            {
                bitmap.Save(path, ImageFormat.Png);
            }

            return path;
        }

        /// <summary>
        /// Instance data goes inside a &lt;WritePdf&gt; root. The form's FormDataId is "form" and
        /// Page1@DataPath is the test folder, which {Page1@DataPath} settings refer to. Page i is
        /// 10*i pixels wide, so page 1 is 10 and page 2 is 20.
        /// </summary>
        private ProcessResult Run(string pInstanceData, int pPageCount)
        {
            XmlDocument instanceData = new XmlDocument();
            instanceData.LoadXml("<WritePdf>" + pInstanceData + "</WritePdf>");
            SentFormData form = new SentFormData();
            form.Values["FormDataId"] = "form";
            form.Values["Page1@DataPath"] = this._dir;
            for (int i = 1; i <= pPageCount; i++)
                form.Pages.Add(File.ReadAllBytes(this.WriteImage(i + ".png", 10 * i, 10)));

            Dispatch dispatch = new Dispatch();
            dispatch.Forms.Add(form);
            WritePdfPlugin plugin = new WritePdfPlugin();
            plugin.Initialize(null, instanceData.DocumentElement, this._log);
            return plugin.Execute(dispatch, null, this._log);
        }

        [Fact]
        public void StartWritesOnePagePerImageUnderTheSafeFormDataId()
        {
            string folder = Path.Combine(this._dir, "new");
            // WritePdf.xml and page1.jpg are both read from the working directory; the FormDataId
            // "a/b:c" is expected to come out as a_b_c.pdf in the new folder.
            int exitCode = Program.Main(new[] { "WritePdf.xml", "FormDataId=a/b:c", "Page1@DataPath=" + folder, this.WriteImage("1.png", 10, 10), "page1.jpg" });

            Assert.Equal(0, exitCode);
            Assert.Equal(2, new PdfReader(Path.Combine(folder, "a_b_c.pdf")).NumberOfPages);
        }

        [Fact]
        public void PageListGivesThosePagesInOrderSkipsMissingOnesAndFailsWithNone()
        {
            // With two images, "2,3,1-2" asks for pages 2, 3, 1, 2; page 3 does not exist and is
            // skipped with a warning, leaving widths 20+48=68, 10+48=58 and 68.
            Assert.Equal(ProcessResult.Successful, this.Run("<pages>2,3,1-2</pages>", 2));

            PdfReader reader = new PdfReader(Path.Combine(this._dir, "form"));
            Assert.Equal(3, reader.NumberOfPages);
            Assert.Equal(new float[] { 68, 58, 68 }, new[] { reader.GetPageSize(1).Width, reader.GetPageSize(2).Width, reader.GetPageSize(3).Width });
            Assert.Contains("Warning: Skipping page 3", this._logText.ToString());
            // A list naming only missing pages leaves nothing to write, which gives Failed rather
            // than Error; the file name "none" keeps this run apart from the first PDF.
            Assert.Equal(ProcessResult.Failed, this.Run("<fileName>none</fileName><pages>3</pages>", 2));
        }

        [Theory]
        [InlineData("1-2-3")]
        [InlineData("x")]
        public void InvalidPageListThrows(string pPages)
        {
            // Malformed lists throw from Execute instead of returning a result.
            Assert.Throws<ApplicationException>(() => this.Run("<pages>" + pPages + "</pages>", 1));
        }

        [Fact]
        public void CommitSucceedsAndRollbackWarns()
        {
            WritePdfPlugin plugin = new WritePdfPlugin();
            Assert.Equal(ProcessResult.Successful, plugin.Commit(this._log));
            plugin.Rollback(this._log);
            Assert.Contains("Warning: WritePdfPlugin does not do any rollback", this._logText.ToString());
        }

        [Fact]
        public void DispatchWithoutExactlyOneFormIsAnError()
        {
            // A dispatch with zero forms is an Error, even on a plug-in that was never
            // initialized.
            Assert.Equal(ProcessResult.Error, new WritePdfPlugin().Execute(new Dispatch(), null, this._log));
        }

        [Fact]
        public void EmptyFolderOrFileNameIsAnError()
        {
            // The form has no value named Missing, so {Missing} interpolates to an empty string
            // and the setting ends up empty.
            Assert.Equal(ProcessResult.Error, this.Run("<destinationFolder>{Missing}</destinationFolder>", 1));
            Assert.Contains("Error: The destination folder is not set.", this._logText.ToString());
            Assert.Equal(ProcessResult.Error, this.Run("<fileName>{Missing}</fileName>", 1));
            Assert.Contains("Error: The PDF file name is not set.", this._logText.ToString());
        }

        [Fact]
        public void ExistingPdfOrMissingFolderFails()
        {
            Assert.Equal(ProcessResult.Successful, this.Run("", 1));
            // The second identical run targets a file that already exists, so it fails. With
            // autoCreate false, the missing subfolder also fails, and the split below counts
            // exactly these two errors.
            Assert.Equal(ProcessResult.Failed, this.Run("", 1));
            Assert.Equal(ProcessResult.Failed, this.Run("<destinationFolder autoCreate=\"false\">{Page1@DataPath}/missing</destinationFolder>", 1));
            Assert.Equal(2, this._logText.ToString().Split(new[] { "Error: Could not write PDF" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void InvalidAutoCreateWarns()
        {
            // Only the warning is checked, not the result.
            this.Run("<destinationFolder autoCreate=\"maybe\">{Page1@DataPath}</destinationFolder>", 1);
            Assert.Contains("Warning: Invalid value for destinationFolder autoCreate.", this._logText.ToString());
        }

        [Fact]
        public void PdfBuilderRendersImageHtmlAndTextThenAttachesOtherFiles()
        {
            string image = this.WriteImage("page.png", 10, 10);
            File.WriteAllText(image + ".html", "<p>Hello</p>");
            File.WriteAllText(image + ".txt", "Hello");
            File.WriteAllText(image + ".csv", "a,b");
            using (PdfBuilder pdf = new PdfBuilder(image + ".pdf", this._log))
            {
                pdf.Append(new[] { new FileInfo(image), new FileInfo(image + ".html"), new FileInfo(image + ".txt"), new FileInfo(image + ".csv") });
                pdf.AppendHtml("<p>Hello</p>", "Title");
            }

            PdfReader reader = new PdfReader(image + ".pdf");
            Assert.Equal(5, reader.NumberOfPages);
            // The 10-pixel image gives 58, and the next three pages are 612 points wide, a
            // letter-size width. The csv is found as a file attachment, the first annotation on
            // page 5, carrying its name and an embedded file.
            Assert.Equal(new float[] { 58, 612, 612, 612 }, new[] { reader.GetPageSize(1).Width, reader.GetPageSize(2).Width, reader.GetPageSize(3).Width, reader.GetPageSize(4).Width });
            PdfDictionary fileSpec = ((PdfDictionary)PdfReader.GetPdfObject(reader.GetPageN(5).GetAsArray(PdfName.Annots)[0])).GetAsDict(PdfName.Fs);
            Assert.Equal("page.png.csv", fileSpec.GetAsString(PdfName.F).ToString());
            Assert.NotNull(fileSpec.GetAsDict(PdfName.EF));
        }

        [Fact]
        public void PdfBuilderScalesDownImagesOverMaxDimension()
        {
            string image = this.WriteImage("wide.png", 14100, 10);
            using (PdfBuilder pdf = new PdfBuilder(image + ".pdf", this._log))
            {
                pdf.AppendImage(new FileInfo(image));
            }

            // The 14100-pixel image is expected to be scaled to 14000 before the same 48 is added.
            Assert.Equal(14000 + 48, new PdfReader(image + ".pdf").GetPageSize(1).Width);
        }
    }
}
