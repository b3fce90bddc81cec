// Stand-in for JAHelper, the maker's analytics library: Send sends nothing and writes one line per
// event to standard output.
using System;

namespace JAHelper
{
    public class Parameters
    {
        public bool sendga;
        public string trackingid;
        public string clientid;
        public string os;
        public string cpu;
        public string gpu;
        public string ram;
        public string dotnetversion;
        public string appversion;
        public string appid;
        public string category;
        public string action;
        public string label;
        public string value;
    }

    public static class JAHelper
    {
        public static void Send(Parameters parameters)
        {
            Console.WriteLine("analytics event: clientid={0} os={1} cpu={2} category={3} action={4} label={5} value={6}",
                parameters.clientid, parameters.os, parameters.cpu, parameters.category, parameters.action,
                parameters.label, parameters.value);
        }
    }
}
