/*
 * Extends the SharePoint account picker-and-link control so that the picker it uses is a
 * ManagedAccountPickerEx instead of the inherited one.
 */
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;


namespace Evviria.WebReader.Intergration.Sharepoint.Helper
{
    ///<summary>
    ///can get user's email in managed environment
    ///</summary>
    public class AccountPickerAndLinkEx : AccountPickerAndLink
    {
        public AccountPickerAndLinkEx()
        {
            // Replaces the inherited AccountPicker right after base construction, so all later use
            // of this control goes through the derived picker.
            this.AccountPicker = new ManagedAccountPickerEx();
        }
    }


}
