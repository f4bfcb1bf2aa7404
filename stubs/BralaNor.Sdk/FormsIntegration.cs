// Stands in for the BralaNor SDK (BralaNor.Forms.Integration), which can't be had: only the members that the plug-in calls,
// and the submitted form that the server would hand in.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BralaNor.Integration.Sdk;

namespace BralaNor.Forms.Integration
{
    public interface ISentFormData
    {
        // The image of the page at pIndex (from 0), or null where the form has no such page.
        byte[] GetPageImage(int pIndex);

        // The form's value of pName, or null where it has none.
        string GetValue(string pName);
    }

    public static class InterpolatedStringExpression
    {
        // Replaces every {name} in pFormat with the form's value of that name, or with an empty string where it has none.
        public static string Interpolate(string pFormat, ISentFormData pForm, object pContext, IVariableBindings pEnvironment)
        {
            return Regex.Replace(pFormat, @"\{([^{}]*)\}", m => pForm.GetValue(m.Groups[1].Value) ?? "");
        }
    }

    // Host side: a submitted form with its page images in order and its named values.
    public class SentFormData : ISentFormData
    {
        public List<byte[]> Pages { get; } = new List<byte[]>();

        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public byte[] GetPageImage(int pIndex)
        {
            return pIndex >= 0 && pIndex < this.Pages.Count ? this.Pages[pIndex] : null;
        }

        public string GetValue(string pName)
        {
            string value;
            return this.Values.TryGetValue(pName, out value) ? value : null;
        }
    }
}
