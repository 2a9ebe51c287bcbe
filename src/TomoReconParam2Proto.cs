using Google.Protobuf;
using Google.Protobuf.Reflection;
using MPHRecon;
using NovelPathHelper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TalneVia
{
    public class TomoReconParam2Proto
    {
        /// <summary>
        /// Returns the text between the first begin mark and the end mark after it, or an empty
        /// string when either mark is missing.
        /// </summary>
        public static string MidStrEx(string source, string startstr, string endstr)
        {
            int nStart = source.IndexOf(startstr);
            if (nStart < 0)
            {
                return string.Empty;
            }
            nStart += startstr.Length;
            int nEnd = source.IndexOf(endstr, nStart);
            return nEnd < 0 ? string.Empty : source.Substring(nStart, nEnd - nStart);
        }

        /// <summary>
        /// The "Key:= value;" lines of the algorithm template, values trimmed; empty when the
        /// template is missing.
        /// </summary>
        internal static Dictionary<string, string> ReadTemplateValues()
        {
            var values = new Dictionary<string, string>();
            string strTmplFile = Path.Combine(AlgorithmHelper.AlgorithmNEMA_TemplatesPath, "SPECT_CT_RegistrationAccuracy_Template.par");
            if (!File.Exists(strTmplFile))
            {
                return values;
            }
            foreach (string line in File.ReadLines(strTmplFile))
            {
                string strKey = line.Trim(' ');
                if (strKey.Contains(":="))
                {
                    values[strKey.Substring(0, strKey.IndexOf(":="))] = MidStrEx(strKey, ":=", ";").Trim(' ');
                }
            }
            return values;
        }

        /// <summary>
        /// Creates the message's parts where missing and fills their scalar fields from the
        /// template lines whose key is the field's name. False when the template is missing.
        /// </summary>
        public static bool ParseMPHReconParam2ProtocolBuffer(ref MPHReconParam_Proto_Ex reconProto)
        {
            reconProto.ReconParam ??= new MPHReconParam();
            reconProto.FilterParam ??= new MPHFilterParam();
            Dictionary<string, string> values = ReadTemplateValues();
            foreach (IMessage part in new IMessage[] { reconProto.ReconParam, reconProto.FilterParam })
            {
                foreach (FieldDescriptor field in part.Descriptor.Fields.InDeclarationOrder())
                {
                    if (!field.IsRepeated && field.FieldType != FieldType.Message && values.TryGetValue(field.Name, out string strValue))
                    {
                        Type valueType = field.Accessor.GetValue(part).GetType();
                        field.Accessor.SetValue(part, Convert.ChangeType(strValue, valueType, CultureInfo.InvariantCulture));
                    }
                }
            }
            return values.Count > 0;
        }
    }
}
