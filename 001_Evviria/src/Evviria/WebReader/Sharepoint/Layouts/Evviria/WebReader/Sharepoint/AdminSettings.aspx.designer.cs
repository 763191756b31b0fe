using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace Evviria.WebReader.Sharepoint.Layouts.Evviria.WebReader.Sharepoint
{
    public partial class AdminSettings
    {
        protected Label LabelMessage;
        protected Label LabelErrorMessage;
        protected ValidationSummary ValSummary;
        protected Label DataServerEmptyTipInfo;
        protected Label DataBaseNameEmptyTipInfo;
        protected Label DataBaseUserNameEmptyTipInfo;
        protected InputFormTextBox txtSqlIns;
        protected InputFormTextBox txtDBName;
        protected InputFormTextBox txtUser;
        protected InputFormTextBox txtPwd;
        protected Button BtnOK;
        protected Button BtnCancel;
        protected EncodedLiteral EncodedLiteral1;
        protected EncodedLiteral EncodedLiteral2;
    }
}
