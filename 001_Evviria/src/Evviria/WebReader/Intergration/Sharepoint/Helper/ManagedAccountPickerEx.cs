/*
 * Runs the control's init step inside its constructor, then preselects the first list item when
 * there is one; an empty list leaves the selection unchanged.
 */
using System;
using Microsoft.SharePoint.WebControls;

namespace Evviria.WebReader.Intergration.Sharepoint.Helper
{
    /// <summary>
    /// Extensive ManagedAccountPicker control
    /// </summary>
    public class ManagedAccountPickerEx : ManagedAccountPicker
    {
        public ManagedAccountPickerEx()
            : base()
        {
            OnInit(EventArgs.Empty);
            if (Items.Count > 0)
            {
                base.SelectedValue = Items[0].Value;
            }
        }
    }
}
