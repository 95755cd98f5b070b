/*
 * Holds the server's reply, with its snake_case JSON keys mapped to properties.
 * SendSaveLdapDirToServer checks only ResponseCode, and 1 means success.
 */
using System;
using System.Text.Json.Serialization;

namespace MibeRen.AD.Agent.Config
{
    [Serializable]
    public class CommonApiResponse
    {
        [JsonPropertyName("response_code")]
        public int ResponseCode { get; set; }
        [JsonPropertyName("response_subcode")]
        public int ResponseSubCode { get; set; }
        [JsonPropertyName("response_text")]
        public string ResponseText { get; set; }
        [JsonPropertyName("response_data")]
        public string ResponseData { get; set; }
    }
}
