/*
 * Builds the PDF files the conversion tests upload: plain text pages through PdfPig's document
 * builder, and a form file and an encrypted file written by hand. Write lays out numbered objects,
 * records where each starts, and ends with the cross-reference table and trailer that point
 * readers back to them. With a user password it also derives a 40-bit key from the MD5 and RC4
 * helpers below, stores the owner and user entries in an Encrypt dictionary, and encrypts the one
 * content stream with a key made for that object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Evviria.Tests.Conversion
{
    /// <summary>The PDFs the conversion tests put into the library.</summary>
    public static class TestPdfs
    {
        /// <summary>"Page N text" on each of <paramref name="pages"/> A4 pages.</summary>
        public static byte[] Text(int pages)
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            // The standard Helvetica font needs no embedding, so one added font serves every page.
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            for (int i = 1; i <= pages; i++)
            {
                // Each page carries its own number, so for pages = 3 the file holds "Page 1 text",
                // "Page 2 text" and "Page 3 text"; zero pages adds none.
                builder.AddPage(PageSize.A4).AddText("Page " + i + " text", 12, new PdfPoint(72, 720), font);
            }
            return builder.Build();
        }

        /// <summary>One page with a text field "name" = "Alice", a note annotation and a bookmark.</summary>
        public static byte[] Form()
        {
            // Object 5 is both the form field listed under AcroForm and a widget annotation on the
            // page, next to the note annotation, object 9.
            return Write(null,
                "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [5 0 R] >> /Outlines 7 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Contents 4 0 R /Resources << /Font << /F1 6 0 R >> >> /Annots [5 0 R 9 0 R] >>",
                "BT /F1 12 Tf 20 250 Td (Name:) Tj ET",
                "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /V (Alice) /Rect [80 240 200 260] /P 3 0 R /F 4 >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Type /Outlines /First 8 0 R /Last 8 0 R /Count 1 >>",
                "<< /Title (Chapter One) /Parent 7 0 R /Dest [3 0 R /Fit] >>",
                "<< /Type /Annot /Subtype /Text /Rect [20 20 40 40] /Contents (Reviewed) >>");
        }

        /// <summary>One page "Secret", encrypted (RC4 40-bit) with this user password.</summary>
        public static byte[] Encrypted(string userPassword)
        {
            return Write(userPassword,
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "BT /F1 12 Tf 20 250 Td (Secret) Tj ET",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        }

        /// <summary>
        /// Appended to each password by Padded and also encrypted into the /U entry.
        /// </summary>
        private static readonly byte[] Pad = Hex("28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A");

        /// <summary>Objects 1..n (object 4 is the content stream); with a password, the standard security handler R2.</summary>
        private static byte[] Write(string userPassword, params string[] objects)
        {
            // A new GUID per file becomes both IDs in the trailer, and the first one also goes
            // into the key.
            byte[] id = Guid.NewGuid().ToByteArray(), key = null;
            string encrypt = "";
            if (userPassword != null)
            {
                // The owner entry is the padded user password RC4-encrypted with the first 5 bytes
                // of the MD5 of the padded owner password "owner".
                byte[] owner = RC4(MD5(Padded("owner")).Take(5).ToArray(), Padded(userPassword));
                // The file key hashes the padded password, the owner entry, the permission value
                // -4 as four bytes and the file ID, then keeps 5 bytes, which is 40 bits.
                key = MD5(Padded(userPassword).Concat(owner).Concat(BitConverter.GetBytes(-4)).Concat(id).ToArray()).Take(5).ToArray();
                // /P -4 must match the bytes hashed into the key above, or a reader would derive a
                // different key.
                encrypt = " /Encrypt << /Filter /Standard /V 1 /R 2 /P -4 /O <" + ToHex(owner) + "> /U <" + ToHex(RC4(key, Pad)) + "> >>";
            }
            MemoryStream pdf = new MemoryStream();
            Action<string> put = s => { byte[] b = Encoding.ASCII.GetBytes(s); pdf.Write(b, 0, b.Length); };
            put("%PDF-1.4\n");
            List<long> offsets = new List<long>();
            for (int n = 1; n <= objects.Length; n++)
            {
                // Each object's start offset is recorded before writing, in object number order,
                // for the xref table.
                offsets.Add(pdf.Position);
                if (n == 4)
                {
                    byte[] content = Encoding.ASCII.GetBytes(objects[3]);
                    if (key != null)
                    {
                        // The stream key is the MD5 of the file key plus object number 4 and
                        // generation 0 in five bytes; 5 key bytes + 5 gives the 10 kept.
                        content = RC4(MD5(key.Concat(new byte[] { 4, 0, 0, 0, 0 }).ToArray()).Take(10).ToArray(), content);
                    }
                    // /Length counts the bytes as written, which after RC4 equals the plain text's
                    // length.
                    put("4 0 obj\n<< /Length " + content.Length + " >>\nstream\n");
                    pdf.Write(content, 0, content.Length);
                    put("\nendstream\nendobj\n");
                }
                else
                {
                    put(n + " 0 obj\n" + objects[n - 1] + "\nendobj\n");
                }
            }
            long xref = pdf.Position;
            // Each entry is a 10-digit offset plus generation and type, 20 bytes with the newline;
            // entry 0 is the free head, so 9 objects give a count of 10.
            put("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
            // startxref carries the xref table's byte offset, taken just before the table was
            // written.
            put("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R /ID [<" + ToHex(id) + "> <" + ToHex(id) + ">]" + encrypt + " >>\nstartxref\n" + xref + "\n%%EOF\n");
            return pdf.ToArray();
        }

        private static byte[] Padded(string password)
        {
            // Passwords are cut or padded to exactly 32 bytes: "ab" keeps its 2 bytes followed by
            // the first 30 of Pad.
            return Encoding.ASCII.GetBytes(password).Concat(Pad).Take(32).ToArray();
        }

        private static byte[] MD5(byte[] data)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        private static byte[] RC4(byte[] key, byte[] data)
        {
            byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), result = new byte[data.Length];
            // The key schedule reuses the key bytes in turn, so a 5-byte key repeats every 5
            // positions across the 256-byte state.
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            // Each data byte is XORed with the next keystream byte, so the same call with the same
            // key both encrypts and decrypts.
            for (int k = 0, i = 0, j = 0; k < data.Length; k++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                result[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 255]);
            }
            return result;
        }

        private static byte[] Hex(string hex)
        {
            // Reads two hex digits per byte: "0A1B" gives {10, 27}.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        private static string ToHex(byte[] bytes)
        {
            // BitConverter writes "0A-1B", and the dashes are removed to give "0A1B", as the PDF
            // hex strings need.
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
