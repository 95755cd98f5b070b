// Stand-in for Active Directory: the current domain and its domain controller.
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        /// <summary>The DNS name, from the DC parts of the domain root.</summary>
        public string Name { get; private set; }

        public static Domain GetCurrentDomain() => new Domain
        {
            Name = string.Join(".", Directory.Root.Dn.Split(',').Select(part => part.Trim().Substring(3)))
        };

        public DomainController FindDomainController() => new DomainController { Name = Environment.MachineName + "." + Name };
    }

    public class DomainController
    {
        public string Name { get; internal set; }

        public long HighestCommittedUsn => Directory.HighestUsn;
    }
}
