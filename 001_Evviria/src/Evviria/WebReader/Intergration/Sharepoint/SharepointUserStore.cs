using Evviria.WebReader.Common.Intergration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.Web;

namespace Evviria.WebReader.Intergration.Sharepoint
{
    /// <summary>
    /// The Sharepoint implementation of user store;
    /// </summary>
    public class SharepointUserStore:IUserStore
    {
        #region IUserStore Members

        /// <summary>
        /// Gets current User from the Sharepoint system.
        /// </summary>
        /// <returns>The current sharepoint user</returns>
        public BaseUser GetUser()
        {
            return GetUser(HttpContext.Current);
        }

        /// <summary>
        /// Gets current User from the Sharepoint system.
        /// </summary>
        /// <param name="context">Current HttpContext</param>
        /// <returns>The current user</returns>
        public BaseUser GetUser(HttpContext context)
        {
            // Returns null outside a request, or when no SharePoint web is bound to the request.
            if (context == null)
                return null;
            SharepointUser user = null;
            Microsoft.SharePoint.SPWeb web = SPControl.GetContextWeb(context);
            if (web == null)
                return null;
            // When there is no SPUser for the request, the site's user token is used instead, so a
            // user object is still returned for any request that has a web.
            if (web.CurrentUser != null)
            {
                user = new SharepointUser(web.CurrentUser, context);
            }
            else
            {
                user = new SharepointUser(web.Site.UserToken, context);
            }
            return user;
        }

        #endregion
    }
}
