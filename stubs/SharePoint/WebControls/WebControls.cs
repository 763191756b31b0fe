// Stands in for SharePoint 2010's page base class and form controls of the application pages.
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page
    {
        public virtual string PageToRedirectOnCancel
        {
            get { return null; }
        }

        /// <summary>Answers a page shown in a dialog: closes the dialog and ends the response.</summary>
        protected void SendResponseForPopUI()
        {
            Response.Clear();
            Response.Write("<script type=\"text/javascript\">if (window.frameElement && window.frameElement.commitPopup) { window.frameElement.commitPopup(); } else { window.close(); }</script>");
            Response.End();
        }
    }

    public class InputFormTextBox : TextBox
    {
    }

    public class InputFormCustomValidator : CustomValidator
    {
    }

    public class InputFormRequiredFieldValidator : RequiredFieldValidator
    {
    }

    public class InputFormRadioButton : RadioButton
    {
    }

    /// <summary>A literal whose text is HTML-encoded.</summary>
    public class EncodedLiteral : Literal
    {
        public EncodedLiteral()
        {
            Mode = LiteralMode.Encode;
        }
    }

    public class SPControl : Control
    {
        public static SPWeb GetContextWeb(HttpContext context)
        {
            SPContext spContext = SPContext.GetContext(context);
            return spContext == null ? null : spContext.Web;
        }

    }

    /// <summary>A list of the farm's managed accounts (the service application pools' accounts), filled on Init.</summary>
    public class ManagedAccountPicker : DropDownList
    {
        protected override void OnInit(EventArgs e)
        {
            // Also called from a constructor, before the picker is on a page: the page part runs once it is.
            if (Page != null)
            {
                base.OnInit(e);
            }
            if (Items.Count == 0)
            {
                foreach (string login in new[] { SPUserToken.SystemLogin }.Concat(SPFarm.Local.Services.SelectMany(s => s.Applications)
                    .OfType<SPIisWebServiceApplication>().Where(a => (object)a.ApplicationPool != null)
                    .Select(a => a.ApplicationPool.ProcessAccount.LoginName)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    Items.Add(login);
                }
            }
        }
    }

    public class AccountPickerAndLink : Control
    {
        public AccountPickerAndLink()
        {
            AccountPicker = new ManagedAccountPicker();
        }

        protected internal ManagedAccountPicker AccountPicker { get; set; }

        protected override void CreateChildControls()
        {
            Controls.Add(AccountPicker);
        }
    }

    /// <summary>The application pool choice of a create-service-application page.</summary>
    public class IisWebServiceApplicationPoolSection : Control
    {
        protected AccountPickerAndLink AccountPickerPlusLink { get; set; }
        protected DropDownList DdlAppPoolAccounts { get; set; }
        protected InputFormRadioButton RadUseExistingAppPool { get; set; }
        protected InputFormRadioButton RadPredefinedAppPoolAccount { get; set; }
        protected TextBox TxtAppPoolId { get; set; }

        /// <summary>The pool named in the box if the farm has it, else a new pool of that name run by the chosen account.</summary>
        public SPIisWebServiceApplicationPool GetOrCreateApplicationPool()
        {
            SPIisWebServiceApplicationPool pool = SPIisWebServiceApplicationPool.GetInstance(SPFarm.Local, TxtAppPoolId.Text);
            if ((object)pool == null)
            {
                string account = RadPredefinedAppPoolAccount.Checked ? DdlAppPoolAccounts.SelectedValue : AccountPickerPlusLink.AccountPicker.SelectedValue;
                pool = SPIisWebServiceApplicationPool.Create(SPFarm.Local, TxtAppPoolId.Text, new SPProcessAccount(account));
                pool.Update();
            }
            return pool;
        }

        // Built on Init, as the controls of a user control are, so that posted values reach them.
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {
            foreach (Control c in new Control[] { RadUseExistingAppPool, TxtAppPoolId, RadPredefinedAppPoolAccount, DdlAppPoolAccounts, AccountPickerPlusLink })
            {
                if (c != null)
                {
                    Controls.Add(c);
                }
            }
        }
    }
}
