using System.Net.Mail;
using System.Xml;

namespace WIManager
{
    /// <summary>
    /// Runs the hierarchy update and the change alert for the network model of an event's project.
    /// </summary>
    public class WINotifyHandler
    {
        XmlDocument NetworkModels;

        public WINotifyHandler(XmlDocument NetworkModels)
        {
            this.NetworkModels = NetworkModels;
        }

        /// <summary>
        /// Stamps each node of the event's area path, from the project down, with the work item's
        /// changed date, then saves the time stamps.
        /// </summary>
        public void ProcessHierarchyWorkers(string eventXml, XmlDocument HWTimeStamps, string TimeStampsXMLPath)
        {
            XmlDocument Event = new XmlDocument();
            Event.LoadXml(eventXml);
            if (Find(NetworkModels, "NetworkModel", "Project", Event.SelectSingleNode("//PortfolioProject").InnerText) == null)
            {
                return;
            }
            string Changed = Event.SelectSingleNode("//Field[ReferenceName='System.ChangedDate']/NewValue").InnerText;
            string Node = "";
            foreach (string Part in Event.SelectSingleNode("//AreaPath").InnerText.Trim('\\').Split('\\'))
            {
                Node += "\\" + Part;
                XmlElement TimeStamp = Find(HWTimeStamps, "TimeStamp", "Node", Node);
                if (TimeStamp == null)
                {
                    TimeStamp = (XmlElement)HWTimeStamps.DocumentElement.AppendChild(HWTimeStamps.CreateElement("TimeStamp"));
                    TimeStamp.SetAttribute("Node", Node);
                }
                TimeStamp.SetAttribute("Changed", Changed);
            }
            HWTimeStamps.Save(TimeStampsXMLPath);
        }

        /// <summary>
        /// Mails the event's changed fields, a line each, from the network model's AlertFrom to its AlertTo.
        /// </summary>
        public void ProcessWIChangedAlert(string eventXml)
        {
            XmlDocument Event = new XmlDocument();
            Event.LoadXml(eventXml);
            XmlElement NetworkModel = Find(NetworkModels, "NetworkModel", "Project", Event.SelectSingleNode("//PortfolioProject").InnerText);
            if (NetworkModel == null)
            {
                return;
            }
            string Body = "";
            foreach (XmlNode Field in Event.SelectNodes("//ChangedFields//Field"))
            {
                Body += Field["Name"].InnerText + ": " + Field["OldValue"].InnerText + " -> " + Field["NewValue"].InnerText + "\r\n";
            }
            using (SmtpClient Client = new SmtpClient())
            {
                Client.Send(NetworkModel.GetAttribute("AlertFrom"), NetworkModel.GetAttribute("AlertTo"), Event.SelectSingleNode("//Title").InnerText, Body);
            }
        }

        /// <summary>
        /// The element named Name under the root of Document whose Attribute is Value, or null.
        /// </summary>
        static XmlElement Find(XmlDocument Document, string Name, string Attribute, string Value)
        {
            foreach (XmlElement Element in Document.DocumentElement.SelectNodes(Name))
            {
                if (Element.GetAttribute(Attribute) == Value)
                {
                    return Element;
                }
            }
            return null;
        }
    }
}
