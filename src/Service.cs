using System;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.Threading;
using WIManager;

namespace WINetwork
{
    /// <summary>
    /// This is a work-item eventing service that listens to work item events raised by Team Foundation Server
    /// and processes the events.
    /// </summary>
    [WebService(Namespace = "http://schemas.microsoft.com/TeamFoundation/2005/06/Services/Notification/03")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]

    public class Service : System.Web.Services.WebService
    {
        /// <summary>
        /// The Notify method that consumes the incoming work item events.
        /// </summary>
        /// <param name="eventXml">The string containing the event details</param>
        [WebMethod]
        [System.Web.Services.Protocols.SoapDocumentMethod("http://schemas.microsoft.com/TeamFoundation/2005/06/Services/Notification/03/Notify", RequestNamespace = "http://schemas.microsoft.com/TeamFoundation/2005/06/Services/Notification/03")]
        public void Notify(string eventXml)
        {
            
            string NetworkModelsXMLPath = Server.MapPath("~/NetworkModels.xml");

            XmlDocument NetworkModels = null;

            try
            {
                NetworkModels = new XmlDocument();
                NetworkModels.Load(NetworkModelsXMLPath);
            }
            catch (Exception)
            {
                // Without the network model settings nothing is processed for this notification,
                // not even the change alert; the fault goes back to the caller.
                throw;
            }

            WINotifyHandler WINotifyHandler = new
                WINotifyHandler(NetworkModels);


            bool Process = false;

            //Manage a multi-threaded scenario: lock the Hierarchy worker thread and release after done
            //Only one instance of this trhead can execute at a time.
            lock (HierarchyWorkerSync)
            {
                if (Application["HierarchyWorkerFlag"] == null)
                {
                    Application["HierarchyWorkerFlag"] = 0;
                }
                // Only the caller that finds the flag at 0 sets it to 1 and runs the update;
                // concurrent callers skip straight to the change alert.
                if ((int)Application["HierarchyWorkerFlag"] == 0)
                {
                    Application["HierarchyWorkerFlag"] = 1;
                    Process = true;
                }
            }

            if (Process)
            {
                string TimeStampsXMLPath = Server.MapPath("~/HWTimeStamp.xml");
                XmlDocument HWTimeStamps = new XmlDocument();
                try
                {
                    HWTimeStamps.Load(TimeStampsXMLPath);
                }
                catch (Exception)
                {
                    // A missing or unreadable timestamp file is treated as an empty TimeStamps
                    // document rather than stopping the run.
                    HWTimeStamps.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8"" ?><TimeStamps/>");
                }
                try
                {
                    WINotifyHandler.ProcessHierarchyWorkers(eventXml, HWTimeStamps, TimeStampsXMLPath);
                }
                finally
                {
                    //Release this lock so that it the next notification can be processed.
                    lock (HierarchyWorkerSync)
                    {
                        // The flag is cleared only after this pause, so notifications arriving within
                        // half a second of a finished run skip the hierarchy update.
                        Thread.Sleep(500);
                        Application["HierarchyWorkerFlag"] = 0;
                    }
                }
            }
            // Runs for every notification, whether or not this call performed the hierarchy
            // update.
            WINotifyHandler.ProcessWIChangedAlert(eventXml);          
        }

        /// <summary>
        /// Static, so every Service instance shares one lock around the application-wide flag.
        /// </summary>
        static readonly object HierarchyWorkerSync = new object();
        public Service()
        {
        }
    }
}
