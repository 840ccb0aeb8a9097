/*
 * Keeps a list of palm templates and fills it from either terminal lines, each parsed through
 * PalmTemplate.FromDeviceRequest, or a base64 blob of binary records. ToBase64String produces that
 * same blob, a 4-byte total size followed by each template's record, so FromSolnovanRequest can
 * read back what it writes. The list is kept sorted and unique by Index only on the terminal-line
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleTor.Server
{
    class PalmTemplates
    {
        public List<PalmTemplate> Templates { get; set; }

        public PalmTemplates()
        {
            Templates = new List<PalmTemplate>();
        }

        public void Clear()
        {
            Templates.Clear();
        }

        /// <summary>
        /// Does not clear first, so parsed lines add to what the list holds, and the result is true
        /// whenever the list is non-empty afterwards, even if no line in this body parsed. Lines
        /// are split on newline and trimmed; lines that do not parse are skipped.
        /// </summary>
        public bool FromDeviceRequest(string requestBody)
        {
            if (string.IsNullOrWhiteSpace(requestBody))
            {
                return false;
            }

            string[] lines = requestBody.Split('\n');
            if (lines == null || lines.Length < 1)
            {
                return false;
            }

            foreach (string aux in lines)
            {
                if (string.IsNullOrWhiteSpace(aux))
                {
                    continue;
                }

                string line = aux.Trim();
                PalmTemplate template = new PalmTemplate();

                if (template.FromDeviceRequest(line))
                {
                    //se decodifico correctamente, lo guardamos.
                    AddTemplate(template);
                }
            }

            return (Templates.Count > 0);
        }

        /// <summary>
        /// Replaces any entry with the same Index, then re-sorts by Index: for indexes 3, 1, 3
        /// arriving in that order the list ends as 1 followed by the second 3.
        /// </summary>
        private void AddTemplate(PalmTemplate template)
        {
            if (template == null)
            {
                return;
            }

            //exclusion
            foreach (PalmTemplate tp in Templates)
            {
                if (tp.Index == template.Index)
                {
                    Templates.Remove(tp);
                    break;
                }
            }

            //agregamos
            Templates.Add(template);

            //ordenamos
            if (Templates.Count > 1)
            {
                Templates = Templates.OrderBy(r => r.Index).ToList();
            }
        }

        /// <summary>
        /// Clears first, so rejected input leaves the list empty. The leading 4 bytes give the size
        /// of everything after them, which must be at least 21 and fit the buffer. Each record then
        /// starts with a 2-byte length of at least 200 that must not run past the end: at offset 4
        /// with a total of 1007, a length up to 1005 passes, and the offset then moves on by length
        /// + 2. Records that FromByteArray rejects are skipped.
        /// </summary>
        public bool FromSolnovanRequest(string requestBody)
        {
            Clear();

            if (string.IsNullOrWhiteSpace(requestBody))
            {
                return false;
            }

            Byte[] baDecoded;
            try { baDecoded = Convert.FromBase64String(requestBody); }
            catch (FormatException) { return false; }
            if (baDecoded == null || baDecoded.Length < 21)
            {
                return false;
            }

            // Total bytes readed
            byte[] by = new byte[4];
            Buffer.BlockCopy(baDecoded, 0, by, 0, 4);
            int iTotalSize = Tool.ByteArrayToInt(by);
            if (iTotalSize < 21 || iTotalSize > baDecoded.Length - 4)
            {
                return false;
            }

            int iOffset = 4;
            while (iOffset < iTotalSize)
            {
                // -- Size
                by = new byte[2];
                Buffer.BlockCopy(baDecoded, iOffset, by, 0, 2);
                int iSize = Tool.ByteArrayToShort(by);

                if (iSize < 200 || iSize > (iTotalSize - iOffset + 2))
                {
                    return false;
                }

                PalmTemplate tp = new PalmTemplate();
                if (tp.FromByteArray(baDecoded, iOffset + 2, iSize))
                {
                    Templates.Add(tp);
                }

                iOffset += iSize + 2;
            }

            return (Templates.Count > 0);
        }

        public string ToBase64String()
        {
            int iTotal = 0;
            foreach (PalmTemplate tp in Templates)
            {
                iTotal += tp.ByteArraySize;
            }

            // Templates under 21 bytes contribute 0 and are left out; a total under 41 bytes gives
            // an empty string instead of a blob.
            if (iTotal < 41)
            {
                return string.Empty;
            }

            byte[] byteData = new byte[iTotal + 4];

            Buffer.BlockCopy(Tool.IntToByteArray(iTotal), 0, byteData, 0, 4);

            int iOffset = 4;

            foreach (PalmTemplate tp in Templates)
            {
                byte[] tpArray = tp.ToByteArray();

                if (tpArray != null)
                {
                    Buffer.BlockCopy(tpArray, 0, byteData, iOffset, tpArray.Length);
                    iOffset += tpArray.Length;
                }
            }

            return Convert.ToBase64String(byteData);
        }
    }
}
