/*
 * Bundles the task context, manifest request, PDF-to-image wrapper and form widget parser into one
 * object so they travel together. The constructor stores each argument as given, without null
 * checks.
 */
using Evviria.HtmlReader.BLL.CallDll;

namespace Evviria.WebReader.Conversion.Framework
{
    public class BatchConvertContext
    {
        public TaskContext CurrentTaskContext;
        public DocMainfestRequest CurrentRequest;
        public FXPDF2ImgWrapper Pdf2imgCom;
        public FormWidgetParse FormParserCom;
        public BatchConvertContext(TaskContext taskContext, DocMainfestRequest request, FXPDF2ImgWrapper pdf2img, FormWidgetParse formParser)
        {
            CurrentTaskContext = taskContext;
            CurrentRequest = request;
            Pdf2imgCom = pdf2img;
            FormParserCom = formParser;
        }
    }
}
