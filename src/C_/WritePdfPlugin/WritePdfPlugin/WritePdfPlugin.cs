/*
 * Renders the page images of one submitted form into a single PDF through PdfBuilder, as a
 * dispatch plugin. Initialize reads the file name, destination folder, auto-create flag and
 * optional page list from the instance XML. Execute interpolates these against the form and
 * environment, builds a list of 1-based page numbers, and writes each page image to a temporary
 * .jpg that PdfBuilder appends as an image page. The PDF is written during Execute itself, so
 * Commit and Rollback only log. Configuration problems return Error, while I/O and access failures
 * during writing return Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BralaNor.Transformer.Sdk;
using BralaNor.Integration.Sdk;
using System.IO;
using System.Xml;
using BralaNor.Forms.Integration;

namespace BralaNor.Integration.Plugins
{
  
    public class WritePdfPlugin : IPlugin2, IDispatchProcessor, IDisposable
    {
        /// <summary>
        /// These are templates, not final values: Execute interpolates them for each form.
        /// Auto-create is on by default, and _pagesListFormatStr stays null unless a pages element
        /// is given; null selects all available pages.
        /// </summary>
        private string _fileName = "{FormDataId}";
        private string _destinationFolder = "{Page1@DataPath}";
        private bool _autoCreateDestinationFolder = true;
        private string _pagesListFormatStr;

        public WritePdfPlugin()
        {
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Each setting is optional, and a missing element keeps its default. If autoCreate does
        /// not parse, TryParse leaves _autoCreateDestinationFolder false, so the folder is not
        /// created and only a warning is logged.
        /// </summary>
        public void Initialize(IPluginHost pHost, System.Xml.XmlNode pInstanceData, ILogWriter pLog)
        {
            if (pInstanceData["fileName"] != null)
                _fileName = pInstanceData["fileName"].InnerText;

            if (pInstanceData["destinationFolder"] != null)
            {
                _destinationFolder = pInstanceData["destinationFolder"].InnerText;

                if (pInstanceData["destinationFolder"].Attributes["autoCreate"] != null)
                {
                    if (!bool.TryParse(pInstanceData["destinationFolder"].Attributes["autoCreate"].Value, out _autoCreateDestinationFolder))
                    {
                        pLog.Log("Invalid value for destinationFolder autoCreate.", LogLevel.Warning);
                    }
                }
            }

            if (pInstanceData["pages"] != null)
            {
                _pagesListFormatStr = pInstanceData["pages"].InnerText;
            }
        }

        /// <summary>
        /// Nothing is staged to undo, because Execute has already written the file.
        /// </summary>
        public void Rollback(ILogWriter pLog)
        {
            pLog.Log("WritePdfPlugin does not do any rollback processing. If the PDF was created it will be left on the filesystem.", LogLevel.Warning);
        }

        public ProcessResult Commit(ILogWriter pLog)
        {
            pLog.Log("WritePdfPlugin writes directly to the PDF destination. Nothing to do during commit.", LogLevel.Information);
            return ProcessResult.Successful;
        }

        public ProcessResult Execute(IDispatch pData, IVariableBindings pEnvironment, ILogWriter pLog)
        {
            // Zero forms and more than one are both rejected, because one PDF is built from
            // exactly one form's pages.
            if (pData.Forms.Count != 1)
            {
                pLog.Log("WritePdfPlugin requires that a dispatch contain exactly one form.", LogLevel.Error);
                return ProcessResult.Error;
            }

            ISentFormData form = pData.Forms[0];

            string fileName = InterpolatedStringExpression.Interpolate(_fileName, form, null, pEnvironment);
            string destinationFolder = InterpolatedStringExpression.Interpolate(_destinationFolder, form, null, pEnvironment);

            if (destinationFolder == null || destinationFolder.Length == 0)
            {
                pLog.Log("The destination folder is not set.", LogLevel.Error);
                return ProcessResult.Error;
            }

            if (fileName == null || fileName.Length == 0)
            {
                pLog.Log("The PDF file name is not set.", LogLevel.Error);
                return ProcessResult.Error;
            }

            // Sanitizing runs after interpolation, so characters coming from form values are
            // replaced too; no .pdf extension is added.
            fileName = GetSafeFileName(fileName);

            if (_autoCreateDestinationFolder == true)
            {
                // CreateDirectory also creates missing parent folders, and does nothing if the
                // folder already exists.
                System.IO.Directory.CreateDirectory(destinationFolder);
            }

            string destinationPath = Path.Combine(destinationFolder, fileName);

            pLog.Log(string.Format("Saving eForm PDF to {0}", destinationPath), LogLevel.Warning);

            List<int> pages = new List<int>();

            // The list holds 1-based numbers or from-to ranges separated by commas: "1,3-5" gives
            // 1, 3, 4, 5. A reversed range such as "5-3" adds nothing, and duplicates are kept,
            // which produces repeated pages.
            if (_pagesListFormatStr != null)
            {
                string pageList = InterpolatedStringExpression.Interpolate(_pagesListFormatStr, form, null, pEnvironment);
                string[] ranges = pageList.Split(',');
                foreach (string range in ranges)
                {
                    string[] pageNums = range.Split('-');
                    int[] pageNumsInt = new int[pageNums.Length];
                    for (int i = 0; i < pageNums.Length; i++)
                    {
                        // A non-number, a leading minus (which leaves an empty part) or a third
                        // bound throws; these exceptions are raised before the try block below, so
                        // they leave Execute instead of becoming a Failed result.
                        if (!int.TryParse(pageNums[i], out pageNumsInt[i]))
                            throw new ApplicationException("Invalid page list.");
                    }

                    if (pageNumsInt.Length == 1)
                    {
                        pages.Add(pageNumsInt[0]);
                    }
                    else if (pageNumsInt.Length == 2)
                    {
                        for (int i = pageNumsInt[0]; i <= pageNumsInt[1]; i++)
                        {
                            pages.Add(i);
                        }
                    }
                    else
                        throw new ApplicationException("Invalid page list.");
                }

                // Reached when every range was reversed, for example a list of only "5-3".
                if (pages.Count == 0)
                    throw new ApplicationException("Empty page list.");
            }
            else
            {
                // Without a list, pages are counted from index 0 until GetPageImage returns null.
                // ++i stores 1-based numbers, so three images give 1, 2, 3, and the first missing
                // image stops the count.
                int i = 0;
                while (form.GetPageImage(i) != null)
                    pages.Add(++i);
            }

            try
            {
                // CreateNew throws an IOException if the PDF already exists; the catch below turns
                // that into Failed instead of overwriting the file.
                using (FileStream fs = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write))
                {
                    // The builder disposes fs itself in Close, and the outer using then disposes
                    // it again, which FileStream allows.
                    using (PdfBuilder pdf = new PdfBuilder(fs, pLog))
                    {
                        for (int pageIdx = 0; pageIdx < pages.Count; pageIdx++)
                        {
                            // Numbers in the list are 1-based; GetPageImage takes 0-based indexes.
                            int pageNum = pages[pageIdx] - 1;
                            pLog.Log(string.Format("Saving page index {0}", pageNum), LogLevel.Information);
                            byte[] imgData = form.GetPageImage(pageNum);

                            // A listed page with no image, such as one past the end, is skipped
                            // with a warning instead of failing the dispatch.
                            if (imgData == null)
                            {
                                pLog.Log(string.Format("Skipping page {0} because image data is not available.", pageNum + 1), LogLevel.Warning);
                                continue;
                            }

                            // The temp file is named after the PDF and the 1-based list position,
                            // e.g. "A17.2.jpg" for the second entry. The .jpg extension routes
                            // Append to AppendImage.
                            string tempFile = Path.Combine(Path.GetTempPath(), string.Format("{0}.{1}.jpg", Path.GetFileName(destinationPath), pageIdx + 1));

                            try
                            {
                                using (FileStream imgFile = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                                {
                                    imgFile.Write(imgData, 0, imgData.Length);
                                }

                                pdf.Append(new FileInfo(tempFile));
                            }
                            finally
                            {
                                // Try to delete the temp file.
                                try
                                {
                                    // AppendImage has already read the bytes into memory, so the
                                    // file is deleted after each page even when appending failed.
                                    // A lock or permission error is only logged, and other errors
                                    // propagate.
                                    if (File.Exists(tempFile))
                                        File.Delete(tempFile);
                                }
                                catch (Exception ex)
                                {
                                    if (ex is IOException || ex is UnauthorizedAccessException)
                                    {
                                        // Log but otherwise ignore.
                                        pLog.Log(string.Format("Could not delete temp file {0}", tempFile), LogLevel.Information);
                                    }
                                    else
                                        throw;
                                }
                            }
                        }

                        // Close here, not only in Dispose, which just logs a failure: a PDF that cannot be completed fails the dispatch.
                        pdf.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only I/O and access errors become Failed; any other exception propagates to the
                // host.
                if (ex is IOException || ex is UnauthorizedAccessException)
                {
                    pLog.Log(string.Format("Could not write PDF. Caught {0}: {1}", ex.GetType().Name, ex.Message), LogLevel.Error);
                    return ProcessResult.Failed;
                }
                else
                    throw;
            }

            return ProcessResult.Successful;
        }

        /// <summary>
        /// Allowed file-name characters are any Unicode letter or digit, space, and the listed
        /// punctuation. Slash, backslash, colon, double quote, asterisk, question mark, angle
        /// brackets and pipe are not among them.
        /// </summary>
        private static bool IsSafePathChar(char pChar)
        {
            if (Char.IsLetterOrDigit(pChar))
                return true;

            if (pChar == ' ')
                return true;

            if (pChar == '`')
                return true;

            if (pChar == '~')
                return true;

            if (pChar == '!')
                return true;

            if (pChar == '@')
                return true;

            if (pChar == '#')
                return true;

            if (pChar == '$')
                return true;

            if (pChar == '%')
                return true;

            if (pChar == '^')
                return true;

            if (pChar == '&')
                return true;

            if (pChar == '(')
                return true;

            if (pChar == ')')
                return true;

            if (pChar == '-')
                return true;

            if (pChar == '_')
                return true;

            if (pChar == '+')
                return true;

            if (pChar == '=')
                return true;

            if (pChar == '[')
                return true;

            if (pChar == '{')
                return true;

            if (pChar == ']')
                return true;

            if (pChar == '}')
                return true;

            if (pChar == ';')
                return true;

            if (pChar == '\'')
                return true;

            if (pChar == ',')
                return true;

            if (pChar == '.')
                return true;

            return false;
        }

        /// <summary>
        /// Replaces each disallowed character with an underscore in place and keeps the length:
        /// "Q3/report:v2" becomes "Q3_report_v2", a single path segment with no separators.
        /// </summary>
        private static string GetSafeFileName(string pInput)
        {
            StringBuilder output = new StringBuilder(pInput);
            for (int i = 0; i < output.Length; i++)
            {
                if (!IsSafePathChar(output[i]))
                    output[i] = '_';
            }

            return output.ToString();
        }
    }
}
