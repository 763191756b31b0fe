/*
 * Replaces the base application pool section's controls with newly built ones preset for this
 * service. It offers a single NetworkService account choice, already selected, and leaves the
 * use-existing-pool option unchecked. The predefined-account option follows the constructor
 * argument, and the pool name is prefilled from EvviriaAPPPoolName.
 */
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace Evviria.WebReader.Intergration.Sharepoint.Helper{
	public class IisWebServiceApplicationPoolSectionEx : IisWebServiceApplicationPoolSection
	{
        /// <summary>
        /// The field is public and not read-only, so a value assigned before construction becomes
        /// the prefilled pool name.
        /// </summary>
        public static string EvviriaAPPPoolName = "Evviria PDF Web Reader Application Pool";


		public IisWebServiceApplicationPoolSectionEx(bool bPredefineAccount):base()
		{
			this.AccountPickerPlusLink = new AccountPickerAndLinkEx();  

			this.DdlAppPoolAccounts = new DropDownList();
			this.DdlAppPoolAccounts.Items.Add("NetworkService");
			this.DdlAppPoolAccounts.SelectedIndex = 0;

			this.RadUseExistingAppPool = new InputFormRadioButton();
			this.RadUseExistingAppPool.Checked=false;

			this.RadPredefinedAppPoolAccount = new InputFormRadioButton();
			this.RadPredefinedAppPoolAccount.Checked = bPredefineAccount;

			this.TxtAppPoolId = new TextBox();
			this.TxtAppPoolId.Text = EvviriaAPPPoolName;		   

		}

	}
}
