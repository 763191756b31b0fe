// Stands in for SharePoint 2010's feature receivers and activated features. Features are read from
// the hive's TEMPLATE\FEATURES\<folder>\feature.xml; Enable-SPFeature / Disable-SPFeature
// (Microsoft.SharePoint.PowerShell) activate them on the farm and call their receiver.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }

    public sealed class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeature feature)
        {
            Feature = feature;
        }

        public SPFeature Feature { get; private set; }
    }

    public sealed class SPFeature
    {
        internal SPFeature(Guid definitionId, object parent)
        {
            DefinitionId = definitionId;
            Parent = parent;
        }

        public Guid DefinitionId { get; private set; }

        /// <summary>What the feature is activated on (the farm, for farm features).</summary>
        public object Parent { get; private set; }
    }

    /// <summary>A feature.xml of the hive.</summary>
    internal sealed class SPFeatureDefinitionFile
    {
        public Guid Id;
        public string Folder;
        public string Scope;
        public string ReceiverAssembly;
        public string ReceiverClass;

        /// <summary>The feature whose folder name or id is given; null when the hive has none.</summary>
        public static SPFeatureDefinitionFile Find(string identity)
        {
            string features = SPUtility.GetGenericSetupPath("TEMPLATE\\FEATURES");
            if (!Directory.Exists(features))
            {
                return null;
            }
            foreach (string dir in Directory.GetDirectories(features))
            {
                string file = Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), "feature.xml", StringComparison.OrdinalIgnoreCase));
                if (file == null)
                {
                    continue;
                }
                XElement x = XElement.Load(file);
                SPFeatureDefinitionFile def = new SPFeatureDefinitionFile
                {
                    Id = new Guid((string)x.Attribute("Id")),
                    Folder = Path.GetFileName(dir),
                    Scope = (string)x.Attribute("Scope") ?? "Farm",
                    ReceiverAssembly = (string)x.Attribute("ReceiverAssembly"),
                    ReceiverClass = (string)x.Attribute("ReceiverClass")
                };
                Guid id;
                if (string.Equals(def.Folder, identity, StringComparison.OrdinalIgnoreCase) || (Guid.TryParse(identity, out id) && id == def.Id))
                {
                    return def;
                }
            }
            return null;
        }

        /// <summary>An instance of the receiver class, loaded by the assembly's simple name; null when there is none.</summary>
        public SPFeatureReceiver CreateReceiver()
        {
            if (string.IsNullOrEmpty(ReceiverClass) || string.IsNullOrEmpty(ReceiverAssembly))
            {
                return null;
            }
            System.Reflection.Assembly asm = TypeResolver.FindAssembly(ReceiverAssembly.Split(',')[0].Trim());
            Type type = asm == null ? null : asm.GetType(ReceiverClass, false);
            if (type == null)
            {
                throw new SPException("The feature receiver " + ReceiverClass + " was not found in " + ReceiverAssembly + ".");
            }
            return (SPFeatureReceiver)Activator.CreateInstance(type);
        }
    }
}
