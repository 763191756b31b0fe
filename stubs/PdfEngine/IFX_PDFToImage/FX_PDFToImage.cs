// Stands in for the native PDF engine COM component IFX_PDFToImage.dll (type library IFX_PDFTOIMAGELib,
// class D017DC69-1B40-4FE1-AF68-361F627B0140): parses a PDF, reports pages, text, annotations and
// bookmarks as JSON and draws page images, with the members FXPDF2ImgWrapper calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using PdfEngine;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Actions;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Tokens;

[assembly: AssemblyTitle("IFX_PDFToImage")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

namespace IFX_PDFTOIMAGELib
{
    public interface FX_PDFToImage
    {
        void CloseParser();
        void SetPageTextSavePath(string wszTextSavePath);
        int CreateImages(int nStartPage, int nEndPage, float fZoom, ref string strErrorPageList, int bDrawWidget);
        int PDFPageToImg(int nPageIndex, float fZoom, int bDrawWidget, int bIngoreNoneFomrPDF, ref object pImgData, ref long nDataSize, ref int nImgFormat);
        int CreatePagesTextInfo(int nStartPage, int nEndPage);
        void getPageCount(ref int nCount);
        void GetPagesInfoList(ref string strPagesInfo);
        void ParsePDFDocument(string strDocPath, string strPassWord, ref int dwError);
        int ParsePDFStream(ref object docData, long dataLength, string password);
        void SetImageDPI(int nHorDPI, int nVerDPI);
        void SetMaxImageSize(int nMaxWidth, int nMaxHeight);
        void SetImageSavePath(string strImageSavePath);
        void SetRootCachePath(string strRootSavePath);
        int ConvertAllPage(int bConvertFormPage);
        void GetUserPermissions(ref int nPermission);
        void GetBookmarkInfoList(ref string strBookmarkInfo);
        void GetDocProperty(ref string strFileProperty);
        void GetAnnotsInfo(ref string szAnnotsInfo);
        void SetWaterMarkColor(uint dwColor);
        void SetWaterMarkRotation(float fRotation);
        void SetWaterMarkContent(string wszContent);
        void SetWaterMarkFontName(string wszFontName);
        void SetWaterMark(int bWaterMark);
        void SetWaterMarkFontSize(float fFontSize);
        void SetWaterMarkScale(float fScale);
        void SetWaterMarkType(int nWMKType);
        void SetWaterMarkOpcity(float fOpcity);
        void SetWaterMarkFileSrc(string szFilePath);
        int GetDocType();
        int GetPageText(int pageIndex, ref string strPageText);
    }

    /// <summary>
    /// Page indexes are 0-based. Images are PNG (format code 1) of page size × zoom × DPI / 72, shrunk
    /// to fit the maximum size; a zoom of 0 or less gives a thumbnail that fits 200 × 200 pixels.
    /// </summary>
    [ComVisible(true), Guid("D017DC69-1B40-4FE1-AF68-361F627B0140"), ClassInterface(ClassInterfaceType.None)]
    public class FX_PDFToImageClass : FX_PDFToImage, IDisposable
    {
        const int DefaultDpi = 96, DefaultMaxSize = 4096, ThumbSize = 200, PngFormat = 1;
        PdfDocument _doc;
        List<Widget> _widgets;
        int _dpiH = DefaultDpi, _dpiV = DefaultDpi, _maxW = DefaultMaxSize, _maxH = DefaultMaxSize;
        string _rootPath, _imagePath, _textPath;
        int _wmOn, _wmType;
        uint _wmColor;
        float _wmRotation, _wmFontSize = 48, _wmScale = 1, _wmOpacity = 1;
        string _wmContent, _wmFontName, _wmFile;

        /// <summary>The file name a page image is written under, the same as the reader's request for it.</summary>
        public static string ImageFileName(int page, float zoom, bool drawWidget) =>
            "bgimg_" + page + "_" + zoom.ToString(Engine.Inv) + "_" + (drawWidget ? 1 : 0);

        public void Dispose() => CloseParser();

        public void CloseParser()
        {
            _doc?.Dispose();
            _doc = null;
            _widgets = null;
        }

        public int ParsePDFStream(ref object docData, long dataLength, string password)
        {
            CloseParser();
            return Engine.Open(docData, dataLength, password, out _doc, out _);
        }

        public void ParsePDFDocument(string strDocPath, string strPassWord, ref int dwError)
        {
            object data = File.Exists(strDocPath) ? File.ReadAllBytes(strDocPath) : null;
            dwError = ParsePDFStream(ref data, data == null ? 0 : ((byte[])data).LongLength, strPassWord);
        }

        public void getPageCount(ref int nCount) => nCount = _doc?.NumberOfPages ?? 0;

        public int GetDocType() => _doc == null ? -1 : Engine.IsXfa(_doc) ? 3 : Engine.IsForm(_doc) ? 2 : 1;

        public void GetUserPermissions(ref int nPermission)
        {
            var encrypt = _doc?.IsEncrypted == true ? Engine.Resolve(_doc, _doc.Structure.Trailer.EncryptionToken) as DictionaryToken : null;
            nPermission = Engine.Get(_doc, encrypt, "P") is NumericToken p ? p.Int : -1;
        }

        public void SetImageDPI(int nHorDPI, int nVerDPI)
        {
            _dpiH = nHorDPI > 0 ? nHorDPI : DefaultDpi;
            _dpiV = nVerDPI > 0 ? nVerDPI : DefaultDpi;
        }

        public void SetMaxImageSize(int nMaxWidth, int nMaxHeight)
        {
            _maxW = nMaxWidth > 0 ? nMaxWidth : DefaultMaxSize;
            _maxH = nMaxHeight > 0 ? nMaxHeight : DefaultMaxSize;
        }

        public void SetRootCachePath(string strRootSavePath) => _rootPath = strRootSavePath;
        public void SetImageSavePath(string strImageSavePath) => _imagePath = strImageSavePath;
        public void SetPageTextSavePath(string wszTextSavePath) => _textPath = wszTextSavePath;

        /// <summary>{"mainfest":{"pagecount":N,"pages":[{"width":w,"height":h},…]}} in points; ends with "}}".</summary>
        public void GetPagesInfoList(ref string strPagesInfo)
        {
            if (_doc == null)
                return;
            strPagesInfo = "{\"mainfest\":{\"pagecount\":" + _doc.NumberOfPages + ",\"pages\":["
                + string.Join(",", _doc.GetPages().Select(p => "{\"width\":" + Engine.Num(p.Width) + ",\"height\":" + Engine.Num(p.Height) + "}")) + "]}}";
        }

        public void GetDocProperty(ref string strFileProperty)
        {
            if (_doc == null)
                return;
            var info = _doc.Information;
            strFileProperty = "{\"title\":" + Engine.Json(info.Title) + ",\"author\":" + Engine.Json(info.Author) + ",\"subject\":" + Engine.Json(info.Subject)
                + ",\"keywords\":" + Engine.Json(info.Keywords) + ",\"creator\":" + Engine.Json(info.Creator) + ",\"producer\":" + Engine.Json(info.Producer)
                + ",\"creationdate\":" + Engine.Json(info.CreationDate) + ",\"moddate\":" + Engine.Json(info.ModifiedDate)
                + ",\"version\":" + Engine.Json(_doc.Version.ToString("0.0", Engine.Inv)) + ",\"encrypted\":" + (_doc.IsEncrypted ? "true" : "false")
                + ",\"doctype\":" + GetDocType() + "}";
        }

        /// <summary>{"annots":[{"page","type","rect":[x,y,w,h],"contents","name","modified"[,"uri"]}]}, form widgets left out.</summary>
        public void GetAnnotsInfo(ref string szAnnotsInfo)
        {
            if (_doc == null)
                return;
            var items = _doc.GetPages().SelectMany(p => p.GetAnnotations().Where(a => a.Type != AnnotationType.Widget).Select(a =>
                "{\"page\":" + (p.Number - 1) + ",\"type\":" + Engine.Json(a.Type.ToString()) + ",\"rect\":" + Rect(a.Rectangle.Left, a.Rectangle.Bottom, a.Rectangle.Width, a.Rectangle.Height)
                + ",\"contents\":" + Engine.Json(a.Content) + ",\"name\":" + Engine.Json(a.Name) + ",\"modified\":" + Engine.Json(a.ModifiedDate)
                + (a.Action is UriAction uri ? ",\"uri\":" + Engine.Json(uri.Uri) : "") + "}"));
            szAnnotsInfo = "{\"annots\":[" + string.Join(",", items) + "]}";
        }

        /// <summary>[{"title","page" (0-based, -1 when not in this document),"children":[…]}].</summary>
        public void GetBookmarkInfoList(ref string strBookmarkInfo)
        {
            if (_doc == null)
                return;
            strBookmarkInfo = _doc.TryGetBookmarks(out Bookmarks bookmarks, false) ? Bookmarks(bookmarks.Roots) : "[]";
        }

        static string Bookmarks(IEnumerable<BookmarkNode> nodes) => "[" + string.Join(",", nodes.Select(n =>
            "{\"title\":" + Engine.Json(n.Title) + ",\"page\":" + ((n as DocumentBookmarkNode)?.PageNumber - 1 ?? -1) + ",\"children\":" + Bookmarks(n.Children) + "}")) + "]";

        static string Rect(double x, double y, double w, double h) => "[" + Engine.Num(x) + "," + Engine.Num(y) + "," + Engine.Num(w) + "," + Engine.Num(h) + "]";

        /// <summary>
        /// {"pagenum":N,"texts":[{"li":line,"oi":first item,"ci":first char,"cs":[[x,y,w,h,code],…]}]}: one
        /// object per word, boxes in PDF space (y is the bottom). Words on one line are one item and one
        /// char (a space) apart; a new line starts at the next item and two chars on ("\r\n").
        /// </summary>
        public int GetPageText(int pageIndex, ref string strPageText)
        {
            if (_doc == null)
                return Engine.ErrHandle;
            if (pageIndex < 0 || pageIndex >= _doc.NumberOfPages)
                return Engine.ErrParam;
            var sb = new StringBuilder("{\"pagenum\":" + pageIndex + ",\"texts\":[");
            int li = 0, oi = 0, ci = 0;
            UglyToad.PdfPig.Content.Word prev = null;
            foreach (var word in _doc.GetPage(pageIndex + 1).GetWords().Where(w => w.Letters.Count > 0 && !string.IsNullOrWhiteSpace(w.Text)))
            {
                if (prev != null)
                {
                    bool newLine = Math.Abs(word.Letters[0].StartBaseLine.Y - prev.Letters[0].StartBaseLine.Y) > prev.BoundingBox.Height / 2
                        || word.BoundingBox.Left < prev.BoundingBox.Left;
                    if (newLine) { li++; ci += 2; } else { oi++; ci++; }
                    sb.Append(',');
                }
                sb.Append("{\"li\":" + li + ",\"oi\":" + oi + ",\"ci\":" + ci + ",\"cs\":[");
                int n = 0;
                foreach (var letter in word.Letters.Where(l => !string.IsNullOrEmpty(l.Value)))
                {
                    double x = letter.StartBaseLine.X, w = (letter.EndBaseLine.X - x) / letter.Value.Length;
                    foreach (char c in letter.Value)
                    {
                        sb.Append(n++ > 0 ? "," : "").Append(Rect(x, word.BoundingBox.Bottom, w, word.BoundingBox.Height).TrimEnd(']')).Append("," + (int)c + "]");
                        x += w;
                    }
                }
                sb.Append("]}");
                oi += n;
                ci += n;
                prev = word;
            }
            strPageText = sb.Append("]}").ToString();
            return Engine.Ok;
        }

        /// <summary>bIngoreNoneFomrPDF needs no handling: only form fields are drawn as widgets.</summary>
        public int PDFPageToImg(int nPageIndex, float fZoom, int bDrawWidget, int bIngoreNoneFomrPDF, ref object pImgData, ref long nDataSize, ref int nImgFormat)
        {
            if (_doc == null)
                return Engine.ErrHandle;
            if (nPageIndex < 0 || nPageIndex >= _doc.NumberOfPages)
                return Engine.ErrParam;
            byte[] png = PageImage(nPageIndex, fZoom, bDrawWidget != 0);
            pImgData = png;
            nDataSize = png.LongLength;
            nImgFormat = PngFormat;
            return Engine.Ok;
        }

        byte[] PageImage(int index, float zoom, bool drawWidget)
        {
            var page = _doc.GetPage(index + 1);
            double sx = zoom > 0 ? zoom * _dpiH / 72.0 : ThumbSize / Math.Max(page.Width, page.Height);
            double sy = zoom > 0 ? zoom * _dpiV / 72.0 : sx;
            double fit = Math.Min(1, Math.Min(_maxW / (page.Width * sx), _maxH / (page.Height * sy)));
            var widgets = drawWidget ? (_widgets = _widgets ?? Engine.GetWidgets(_doc, null)).Where(w => w.Page == index) : null;
            return Engine.Render(page, sx * fit, sy * fit, true, widgets, DrawWatermark);
        }

        /// <summary>
        /// Writes every page's files into the root cache path, under the names the reader's requests
        /// look up: "pagetext_{page}", "bgimg_{page}_{zoom}_{drawWidget}" for zoom 1 and the thumbnail
        /// (-1), with widgets drawn and, for a form when bConvertFormPage is set, also without; then
        /// "annots" and "bookmark".
        /// </summary>
        public int ConvertAllPage(int bConvertFormPage)
        {
            if (_doc == null)
                return Engine.ErrHandle;
            try
            {
                Directory.CreateDirectory(_rootPath);
                var drawModes = bConvertFormPage != 0 && Engine.IsForm(_doc) ? new[] { true, false } : new[] { true };
                for (int i = 0; i < _doc.NumberOfPages; i++)
                {
                    string text = "";
                    GetPageText(i, ref text);
                    File.WriteAllText(Path.Combine(_rootPath, "pagetext_" + i), text);
                    foreach (float zoom in new[] { 1f, -1f })
                        foreach (bool draw in drawModes)
                            File.WriteAllBytes(Path.Combine(_rootPath, ImageFileName(i, zoom, draw)), PageImage(i, zoom, draw));
                }
                string annots = "", bookmarks = "";
                GetAnnotsInfo(ref annots);
                GetBookmarkInfoList(ref bookmarks);
                File.WriteAllText(Path.Combine(_rootPath, "annots"), annots);
                File.WriteAllText(Path.Combine(_rootPath, "bookmark"), bookmarks);
                return Engine.Ok;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return Engine.ErrFile;
            }
        }

        /// <summary>Writes the images of pages nStartPage..nEndPage into the image save path (else the root); failed pages are listed.</summary>
        public int CreateImages(int nStartPage, int nEndPage, float fZoom, ref string strErrorPageList, int bDrawWidget)
        {
            if (_doc == null)
                return Engine.ErrHandle;
            if (nStartPage < 0 || nEndPage >= _doc.NumberOfPages || nStartPage > nEndPage)
                return Engine.ErrParam;
            var failed = new List<int>();
            for (int i = nStartPage; i <= nEndPage; i++)
            {
                try
                {
                    string dir = _imagePath ?? _rootPath;
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(Path.Combine(dir, ImageFileName(i, fZoom, bDrawWidget != 0)), PageImage(i, fZoom, bDrawWidget != 0));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    failed.Add(i);
                }
            }
            strErrorPageList = string.Join(",", failed);
            return failed.Count == 0 ? Engine.Ok : Engine.ErrFile;
        }

        /// <summary>Writes the text JSON of pages nStartPage..nEndPage, one page a line, into the page text save path (a file).</summary>
        public int CreatePagesTextInfo(int nStartPage, int nEndPage)
        {
            if (_doc == null)
                return Engine.ErrHandle;
            if (nStartPage < 0 || nEndPage >= _doc.NumberOfPages || nStartPage > nEndPage)
                return Engine.ErrParam;
            var lines = new List<string>();
            for (int i = nStartPage; i <= nEndPage; i++)
            {
                string text = "";
                GetPageText(i, ref text);
                lines.Add(text);
            }
            try
            {
                File.WriteAllLines(_textPath, lines);
                return Engine.Ok;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return Engine.ErrFile;
            }
        }

        public void SetWaterMark(int bWaterMark) => _wmOn = bWaterMark;
        public void SetWaterMarkType(int nWMKType) => _wmType = nWMKType;
        public void SetWaterMarkColor(uint dwColor) => _wmColor = dwColor;
        public void SetWaterMarkRotation(float fRotation) => _wmRotation = fRotation;
        public void SetWaterMarkContent(string wszContent) => _wmContent = wszContent;
        public void SetWaterMarkFontName(string wszFontName) => _wmFontName = wszFontName;
        public void SetWaterMarkFontSize(float fFontSize) => _wmFontSize = fFontSize;
        public void SetWaterMarkScale(float fScale) => _wmScale = fScale;
        public void SetWaterMarkOpcity(float fOpcity) => _wmOpacity = fOpcity;
        public void SetWaterMarkFileSrc(string szFilePath) => _wmFile = szFilePath;

        /// <summary>Type 1 draws the bitmap file, any other type the text (color 0x00BBGGRR); centred, rotated, scaled, with the opacity (0..1).</summary>
        void DrawWatermark(Graphics g, int width, int height)
        {
            if (_wmOn == 0)
                return;
            int alpha = (int)(255 * Math.Max(0, Math.Min(1, _wmOpacity)));
            var state = g.Save();
            g.TranslateTransform(width / 2f, height / 2f);
            g.RotateTransform(-_wmRotation);
            g.ScaleTransform(_wmScale, _wmScale);
            if (_wmType == 1 && File.Exists(_wmFile))
            {
                using (var img = Image.FromFile(_wmFile))
                using (var attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(new ColorMatrix { Matrix33 = alpha / 255f });
                    g.DrawImage(img, new Rectangle(-img.Width / 2, -img.Height / 2, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, attributes);
                }
            }
            else if (!string.IsNullOrEmpty(_wmContent))
            {
                using (var brush = new SolidBrush(Color.FromArgb(alpha, (int)(_wmColor & 0xFF), (int)(_wmColor >> 8 & 0xFF), (int)(_wmColor >> 16 & 0xFF))))
                using (var font = new Font(_wmFontName ?? FontFamily.GenericSansSerif.Name, _wmFontSize, GraphicsUnit.Pixel))
                {
                    var size = g.MeasureString(_wmContent, font);
                    g.DrawString(_wmContent, font, brush, -size.Width / 2, -size.Height / 2);
                }
            }
            g.Restore(state);
        }
    }
}
