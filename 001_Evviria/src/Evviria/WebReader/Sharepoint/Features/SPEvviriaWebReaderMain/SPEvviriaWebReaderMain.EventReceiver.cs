using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using Evviria.WebReader.Intergration.Sharepoint.Helper;

namespace Evviria.WebReader.Sharepoint.Features.SPEvviriaWebReaderMain
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("cf00e7a9-a555-49b3-9247-5b0b898d861a")]
    public class SPEvviriaWebReaderMainEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// DOCICON.XML is shared by the whole farm server, so a copy is made first to let the
        /// earlier mappings be restored.
        /// </summary>
        private void InstallEvviriaIcon()
        {

            string xmlMappingsPath = SPUtility.GetGenericSetupPath(
                @"TEMPLATE\XML\DOCICON.XML");

            string xmlMappingsPath_Evviria_Backup = SPUtility.GetGenericSetupPath(
                @"TEMPLATE\XML\DOCICON_EvviriaBackup.XML");

            string evviriaIconFileName = "foxitpdficon.png";


            XmlDocument xmlInfo = new XmlDocument();

            try
            {
                // The backup is overwritten on each run, so it holds the file from just before the
                // latest run.
                File.Copy(xmlMappingsPath, xmlMappingsPath_Evviria_Backup, true);
                xmlInfo.Load(xmlMappingsPath);
                // Look for PDF icon setting. If it does not exist, we need to create it.
                XmlNode pdfIconNode =
                    xmlInfo.SelectSingleNode("//Mapping[@Key='pdf']");

                // Only the first pdf Mapping is used; any others are left unchanged.
                if (pdfIconNode == null)
                {
                    // No existing PDF mapping found. We will insert one.

                    // Create the Mapping Node.
                    pdfIconNode = xmlInfo.CreateElement("Mapping");
                    XmlAttribute attribute = null;

                    // Add the Key attribute.
                    attribute = xmlInfo.CreateAttribute("Key");
                    attribute.Value = "pdf";
                    pdfIconNode.Attributes.SetNamedItem(attribute);

                    // Add the Value attribute.
                    attribute = xmlInfo.CreateAttribute("Value");
                    attribute.Value = evviriaIconFileName;
                    pdfIconNode.Attributes.SetNamedItem(attribute);

                    // Here we can insert the newly created Mapping Node.
                    // We have to insert it under the ByExtension XML element.
                    XmlNode targetNode =
                        xmlInfo.SelectSingleNode("//DocIcons//ByExtension");

                    // With no ByExtension element the new mapping is dropped, yet the file is
                    // still saved.
                    if (targetNode != null)
                    {
                        targetNode.AppendChild(pdfIconNode);
                    }
                }
                else
                {
                    // Mapping for PDF already exists. Let's just change it.
                    if (pdfIconNode.Attributes["Value"] != null)
                    {
                        pdfIconNode.Attributes["Value"].Value = evviriaIconFileName;
                    }
                    else
                    {
                        XmlAttribute attribute = null;
                        attribute = xmlInfo.CreateAttribute("Value");
                        attribute.Value = evviriaIconFileName;
                        pdfIconNode.Attributes.SetNamedItem(attribute);
                    }
                }

                // Save the changes into the mappings XML file.
                xmlInfo.Save(xmlMappingsPath);
            }
            catch (Exception ex)
            {
                SharepointHelper.LogToSharepoint("SPEvviriaWebReaderMainEventReceiver", TraceSeverity.High, EventSeverity.Error, "Install Evviria icon failed:" + ex.Message);
            }
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {

        }
    }
}
