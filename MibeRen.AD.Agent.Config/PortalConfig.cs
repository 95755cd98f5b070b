/*
 * Holds the portal settings that are written to and read from RDPServerConfig.json.
 * CompanyHostName is derived again from ServerURL on every save.
 */
using System;

namespace MibeRen.AD.Agent.Config
{
    [Serializable]
    public class PortalConfig
    {
        public string ApplicationId
        {
            get; set;
        }
        public string ApplicationKey
        {
            get; set;
        }
        public string CompanyHostName
        {
            get; set;
        }
        public string ServerURL
        {
            get; set;
        }
    }
}
