// Stands in for the native PDF engine COM component FormWidgetGen.dll (type library FORMWIDGETGENLib,
// class 7D0D40D6-F769-4D28-BCAF-1F8304A46457): reads an AcroForm's widgets, draws their background
// image with an XML list of them, and exports/imports form data, with the members FormWidgetParse calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using PdfEngine;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokenization.Scanner;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;

[assembly: AssemblyTitle("FormWidgetGen")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

namespace FORMWIDGETGENLib
{
    [ComImport, Guid("CCE7B684-3555-48C0-8539-08C7376CF9EB"), CoClass(typeof(FC_AcroFormWidgetGenClass))]
    public interface FC_AcroFormWidgetGen
    {
        int OpenPDFFile(string strDocPath, string strPassWord);
        int OpenPDFFileByte(ref object docData, long dataLength, string password);
        int GetPDFPageCount();
        int OutPutThumail(int nPageIndex, string strDirPath, int bOutputPageBG);
        int OutPutThumailByte(int nPageIndex, int bOutputPageBG, out object pImgData, out long nDataSize);
        string GetThumailXMLInfo();
        int SavePDFFileAs(string strSaveAsDocPath);
        int SavePDFFileAsToByte(out object pPDFFileData, out long nDataSize);
        int ExportToFDFFile(string strDocPath, string strFDFFilePath);
        int ExportToFDFFileByte(string strDocPath, out object pFdfFileData, out long nDataSize);
        int ExportToXMLFile(string strXmlFilePath, int bAddFmtInfo);
        int ExportToXMLFileByte(int bAddFmtInfo, out object pXmlFileData, out long nDataSize);
        int ImportFromFrmoFDFFile(string strFDFFilePath);
        int ImportFromFrmoFDFFileByte(ref object pFdfFileData, long nDataSize);
        int ImportFormFromXMLFile(string strXMLFilePath);
        int ImportFormFromXMLFileByte(ref object pXmlFileData, long nDataSize);
        int ConvertAllPage(string strRootPath, int bOutputPageBG);
    }

    /// <summary>
    /// Page indexes are 0-based. The widget image is a PNG of the page at 96 DPI: the widgets (boxes
    /// and values) on a transparent background, or over the page's text when bOutputPageBG is set.
    /// Imported values are kept with the open document and show in images, exports and the saved PDF.
    /// </summary>
    [ComVisible(true), Guid("7D0D40D6-F769-4D28-BCAF-1F8304A46457"), ClassInterface(ClassInterfaceType.None)]
    public class FC_AcroFormWidgetGenClass : FC_AcroFormWidgetGen, IDisposable
    {
        const int ErrParameter = 10, ErrNotOpen = 11, ErrSave = 12, ErrImportFdf = 13, ErrImportXml = 14, ErrExportFdf = 15, ErrExportXml = 16;
        const double Scale = 96 / 72.0;
        static readonly XNamespace Xfdf = "http://ns.adobe.com/xfdf/";
        PdfDocument _doc;
        byte[] _bytes;
        string _xml;
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public void Dispose()
        {
            _doc?.Dispose();
            _doc = null;
        }

        public int OpenPDFFileByte(ref object docData, long dataLength, string password)
        {
            Dispose();
            _values.Clear();
            _xml = null;
            return Engine.Open(docData, dataLength, password, out _doc, out _bytes);
        }

        public int OpenPDFFile(string strDocPath, string strPassWord)
        {
            object data = File.Exists(strDocPath) ? File.ReadAllBytes(strDocPath) : null;
            return OpenPDFFileByte(ref data, data == null ? 0 : ((byte[])data).LongLength, strPassWord);
        }

        public int GetPDFPageCount() => _doc == null ? -ErrNotOpen : _doc.NumberOfPages;

        List<Widget> Widgets() => Engine.GetWidgets(_doc, _values);

        /// <summary>Draws the page's widget image and keeps the page's widget XML for GetThumailXMLInfo.</summary>
        public int OutPutThumailByte(int nPageIndex, int bOutputPageBG, out object pImgData, out long nDataSize)
        {
            pImgData = null;
            nDataSize = 0;
            if (_doc == null)
                return ErrNotOpen;
            if (nPageIndex < 0 || nPageIndex >= _doc.NumberOfPages)
                return ErrParameter;
            var page = _doc.GetPage(nPageIndex + 1);
            var widgets = Widgets().Where(w => w.Page == nPageIndex).ToList();
            _xml = WidgetXml(page.CropBox.Bounds, widgets);
            byte[] png = Engine.Render(page, Scale, Scale, bOutputPageBG != 0, widgets);
            pImgData = png;
            nDataSize = png.LongLength;
            return Engine.Ok;
        }

        /// <summary>
        /// &lt;Widgets&gt;&lt;Widget Name Type Left Top Width Height Value Flags MaxLen [OnValue]&gt;&lt;Option Value&gt;text&lt;/Option&gt;…
        /// with positions in points from the page's top left corner.
        /// </summary>
        static string WidgetXml(PdfRectangle box, IEnumerable<Widget> widgets) =>
            new XElement("Widgets", widgets.Select(w => new XElement("Widget",
                new XAttribute("Name", w.Name), new XAttribute("Type", w.Type),
                new XAttribute("Left", Engine.Num(w.Rect.Left - box.Left)), new XAttribute("Top", Engine.Num(box.Top - w.Rect.Top)),
                new XAttribute("Width", Engine.Num(w.Rect.Width)), new XAttribute("Height", Engine.Num(w.Rect.Height)),
                new XAttribute("Value", w.Value), new XAttribute("Flags", w.Flags), new XAttribute("MaxLen", w.MaxLen),
                w.OnValue == null ? null : new XAttribute("OnValue", w.OnValue),
                w.Options.Select(o => new XElement("Option", new XAttribute("Value", o.Key), o.Value))))).ToString(SaveOptions.DisableFormatting);

        public string GetThumailXMLInfo() => _xml ?? "";

        public int OutPutThumail(int nPageIndex, string strDirPath, int bOutputPageBG)
        {
            int error = OutPutThumailByte(nPageIndex, bOutputPageBG, out object img, out _);
            return error != Engine.Ok ? error : Write(Path.Combine(strDirPath, "formpage" + nPageIndex + "_page.png"), (byte[])img, Engine.ErrFile);
        }

        /// <summary>Writes "formpage{page}_page.png" and "formpage{page}_page.xml" of every page into the root path.</summary>
        public int ConvertAllPage(string strRootPath, int bOutputPageBG)
        {
            if (_doc == null)
                return ErrNotOpen;
            for (int i = 0; i < _doc.NumberOfPages; i++)
            {
                int error = OutPutThumail(i, strRootPath, bOutputPageBG);
                if (error == Engine.Ok)
                    error = Write(Path.Combine(strRootPath, "formpage" + i + "_page.xml"), Encoding.UTF8.GetBytes(_xml), Engine.ErrFile);
                if (error != Engine.Ok)
                    return error;
            }
            return Engine.Ok;
        }

        static int Write(string path, byte[] data, int error)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllBytes(path, data);
                return Engine.Ok;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return error;
            }
        }

        /// <summary>The PDF with the imported values written into its fields (an encrypted PDF is returned as it was).</summary>
        public int SavePDFFileAsToByte(out object pPDFFileData, out long nDataSize)
        {
            pPDFFileData = null;
            nDataSize = 0;
            if (_doc == null)
                return ErrNotOpen;
            try
            {
                byte[] data = Engine.SaveWithValues(_doc, _bytes, _values);
                pPDFFileData = data;
                nDataSize = data.LongLength;
                return Engine.Ok;
            }
            catch (Exception)
            {
                return ErrSave;
            }
        }

        public int SavePDFFileAs(string strSaveAsDocPath)
        {
            int error = SavePDFFileAsToByte(out object data, out _);
            return error != Engine.Ok ? error : Write(strSaveAsDocPath, (byte[])data, ErrSave);
        }

        /// <summary>FDF 1.2 with one /T /V entry per field (buttons as names) and /F when a document path is given.</summary>
        public int ExportToFDFFileByte(string strDocPath, out object pFdfFileData, out long nDataSize)
        {
            pFdfFileData = null;
            nDataSize = 0;
            if (_doc == null)
                return ErrNotOpen;
            var widgets = Widgets();
            var fields = Engine.FieldValues(widgets).Select(f => (IToken)DictionaryToken.With(new Dictionary<string, IToken>
            {
                { "T", new StringToken(f.Key) },
                { "V", widgets.First(w => w.Name == f.Key).OnValue != null ? (IToken)NameToken.Create(f.Value) : new StringToken(f.Value) },
            }));
            var fdf = new Dictionary<string, IToken> { { "Fields", new ArrayToken(fields.ToList()) } };
            if (!string.IsNullOrEmpty(strDocPath))
                fdf.Add("F", new StringToken(strDocPath));
            var ms = new MemoryStream();
            byte[] head = Encoding.ASCII.GetBytes("%FDF-1.2\n1 0 obj\n"), tail = Encoding.ASCII.GetBytes("\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n");
            ms.Write(head, 0, head.Length);
            TokenWriter.Instance.WriteToken(DictionaryToken.With(new Dictionary<string, IToken> { { "FDF", DictionaryToken.With(fdf) } }), ms);
            ms.Write(tail, 0, tail.Length);
            pFdfFileData = ms.ToArray();
            nDataSize = ms.Length;
            return Engine.Ok;
        }

        public int ExportToFDFFile(string strDocPath, string strFDFFilePath)
        {
            int error = ExportToFDFFileByte(strDocPath, out object data, out _);
            return error != Engine.Ok ? error : Write(strFDFFilePath, (byte[])data, ErrExportFdf);
        }

        /// <summary>XFDF: &lt;xfdf&gt;&lt;fields&gt;&lt;field name="full.name"&gt;&lt;value&gt;…; bAddFmtInfo adds nothing.</summary>
        public int ExportToXMLFileByte(int bAddFmtInfo, out object pXmlFileData, out long nDataSize)
        {
            pXmlFileData = null;
            nDataSize = 0;
            if (_doc == null)
                return ErrNotOpen;
            var xfdf = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(Xfdf + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"),
                new XElement(Xfdf + "fields", Engine.FieldValues(Widgets()).Select(f => new XElement(Xfdf + "field", new XAttribute("name", f.Key), new XElement(Xfdf + "value", f.Value))))));
            var ms = new MemoryStream();
            using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                xfdf.Save(writer);
            pXmlFileData = ms.ToArray();
            nDataSize = ((byte[])pXmlFileData).LongLength;
            return Engine.Ok;
        }

        public int ExportToXMLFile(string strXmlFilePath, int bAddFmtInfo)
        {
            int error = ExportToXMLFileByte(bAddFmtInfo, out object data, out _);
            return error != Engine.Ok ? error : Write(strXmlFilePath, (byte[])data, ErrExportXml);
        }

        /// <summary>Takes the values of XFDF &lt;field name&gt;&lt;value&gt; elements; nested fields join their names with '.'.</summary>
        public int ImportFormFromXMLFileByte(ref object pXmlFileData, long nDataSize)
        {
            if (_doc == null)
                return ErrNotOpen;
            var bytes = pXmlFileData as byte[];
            if (bytes == null || nDataSize <= 0 || nDataSize > bytes.LongLength)
                return ErrImportXml;
            try
            {
                var root = XDocument.Load(new MemoryStream(bytes, 0, (int)nDataSize)).Root;
                foreach (var field in root.Descendants().Where(e => e.Name.LocalName == "field"))
                {
                    var value = field.Elements().FirstOrDefault(e => e.Name.LocalName == "value");
                    if (value != null)
                        _values[string.Join(".", field.AncestorsAndSelf().Where(e => e.Name.LocalName == "field").Reverse().Select(e => (string)e.Attribute("name")))] = value.Value;
                }
                return Engine.Ok;
            }
            catch (XmlException)
            {
                return ErrImportXml;
            }
        }

        public int ImportFormFromXMLFile(string strXMLFilePath)
        {
            object data = File.Exists(strXMLFilePath) ? File.ReadAllBytes(strXMLFilePath) : null;
            return ImportFormFromXMLFileByte(ref data, data == null ? 0 : ((byte[])data).LongLength);
        }

        /// <summary>Takes the /T /V pairs of the FDF's /Fields (kids join their names with '.').</summary>
        public int ImportFromFrmoFDFFileByte(ref object pFdfFileData, long nDataSize)
        {
            if (_doc == null)
                return ErrNotOpen;
            var bytes = pFdfFileData as byte[];
            if (bytes == null || nDataSize <= 0 || nDataSize > bytes.LongLength)
                return ErrImportFdf;
            try
            {
                var scanner = new CoreTokenScanner(new MemoryInputBytes(bytes.Take((int)nDataSize).ToArray()), true, new StackDepthGuard(256), ScannerScope.None, null, true, false, false);
                while (scanner.MoveNext())
                    if (scanner.CurrentToken is DictionaryToken d && d.TryGet(NameToken.Create("FDF"), out DictionaryToken fdf) && fdf.TryGet(NameToken.Fields, out ArrayToken fields))
                    {
                        ImportFdfFields(fields, null);
                        return Engine.Ok;
                    }
            }
            catch (Exception)
            {
            }
            return ErrImportFdf;
        }

        void ImportFdfFields(ArrayToken fields, string parent)
        {
            foreach (var field in fields.Data.OfType<DictionaryToken>())
            {
                string part = field.Data.TryGetValue("T", out IToken t) ? (t as IDataToken<string>)?.Data : null;
                string name = part == null ? parent : parent == null ? part : parent + "." + part;
                if (field.Data.TryGetValue("V", out IToken v) && v is IDataToken<string> value && name != null)
                    _values[name] = value.Data;
                if (field.TryGet(NameToken.Kids, out ArrayToken kids))
                    ImportFdfFields(kids, name);
            }
        }

        public int ImportFromFrmoFDFFile(string strFDFFilePath)
        {
            object data = File.Exists(strFDFFilePath) ? File.ReadAllBytes(strFDFFilePath) : null;
            return ImportFromFrmoFDFFileByte(ref data, data == null ? 0 : ((byte[])data).LongLength);
        }
    }
}
