/*
 * Central administration page that edits one web application's viewer settings: watermark type,
 * content and styling, and the viewer's feature bitmask. The web application is named by the "ID"
 * query-string value on every request. On the first request, each control is filled from the web
 * application's property bag, falling back to the defaults in SharepointConfig.SettingsDictionary.
 * On a valid OK postback the controls are written back into the same property bag, saved with a
 * single Update, and the browser is sent to the web application list.
 */
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Evviria.WebReader.Common;
using Evviria.WebReader.Intergration.Sharepoint;
using System.Web.UI.WebControls;

namespace Evviria.WebReader.Sharepoint.Admin
{
    public class WebApplicationsProperties : LayoutsPageBase
    {
        protected CheckBox CB_Addwatermark;
        protected RadioButton RB_StaticWatermark;
        protected TextBox TB_Staticwatermark;
        protected RadioButton RB_DynamicWatermarkAccount;
        protected RadioButton RB_DynamicWatermarkDate;
        protected RadioButton RB_DynamicWatermarkIp;
        protected DropDownList DDL_WatermarkMoreContent_Font;
        protected TextBox TB_WatermarkMoreContent_FontSize;
        protected CustomValidator Validator_WatermarkMoreContent_FontSize;
        protected TextBox TB_WatermarkMoreContent_Rotation;
        protected CustomValidator Validator_WatermarkMoreContent_Rotation;
        protected TextBox TB_WatermarkMoreContent_Color;
        protected TextBox TB_WatermarkMoreContent_Scaling;
        protected CustomValidator Validator_WatermarkMoreContent_Scaling;
        protected CheckBox CB_AnnotationSupported;
        protected CheckBox CB_FindSupported;
        protected CheckBox CB_ThumbnailSupported;
        protected CheckBox CB_BookmarkSupported;
        protected CheckBox CB_PropertiesSupported;
        protected CheckBox CB_MenuSupported;
        protected CheckBox CB_ToolbarSupported;
        protected CheckBox CB_FormSupported;
        protected CheckBox CB_TextSelectionSupported;
        protected Button OkButton;
        protected EncodedLiteral EncodedLiteral1;
        protected EncodedLiteral EncodedLiteral2;

        /// <summary>
        /// Set from the query string in Page_Load on every request, including postbacks, because
        /// the WebApplication getter needs it again when OkButton_Click runs.
        /// </summary>
        private string _webAppId;
        private SPWebApplication _webApplication;
        /// <summary>
        /// Resolved from the farm on first access and kept, so the settings written and the
        /// Update() that saves them use one object; _webAppId must hold a GUID string or the Guid
        /// constructor throws.
        /// </summary>
        private SPWebApplication WebApplication
        {
            get
            {
                return _webApplication ?? (_webApplication = SPFarm.Local.GetObject(new Guid(_webAppId)) as SPWebApplication);
            }
        }

        /// <summary>
        /// Returns true only for a key listed in SharepointConfig.SettingsDictionary with SLT_WEB
        /// storage whose value, taken from the property bag or else from the item's default, is
        /// exactly of type T. In every other case value stays default(T): 0 for numbers, null for
        /// strings. For example, an int stored under a key read with T = float fails the "is T"
        /// test and yields 0.
        /// </summary>
        protected bool GetSettingValue<T>(string settingKey, out T value)
        {
            value = default(T);
            if (SharepointConfig.SettingsDictionary.ContainsKey(settingKey))
            {
                SettingItem item = SharepointConfig.SettingsDictionary[settingKey];
                if (item.StorageLocationType == SettingStorageLocationType.SLT_WEB)
                {
                    object val = null;
                    SPWebApplication webApp = WebApplication;
                    if (webApp.Properties.ContainsKey(settingKey))
                    {
                        val = webApp.Properties[settingKey];
                    }
                    else
                    {
                        val = item.Value;
                    }

                    if (val is T)
                    {
                        value = (T)val;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only changes the in-memory property bag of the cached WebApplication; nothing is saved
        /// until WebApplication.Update() in OkButton_Click.
        /// </summary>
        protected void SetSettingValue(string settingKey, object value)
        {
            SPWebApplication web = WebApplication;
            if (web.Properties.ContainsKey(settingKey))
            {
                web.Properties[settingKey] = value;
            }
            else
            {
                web.Properties.Add(settingKey, value);
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            _webAppId = Request.QueryString["ID"];
            // Both null and empty IDs are refused before any other work, so the page cannot run
            // without a target web application.
            if (_webAppId == null || _webAppId == "")
            {
                throw new SPException("Specify the Web Application ID");
            }

            // Controls are filled only on the first request; on a postback, the posted values are
            // kept so OkButton_Click reads what the user entered.
            if (!IsPostBack)
            {
                try
                {
                    int intValue = 0;
                    uint uintValue = 0;
                    float floatValue = 0;
                    
                    // A missing or non-int setting leaves intValue at 0, and the controls below
                    // are set from that 0.
                    GetSettingValue("Evviria_WatermarkType", out intValue);
                    CB_Addwatermark.Checked = (intValue != EDynamicWatermarkType.UnknownDynamicWatermark ? true : false);
                    // The static option is also preselected when the watermark is off, so it is
                    // the default choice when the checkbox is turned on.
                    RB_StaticWatermark.Checked = (intValue == EDynamicWatermarkType.CustomContentWatermark || intValue == EDynamicWatermarkType.UnknownDynamicWatermark);
                    RB_DynamicWatermarkAccount.Checked = intValue == EDynamicWatermarkType.AccountDynamicWatermark;
                    RB_DynamicWatermarkDate.Checked = intValue == EDynamicWatermarkType.DateDynamicWatermark;
                    RB_DynamicWatermarkIp.Checked = intValue == EDynamicWatermarkType.IPDynamicWatermark;

                    if (RB_StaticWatermark.Checked == false)
                    {
                        // Only an HTML attribute is added, so the box is disabled in the browser
                        // while the server control keeps its text.
                        TB_Staticwatermark.Attributes["disabled"] = "disabled";
                    }

                    string strValue = "";
                    GetSettingValue("Evviria_StaticWatermarkContent", out strValue);
                    TB_Staticwatermark.Text = strValue;

                    System.Drawing.Text.InstalledFontCollection fonts = new System.Drawing.Text.InstalledFontCollection();
                    foreach (System.Drawing.FontFamily font in fonts.Families)
                    {
                        // The list shows the fonts installed on the web server that have a Regular
                        // style. Each item shows font.Name and has GetName(0), the name for
                        // language id 0, as its value; that value is what gets saved.
                        if (font.IsStyleAvailable(System.Drawing.FontStyle.Regular))
                            DDL_WatermarkMoreContent_Font.Items.Add(new ListItem(font.Name, font.GetName(0)));
                    }

                    GetSettingValue("Evviria_WatermarkFont", out strValue);
                    // A name that is not in the list (a font not installed here) selects nothing:
                    // ASP.NET throws for it only on a postback, and this runs on the first request.
                    DDL_WatermarkMoreContent_Font.SelectedValue = strValue;

                    GetSettingValue("Evviria_WatermarkFontSize", out intValue);
                    TB_WatermarkMoreContent_FontSize.Text = intValue.ToString();

                    GetSettingValue("Evviria_WatermarkRotation", out floatValue);
                    TB_WatermarkMoreContent_Rotation.Text = floatValue.ToString();

                    GetSettingValue("Evviria_WatermarkColor", out uintValue);
                    uintValue = global::Evviria.WebReader.Common.Utils.ColorUtils.ARGB2RGBA(uintValue);
                    // "x8" always gives eight lowercase hex digits, zero-padded on the left, so
                    // 255 is shown as "000000ff".
                    TB_WatermarkMoreContent_Color.Text = uintValue.ToString("x8");

                    GetSettingValue("Evviria_WatermarkScaling", out floatValue);
                    TB_WatermarkMoreContent_Scaling.Text = floatValue.ToString();
                    
                    GetSettingValue("Evviria_Features", out intValue);
                    // Each feature checkbox is checked when its flag's bit is set in the stored
                    // mask; a missing mask reads as 0 and leaves all of them unchecked.
                    CB_AnnotationSupported.Checked = ((EReaderPlugin.Annot & intValue) != 0);
                    CB_FindSupported.Checked = ((EReaderPlugin.FindTool & intValue) != 0);
                    CB_ThumbnailSupported.Checked = ((EReaderPlugin.Thumbnail & intValue) != 0);
                    CB_BookmarkSupported.Checked = ((EReaderPlugin.Bookmark & intValue) != 0);
                    CB_PropertiesSupported.Checked = ((EReaderPlugin.DocProperties & intValue) != 0);
                    CB_MenuSupported.Checked = ((EReaderPlugin.Menu & intValue) != 0);
                    CB_ToolbarSupported.Checked = ((EReaderPlugin.ToolBar & intValue) != 0);
                    CB_FormSupported.Checked = ((EReaderPlugin.Form & intValue) != 0);
                    CB_TextSelectionSupported.Checked = ((EReaderPlugin.TextSelection & intValue) != 0);
                }
                catch (Exception ex)
                {
                    global::Evviria.WebReader.Common.Logger.Error("Unexpected exception while loading custom settings of web application.", ex);
                    throw ex;
                }
            }
        }

        protected void OkButton_Click(object sender, EventArgs e)
        {
            // An invalid page, for example a failed font-size, rotation or scaling validator,
            // skips saving and the redirect, and the form is shown again.
            if (Page.IsValid)
            {
                try
                {
                    int intValue = 0;
                    float floatValue = 0;
                    string strValue = "";

                    int watermarktype = EDynamicWatermarkType.UnknownDynamicWatermark;
                    // The watermark details below are written only while the watermark is on; when
                    // it is off, only the type is saved and earlier font, size, rotation, color
                    // and scaling values stay in the property bag.
                    if (CB_Addwatermark.Checked == true)
                    {
                        // The radio buttons are tested in the order account, date, IP, static, and
                        // the first checked one wins. If none is checked, the type stays
                        // UnknownDynamicWatermark even though the styling values are still
                        // written.
                        if (RB_DynamicWatermarkAccount.Checked == true)
                        {
                            watermarktype = EDynamicWatermarkType.AccountDynamicWatermark;
                        }
                        else if (RB_DynamicWatermarkDate.Checked == true)
                        {
                            watermarktype = EDynamicWatermarkType.DateDynamicWatermark;
                        }
                        else if (RB_DynamicWatermarkIp.Checked == true)
                        {
                            watermarktype = EDynamicWatermarkType.IPDynamicWatermark;
                        }
                        else if (RB_StaticWatermark.Checked == true)
                        {
                            watermarktype = EDynamicWatermarkType.CustomContentWatermark;
                            strValue = TB_Staticwatermark.Text.Trim();
                            // The static text is saved only when the static option is chosen, so
                            // choosing a dynamic type keeps the previous text stored.
                            SetSettingValue("Evviria_StaticWatermarkContent", strValue);
                        }
                        SetSettingValue("Evviria_WatermarkFont", DDL_WatermarkMoreContent_Font.SelectedValue);
                        strValue = TB_WatermarkMoreContent_FontSize.Text.Trim();
                        // Text that does not parse is skipped, so the previously stored value is
                        // kept; for example, "12.5" is not an int and leaves the font size
                        // unchanged.
                        if (Int32.TryParse(strValue, out intValue))
                            SetSettingValue("Evviria_WatermarkFontSize", intValue);
                        strValue = TB_WatermarkMoreContent_Rotation.Text.Trim();
                        if (float.TryParse(strValue, out floatValue))
                            SetSettingValue("Evviria_WatermarkRotation", floatValue);
                        strValue = TB_WatermarkMoreContent_Color.Text.Trim();
                        // Parsed as hex; the page's validator keeps empty or non-hex text from
                        // reaching here. The value is converted back to ARGB to match what
                        // Page_Load reads.
                        UInt32 uintcolor = Convert.ToUInt32(strValue, 16);
                        uintcolor = global::Evviria.WebReader.Common.Utils.ColorUtils.RGBA2ARGB(uintcolor);
                        SetSettingValue("Evviria_WatermarkColor", uintcolor);
                        strValue = TB_WatermarkMoreContent_Scaling.Text.Trim();
                        if (float.TryParse(strValue, out floatValue))
                            SetSettingValue("Evviria_WatermarkScaling", floatValue);
                    }
                    // The type is saved on every valid submit, so turning the watermark off stores
                    // UnknownDynamicWatermark.
                    SetSettingValue("Evviria_WatermarkType", watermarktype);

                    // The mask is rebuilt from zero, so every bit of an unchecked feature is
                    // cleared.
                    intValue = 0;
                    if (CB_AnnotationSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.Annot;
                    }
                    if (CB_FindSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.FindTool;
                    }
                    if (CB_ThumbnailSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.Thumbnail;
                    }
                    if (CB_BookmarkSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.Bookmark;
                    }
                    if (CB_PropertiesSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.DocProperties;
                    }
                    if (CB_MenuSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.Menu;
                    }
                    if (CB_ToolbarSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.ToolBar;
                    }
                    if (CB_FormSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.Form;
                    }
                    if (CB_TextSelectionSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.TextSelection;
                    }
                    // NavigationPanel has no checkbox of its own; it is set whenever thumbnails or
                    // bookmarks are on, so checking only Bookmark saves Bookmark |
                    // NavigationPanel.
                    if (CB_ThumbnailSupported.Checked == true || CB_BookmarkSupported.Checked == true)
                    {
                        intValue |= EReaderPlugin.NavigationPanel;
                    }
                    SetSettingValue("Evviria_Features", intValue);

                    try
                    {
                        // Unsafe updates are allowed on the current web only around Update(),
                        // which saves every property-bag change made above in one call.
                        SPContext.Current.Web.AllowUnsafeUpdates = true;
                        WebApplication.Update();
                        SPContext.Current.Web.AllowUnsafeUpdates = false;
                    }
                    catch (Exception ex)
                    {
                        global::Evviria.WebReader.Common.Logger.Error("Unexpected exception while updating custom settings of web application.", ex);
                        throw ex;
                    }
                }
                catch (Exception ex)
                {
                    global::Evviria.WebReader.Common.Logger.Error("Unexpected exception while updating custom settings of web application.", ex);
                    throw ex;
                }
                // Reached only after a successful save; a failure has already been rethrown above.
                Response.Redirect("/_admin/WebApplicationList.aspx");
            }
        }

        /// <summary>
        /// Cancel goes to the same web application list as a successful save.
        /// </summary>
        public override string PageToRedirectOnCancel
        {
            get 
            {
                return "/_admin/WebApplicationList.aspx";
            }
        }
    }
}
