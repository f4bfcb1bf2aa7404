/*
 * Loads plug-in settings from an XML file and builds one submitted form from the remaining
 * arguments. It then runs WritePdfPlugin through Initialize, Execute and either Commit or
 * Rollback, and returns 0 only when the final result is Successful.
 */
using System;
using System.IO;
using System.Xml;
using BralaNor.Forms.Integration;
using BralaNor.Integration.Plugins;
using BralaNor.Integration.Sdk;
using BralaNor.Transformer.Sdk;

namespace BralaNor.Integration.Examples
{
    // Does the integration server's part: hands one submitted form to WritePdfPlugin.
    // Usage: WritePdfExample.exe <instance-data.xml> [name=value ...] <page image> [<page image> ...]
    public class Program
    {
        public static int Main(string[] pArgs)
        {
            XmlDocument instanceData = new XmlDocument();
            instanceData.Load(pArgs[0]);

            SentFormData form = new SentFormData();
            for (int i = 1; i < pArgs.Length; i++)
            {
                int equals = pArgs[i].IndexOf('=');
                // An argument is a value only when '=' comes after at least one character; "=x" or
                // a plain path is read as the next page image, so page order follows argument
                // order.
                if (equals > 0)
                    form.Values[pArgs[i].Substring(0, equals)] = pArgs[i].Substring(equals + 1);
                else
                    form.Pages.Add(File.ReadAllBytes(pArgs[i]));
            }

            Dispatch dispatch = new Dispatch();
            dispatch.Forms.Add(form);

            ILogWriter log = new TextLogWriter(Console.Out);
            ProcessResult result;
            using (WritePdfPlugin plugin = new WritePdfPlugin())
            {
                plugin.Initialize(null, instanceData.DocumentElement, log);
                result = plugin.Execute(dispatch, null, log);
                // Commit's result replaces Execute's, so a failed commit still gives exit code 1.
                if (result == ProcessResult.Successful)
                    result = plugin.Commit(log);
                else
                    plugin.Rollback(log);
            }

            Console.WriteLine("Result: {0}", result);
            return result == ProcessResult.Successful ? 0 : 1;
        }
    }
}
