/*
 * A SharePoint admin page for the conversion service application whose Guid comes in the "id"
 * query value. On the first GET, each setting is read through GetSettingValue into its text box.
 * OK then trims every box, writes each value that parses as int plus the raw path string, and
 * calls Update once after all the writes. Afterwards the page either redirects to the service
 * applications list or answers as a popup, depending on the "type" query value. ServiceApplication
 * looks up the farm object again on every access, so each read and write works on a fresh lookup.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Evviria.WebReader.Intergration.Sharepoint;
using Evviria.WebReader.Common;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using Evviria.WebReader.Intergration.Sharepoint.Helper;

namespace LorreMex.Admin
{
    /// <summary>
    /// Admin page for the conversion service application's settings. It fills the text boxes from
    /// the application's stored settings on the first request and writes them back when OK is
    /// clicked.
    /// </summary>
    public class Manage : LayoutsPageBase
    {
        /// <summary>
        /// Each setting pairs a text box with the validator that checks it; OkButton_Click acts
        /// only when every validator passes.
        /// </summary>
        protected InputFormTextBox TB_MaxQueuedConversions;
        protected InputFormCustomValidator Validator_MaxQueuedConversions;
        protected InputFormTextBox TB_ConversionRequestTimeout;
        protected InputFormCustomValidator Validator_ConversionRequestTimeout;
        protected InputFormTextBox TB_ThreaPoolMaxWorkerThreads;
        protected InputFormCustomValidator Validator_ThreaPoolMaxWorkerThreads;
        protected InputFormTextBox TB_ThreaPoolMinWorkerThreads;
        protected InputFormCustomValidator Validator_ThreaPoolMinWorkerThreads;
        protected InputFormTextBox TB_ThreaPool2MaxWorkerThreads;
        protected InputFormCustomValidator Validator_ThreaPool2MaxWorkerThreads;
        protected InputFormTextBox TB_ThreaPool2MinWorkerThreads;
        protected InputFormCustomValidator Validator_ThreaPool2MinWorkerThreads;
        protected EncodedLiteral EncodedLiteral1;
        protected EncodedLiteral EncodedLiteral2;
        protected InputFormTextBox TB_PDF_DOC_SAVE_PATH;
        protected InputFormRequiredFieldValidator Validator_PDF_DOC_SAVE_PATH;
        protected InputFormTextBox TB_DEFAULT_IMAGE_VERTICAL_DPI;
        protected InputFormCustomValidator Validator_DEFAULT_IMAGE_VERTICAL_DPI;
        protected InputFormTextBox TB_DEFAULT_IMAGE_HONRIZONTAL_DPI;
        protected InputFormCustomValidator Validator_DEFAULT_IMAGE_HONRIZONTAL_DPI;
        protected InputFormTextBox TB_MAX_IMAGE_WIDTH;
        protected InputFormCustomValidator Validator_MAX_IMAGE_WIDTH;
        protected InputFormTextBox TB_MAX_IMAGE_HEIGHT;
        protected InputFormCustomValidator Validator_MAX_IMAGE_HEIGHT;
        protected System.Web.UI.WebControls.Button OkButton;

        /// <summary>
        /// Parses the "id" query value as a Guid and looks it up in the local farm on every access.
        /// The result is null when the object found is not a ConversionServiceApplication.
        /// </summary>
        private ConversionServiceApplication ServiceApplication
        {
            get
            {
                var guid = new Guid(System.Web.HttpContext.Current.Request.QueryString["id"]);
                return SPFarm.Local.GetObject(guid) as ConversionServiceApplication;
            }
        }

        /// <summary>
        /// Returns true only for a key registered in SettingsDictionary with service storage. It
        /// tries the application's stored value first, then the registered default if that is of
        /// type T.
        /// Otherwise it returns false.
        /// </summary>
        protected bool GetSettingValue<T>(string settingKey, out T value)
        {
            // Makes an unknown key, or a key with non-service storage, come back as default(T): 0
            // for int, null for string.
            value = default(T);

            if (SharepointConfig.SettingsDictionary.ContainsKey(settingKey))
            {
                SettingItem item = SharepointConfig.SettingsDictionary[settingKey];

                if (item.StorageLocationType == SettingStorageLocationType.SLT_SERVICE)
                {
                    // A stored value on the application wins over the registered default.
                    bool bGetValue = ServiceApplication.GetSettingValue<T>(settingKey, out value);
                    if (bGetValue)
                    {
                        return true;
                    }

                    // The registered default is used only when its runtime type is T. For example,
                    // a default held as the string "10" does not match int, so the method returns
                    // false.
                    if (item.Value is T)
                    {
                        value = (T)item.Value;
                        return true; 
                    }
                }
            }
           
            return false;
        }

        /// <summary>
        /// Writes one setting on the application; OkButton_Click calls ServiceApplication.Update
        /// only after all of these writes.
        /// </summary>
        protected void SetSettingValue(string settingKey, object value)
        {
            ServiceApplication.SetSettingValue(settingKey, value, true);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Filling the boxes only on the first request keeps a postback from overwriting what
            // the user typed before OkButton_Click reads it.
            if (!IsPostBack)
            {
                // The bool results are ignored, so a key that can't be resolved shows whatever the
                // out value was left at. For an unregistered int key that is 0.
                int iTmp = 0;
                string strTmp = "";

                try
                {
                    GetSettingValue("Evviria_MaxQueuedConversions", out iTmp);
                    TB_MaxQueuedConversions.Text = iTmp.ToString();
                    GetSettingValue("Evviria_ConversionRequestTimeout", out iTmp);
                    TB_ConversionRequestTimeout.Text = iTmp.ToString();
                    GetSettingValue("Evviria_ThreaPoolMaxWorkerThreads", out iTmp);
                    TB_ThreaPoolMaxWorkerThreads.Text = iTmp.ToString();
                    GetSettingValue("Evviria_ThreaPoolMinWorkerThreads", out iTmp);
                    TB_ThreaPoolMinWorkerThreads.Text = iTmp.ToString();
                    GetSettingValue("Evviria_SlowThreaPoolMaxWorkerThreads", out iTmp);
                    TB_ThreaPool2MaxWorkerThreads.Text = iTmp.ToString();
                    GetSettingValue("Evviria_SlowThreaPoolMinWorkerThreads", out iTmp);
                    TB_ThreaPool2MinWorkerThreads.Text = iTmp.ToString();

                    // A path that resolves to null shows as an empty box, because setting
                    // TextBox.Text to null yields an empty string.
                    GetSettingValue("Evviria_PDF_DOC_SAVE_PATH", out strTmp);
                    TB_PDF_DOC_SAVE_PATH.Text = strTmp;
                    GetSettingValue("Evviria_DEFAULT_IMAGE_VERTICAL_DPI", out iTmp);
                    TB_DEFAULT_IMAGE_VERTICAL_DPI.Text = iTmp.ToString();
                    GetSettingValue("Evviria_DEFAULT_IMAGE_HONRIZONTAL_DPI", out iTmp);
                    TB_DEFAULT_IMAGE_HONRIZONTAL_DPI.Text = iTmp.ToString();
                    GetSettingValue("Evviria_MAX_IMAGE_WIDTH", out iTmp);
                    TB_MAX_IMAGE_WIDTH.Text = iTmp.ToString();
                    GetSettingValue("Evviria_MAX_IMAGE_HEIGHT", out iTmp);
                    TB_MAX_IMAGE_HEIGHT.Text = iTmp.ToString();
                }
                catch (System.Exception exception)
                {
                    // Logs with context and rethrows, so the page still fails on a load error.
                    Logger.Error("Unexpected exception while loading custom settings of service application.", exception);
                    throw exception;
                }
            }
        }

        protected void OkButton_Click(object sender, EventArgs e)
        {
            // Page.IsValid reflects the validators; when it is false, nothing is written.
            if (Page.IsValid)
            {
                int iTmp = 0;
                string strTmp = "";

                try
                {
                    strTmp = TB_MaxQueuedConversions.Text.Trim();
                    // Text that doesn't parse, such as "" or "12a", is skipped and the stored
                    // value stays unchanged. Text such as " 42 " becomes 42.
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_MaxQueuedConversions", iTmp);
                    }

                    strTmp = TB_ConversionRequestTimeout.Text.Trim();
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_ConversionRequestTimeout", iTmp);
                    }

                    strTmp = TB_ThreaPoolMaxWorkerThreads.Text.Trim();
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_ThreaPoolMaxWorkerThreads", iTmp);
                    }

                    strTmp = TB_ThreaPoolMinWorkerThreads.Text.Trim();
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_ThreaPoolMinWorkerThreads", iTmp);
                    }

                    strTmp = TB_ThreaPool2MaxWorkerThreads.Text.Trim();
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_SlowThreaPoolMaxWorkerThreads", iTmp);
                    }

                    strTmp = TB_ThreaPool2MinWorkerThreads.Text.Trim();
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_SlowThreaPoolMinWorkerThreads", iTmp);
                    }

                    strTmp = TB_PDF_DOC_SAVE_PATH.Text.Trim();
                    // The path is written as typed after trimming, with no parse step, so an empty
                    // box stores an empty string.
                    SetSettingValue("Evviria_PDF_DOC_SAVE_PATH", strTmp);

                    strTmp = TB_DEFAULT_IMAGE_VERTICAL_DPI.Text.Trim();
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_DEFAULT_IMAGE_VERTICAL_DPI", iTmp);
                    }

                    strTmp = TB_DEFAULT_IMAGE_HONRIZONTAL_DPI.Text.Trim();
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_DEFAULT_IMAGE_HONRIZONTAL_DPI", iTmp);
                    }

                    strTmp = TB_MAX_IMAGE_WIDTH.Text.Trim();
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_MAX_IMAGE_WIDTH", iTmp);
                    }

                    strTmp = TB_MAX_IMAGE_HEIGHT.Text.Trim();
                    if (int.TryParse(strTmp, out iTmp))
                    {
                        SetSettingValue("Evviria_MAX_IMAGE_HEIGHT", iTmp);
                    }
                    // Runs after all settings are written, so it sees the new values.
                    ServiceApplication.Update();
                }
                catch (System.Exception exception)
                {
                    // Logs with context and rethrows; because Update comes last in the try, a
                    // failure there or earlier leaves the redirect unreached.
                    Logger.Error("Unexpected exception while saving custom settings of service application.", exception);
                    throw exception;
                }
            }
            // An invalid page stays, so its validators' errors show.
            if (!Page.IsValid)
            {
                return;
            }
            // "manage" sends the user back to the service applications list; any other value
            // answers the request as a popup dialog through SendResponseForPopUI.
            if (System.Web.HttpContext.Current.Request.QueryString["type"].Equals("manage"))
            {
                Response.Redirect("/_admin/ServiceApplications.aspx");
            }
            else
            {
                SendResponseForPopUI();
            }

        }
        /// <summary>
        /// Cancel leads to the same list page that a successful "manage" save redirects to.
        /// </summary>
        public override string PageToRedirectOnCancel
        {
        	get { return "/_admin/ServiceApplications.aspx"; }
        }
    }
}
