/*
 * Code-behind for an admin page that edits the SQL Server connection settings stored on the local
 * SharePoint farm. On first load it fills the server, database, user and password boxes from farm
 * settings through SharepointHelper keys, while postbacks keep what the user typed. Pressing OK
 * trims the inputs and has SharepointHelper.CheckEvviriaDataBase test them with SQL
 * authentication. If that passes, it saves them and returns to the general application settings
 * page; otherwise it shows the error text. CheckDataBase is a separate routine that opens a
 * connection and creates the ConversionTask table when it does not exist.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Evviria.WebReader.Sharepoint.Layouts.Evviria.WebReader.Sharepoint
{
    public partial class AdminSettings : LayoutsPageBase
    {
        /// <summary>
        /// Used only in the existence check; the CREATE TABLE text names the table literally, so
        /// renaming one without the other makes the check and the create disagree.
        /// </summary>
        private static readonly string ConversionTaskTableName = "ConversionTask";
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                this.LabelErrorMessage.Text = "";
                //get value
                try
                {
                    // Any exception while reading settings is swallowed, so the page still renders
                    // with whichever boxes were filled before the failure.
                    SPFarm farm = SPFarm.Local;
                    string dataSource = "";
                    string dataBase = "";
                    string userName = "";
                    string password = "";
                    // Each box is filled only when its setting is found, so a missing setting
                    // leaves that box empty.
                    if (farm.GetSettingValue<string>(SharepointHelper.DataSourceKey, out dataSource))
                    {
                        this.txtSqlIns.Text = dataSource;
                    }
                    if (farm.GetSettingValue<string>(SharepointHelper.DataBaseKey, out dataBase))
                    {
                        this.txtDBName.Text = dataBase;
                    }
                    if (farm.GetSettingValue<string>(SharepointHelper.DataBaseUserNameKey, out userName))
                    {
                        this.txtUser.Text = userName;
                    }
                    if (farm.GetSettingValue<string>(SharepointHelper.DataBaseUserPasswordKey, out password))
                    {
                        this.txtPwd.Text = password;
                    }
                }
                catch (Exception)
                {

                }

            }
        }

        /// <summary>
        /// Returns true only when the connection opens and the create script runs. On either
        /// SqlException the message goes to LabelErrorMessage and false is returned. Null arguments
        /// become empty strings in the connection string.
        /// </summary>
        protected bool CheckDataBase(string dataSource, string dataBase, string user, string password)
        {
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
            connectionBuilder.DataSource = dataSource ?? "";
            connectionBuilder.InitialCatalog = dataBase ?? "";
            connectionBuilder.UserID = user ?? "";
            connectionBuilder.Password = password ?? "";
            string connectionString = connectionBuilder.ConnectionString;
            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try
            {
                sqlConnection.Open();
            }
            catch (SqlException ex)
            {
                this.LabelErrorMessage.Text = ex.Message;
                return false;
            }
            // Closing brackets in the database name are doubled so it stays one bracketed
            // identifier; for example, my]db becomes [my]]db].
            string addTableSql = @"BEGIN USE [" + (dataBase ?? "").Replace("]", "]]") + @"] 
                CREATE TABLE [dbo].[ConversionTask](
	                [TaskID] [nvarchar](256)  NOT NULL,
	                [TaskState] [smallint] NOT NULL,
	                [CreationDate] [datetime] NOT NULL,
	                [ClosedDate] [datetime] NULL,
	                [TaskDescription] [nvarchar](256)  NOT NULL,
                    [LastActivedTime] [datetime] NOT NULL,
	                [TaskHash] [nvarchar](max) NOT NULL,
	                [RetryedTimes] [smallint] NOT NULL,
	                [EnableRetryWihleFailed] [bit] NOT NULL,
	                [TaskType] [smallint] NOT NULL,
                    [ProcessServerUrl] [nvarchar](256) NOT NULL,
	                [LocalCachePath] [nvarchar](256) NOT NULL,
                  CONSTRAINT [PK_ConversionTask] PRIMARY KEY CLUSTERED 
                (
	                [TaskID] ASC
                )WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
                )  ON [PRIMARY]
                
                ALTER TABLE [dbo].[ConversionTask] ADD  CONSTRAINT [DF_ConversionTask_RetryedTimes]  DEFAULT ((0)) FOR [RetryedTimes]
                
                END";
            // The sysobjects check runs in the connection's initial catalog and looks for a user
            // table (type U) of that name, so running this twice leaves an existing table alone.
            addTableSql = "if not exists(select * from sysobjects where name = '"+ConversionTaskTableName+"' and type='U') " + addTableSql;
            SqlCommand sqlCmd = new SqlCommand(addTableSql, sqlConnection);
            try
            {
                sqlCmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                this.LabelErrorMessage.Text = ex.Message;
                return false;
            }
            finally
            {
                // Runs whether the command succeeds or fails; when Open fails, the method has
                // already returned before the command exists.
                sqlCmd.Dispose();
                sqlConnection.Close();
            }
            return true;
        }

        /// <summary>
        /// Settings are saved only after CheckEvviriaDataBase succeeds. Because dataBase is passed
        /// by ref, the saved name is whatever the check leaves in it.
        /// </summary>
        protected void btnOK_Click(object sender, EventArgs e)
        {
            if (Page.IsValid)
            {
                //Test the connection infor.
                try
                {

                    SPFarm farm = SPFarm.Local;
       
                    string dataSource = "";
                    string dataBase = "";
                    string userName = "";
                    string password = "";
                    // Inputs are trimmed, including the password, before both the check and the
                    // save.
                    dataSource = this.txtSqlIns.Text.Trim();
                    dataBase = this.txtDBName.Text.Trim();
                    userName = this.txtUser.Text.Trim();
                    password = this.txtPwd.Text.Trim();
                    string error = "";
                    if (SharepointHelper.CheckEvviriaDataBase(dataSource, ref dataBase, userName, password, SharepointHelper.SqlAuthentication, ref error))
                    {
                        SharepointHelper.UpdateDatabseSettings(dataSource,dataBase,userName,password,SharepointHelper.SqlAuthentication);
                        this.Response.Redirect("/generalapplicationsettings.aspx");
                    }
                    else
                    {
                        // On failure the error text from the check is shown and the page stays
                        // put; nothing is saved.
                        LabelErrorMessage.Text = error;
                        farm.Update();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

            }
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            this.Response.Redirect("/generalapplicationsettings.aspx");
        }

        /// <summary>
        /// Same target as btnCancel_Click, so the base page's cancel handling and the Cancel button
        /// lead to the same place.
        /// </summary>
        public override string PageToRedirectOnCancel
        {
            get
            {
                return "/generalapplicationsettings.aspx";
            }
        }
    }
}
