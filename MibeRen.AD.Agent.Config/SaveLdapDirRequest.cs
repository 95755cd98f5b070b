/*
 * Holds the registration payload that SendSaveLdapDirToServer serializes and posts to
 * SaveLdapDirectory.
 */
using System;
using System.Text.Json.Serialization;

namespace MibeRen.AD.Agent.Config
{
    [Serializable]
    public class SaveLdapDirRequest
    {
        public int Id { get; set; }

        public string DirectoryName { get; set; }

        public string ApplicationId { get; set; }

        public string ApplicationKey { get; set; }

        /// <summary>
        /// Properties without JsonPropertyName keep their C# names under the sender's options, so
        /// the keys mix cases, such as ApplicationId next to serverIP.
        /// </summary>
        [JsonPropertyName("serverIP")]
        public string ServerIP { get; set; }

        public string BaseDN { get; set; }

        public int SrcUserId { get; set; }

        public bool CustomAttribute { get; set; }

        public string EncryptionKey { get; set; }

        [JsonPropertyName("systemName")]
        public string SystemName { get; set; }

        [JsonPropertyName("ldapSignalStatus")]
        public int LdapSignalStatus { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; }

        public int isDebugEnabled { get; set; }
    }
}
