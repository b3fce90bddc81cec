/*
 * Sends analytics events through JAHelper.Send on thread-pool threads. SendGaEvent queues the work
 * and returns at once, and the worker takes a lock on this instance. Inside the lock,
 * sendGaEventInternal asks buildMetric for the shared Parameters object, fills in the event fields
 * and sends it. buildMetric sets the tracking id, the client id read in the constructor, device
 * details from SystemInfo, and the assembly's version and title.
 */
using JAHelper;
using RemixOSPlayer;
using System;
using System.Threading;

namespace RemixOSPlayer
{
    class GAnalytics
    {
        private const string GA_TRACKING_ID = "UA-XXXXXXXX-X";
        private string mClientID = "";
        private bool isMetricBuilt = false;

        public GAnalytics()
        {
            // Read once per instance; SerialNumber.Get returns an empty string when the id file
            // could not be written, and that empty id is then sent as is.
            mClientID = Utilities.SerialNumber.Get();
        }

        /// <summary>
        /// label and value default to empty strings; the call returns before the event has been
        /// built or sent.
        /// </summary>
        public void SendGaEvent(string category, string action, string label = "", string value = "")
        {
            ThreadPool.QueueUserWorkItem((state) =>
            {
                // Events fill in one shared Parameters object, so they are sent one at a time.
                lock (this)
                {
                    sendGaEventInternal(category, action, label, value);
                }
            });
        }

        private void sendGaEventInternal(string category, string action, string label = "", string value = "")
        {
            // One Parameters object is reused across events, so its event fields are overwritten
            // here on every send; that sharing is why the caller holds the lock.
            Parameters parameters = buildMetric();
            parameters.category = category;
            parameters.action = action;
            parameters.label = label;
            parameters.value = value;

            JAHelper.JAHelper.Send(parameters);
        }

        Parameters cachedParameters = null;
        private Parameters buildMetric()
        {
            if (isMetricBuilt)
            {
                return cachedParameters;
            }

            cachedParameters = new JAHelper.Parameters();
            cachedParameters.sendga = true;
            cachedParameters.trackingid = GA_TRACKING_ID;
            cachedParameters.clientid = mClientID;

            //Device info
            cachedParameters.os = SystemInfo.GetOS();
            cachedParameters.cpu = SystemInfo.GetCPU();
            cachedParameters.gpu = SystemInfo.GetGPU();
            cachedParameters.ram = SystemInfo.GetRAM();
            // Add .NET version to distinguish machines that have no JAHelper's dependencies.
            cachedParameters.dotnetversion = SystemInfo.GetDotNetVersion();

            // Product info.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string version = assembly.GetName().Version.ToString();
            // The assembly version has four parts, such as 1.2.3.4.
            cachedParameters.appversion = version;

            cachedParameters.appid = ((System.Reflection.AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(System.Reflection.AssemblyTitleAttribute), false)).Title;

            return cachedParameters;
        }


    }
}
