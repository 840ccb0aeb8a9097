/*
 * Represents one palm biometric template and converts it between three forms: the tab-separated
 * tag list a terminal sends, a DATA UPDATE command line for the terminal, and a binary record that
 * PalmTemplates packs for base64 transport. The record is a 2-byte length, a 1-byte index, 2-byte
 * major and minor versions and the raw template bytes; ToByteArray writes it and FromByteArray
 * reads it back from just after the length.
 */
using System;

namespace LanleTor.Server
{
    class PalmTemplate
    {
        public byte Index { get; set; }

        public int MajorVer { get; set; }

        public int MinorVer { get; set; }

        public byte[] Template { get; set; }

        /// <summary>
        /// Each tab-separated field has its spaces removed and is matched by tag through
        /// Tool.GetTagValue. The line is accepted only when a valid tag parses true and a type tag
        /// equal to 8 was seen; any other type rejects it at once. Index, versions and template are
        /// stored on this object as they are met, even if the line is later rejected.
        /// </summary>
        public bool FromDeviceRequest(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            string[] strTab = line.Split('\t');
            if (strTab == null || strTab.Length < 1)
            {
                return false;
            }

            bool bValid = false;
            int templateType = 0;

            string strFind;

            foreach (string strTag in strTab)
            {
                if (string.IsNullOrWhiteSpace(strTag))
                {
                    continue;
                }

                string trim = strTag.Trim();
                string aux = trim.Replace(" ", "");

                strFind = Tool.GetTagValue(aux, "index");
                if (!string.IsNullOrWhiteSpace(strFind))
                {
                    Index = Tool.ToByte(strFind);
                    continue;
                }

                strFind = Tool.GetTagValue(aux, "valid");
                if (!string.IsNullOrWhiteSpace(strFind))
                {
                    bValid = Tool.ToBool(strFind);
                    continue;
                }

                strFind = Tool.GetTagValue(aux, "majorver");
                if (!string.IsNullOrWhiteSpace(strFind))
                {
                    MajorVer = Tool.ToInt(strFind);
                    continue;
                }

                strFind = Tool.GetTagValue(aux, "minorver");
                if (!string.IsNullOrWhiteSpace(strFind))
                {
                    MinorVer = Tool.ToInt(strFind);
                    continue;
                }

                strFind = Tool.GetTagValue(aux, "type");
                if (!string.IsNullOrWhiteSpace(strFind))
                {
                    templateType = Tool.ToInt(strFind);
                    if (templateType != 8)
                    {
                        return false;
                    }
                }

                strFind = Tool.GetTagValue(aux, "tmp");
                if (!string.IsNullOrWhiteSpace(strFind))
                {
                    // Convert.FromBase64String throws FormatException on a malformed tmp value,
                    // and nothing in this method catches it.
                    Template = Convert.FromBase64String(strFind);
                    continue;
                }
            }

            if (bValid && templateType == 8)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With bFirst the text starts with DATA UPDATE biodata; otherwise only the tab-separated
        /// fields are produced. No is fixed at 0, Valid 1, Duress 0, Type 8 and Format 0, and
        /// Template must be non-null or Convert.ToBase64String throws.
        /// </summary>
        public string ToUpdateCommand(string userId, bool bFirst)
        {
            if (bFirst)
            {
                return string.Format("DATA UPDATE {0} Pin={1}\tNo=0\tIndex={2}\tValid=1\tDuress=0\tType=8\tMajorVer={3}\tMinorVer={4}\tFormat=0\tTmp={5}",
                    Constants.Table_BioData,
                    userId,
                    Index,
                    MajorVer,
                    MinorVer,
                    Convert.ToBase64String(Template));
            }
            else
            {
                return string.Format("Pin={0}\tNo=0\tIndex={1}\tValid=1\tDuress=0\tType=8\tMajorVer={2}\tMinorVer={3}\tFormat=0\tTmp={4}",
                    userId,
                    Index,
                    MajorVer,
                    MinorVer,
                    Convert.ToBase64String(Template));
            }
        }

        /// <summary>
        /// Returns null for a missing template or one under 21 bytes, matching ByteArraySize
        /// returning 0. Example: a 1000-byte template gives a 1007-byte array whose length field
        /// holds 1005, the bytes after the field itself.
        /// </summary>
        public byte[] ToByteArray()
        {
            if (Template == null || Template.Length < 21)
            {
                return null;
            }

            short iSize = ByteArraySize;
            byte[] byteData = new byte[iSize];

            // -- Size of package
            byte[] by = Tool.ShortToByteArray((short)(iSize - 2));
            Buffer.BlockCopy(by, 0, byteData, 0, by.Length);

            // Index
            byteData[2] = Index;

            // MajorVer
            by = Tool.ShortToByteArray((short)MajorVer);
            Buffer.BlockCopy(by, 0, byteData, 3, by.Length);

            // MinorVer
            by = Tool.ShortToByteArray((short)MinorVer);
            Buffer.BlockCopy(by, 0, byteData, 5, by.Length);

            // Template
            Buffer.BlockCopy(Template, 0, byteData, 7, Template.Length);

            return byteData;
        }

        /// <summary>
        /// iOffset points at the index byte just past the length field, and iSize is that field's
        /// value, so the template gets iSize - 5 bytes: 1000 for a length of 1005. Index must be 0
        /// to 9. The 40-byte check covers the whole buffer, not this record; PalmTemplates checks
        /// record bounds before calling.
        /// </summary>
        public bool FromByteArray(byte[] byteData, int iOffset, int iSize)
        {
            if (byteData == null || byteData.Length < 40)
            {
                return false;
            }

            Index = byteData[iOffset];
            if (Index < 0 || Index > 9)
            {
                return false;
            }

            byte[] by = new byte[2];
            Buffer.BlockCopy(byteData, iOffset + 1, by, 0, 2);
            MajorVer = Tool.ByteArrayToShort(by);

            Buffer.BlockCopy(byteData, iOffset + 3, by, 0, 2);
            MinorVer = Tool.ByteArrayToShort(by);

            int iSizeTemplate = iSize - 5;
            Template = new byte[iSizeTemplate];
            Buffer.BlockCopy(byteData, iOffset + 5, Template, 0, iSizeTemplate);

            return true;
        }

        public short ByteArraySize
        {
            get
            {
                if (Template == null || Template.Length < 21)
                {
                    return 0;
                }

                // Adds the 7 header bytes to the template length; PalmTemplates.ToBase64String
                // sums this over all templates to size its buffer.
                return (short)(7 + Template.Length);
            }
        }
    }
}
