/*
 * Holds an error payload with a numeric code, a message and an owner, each mapped by
 * Newtonsoft.Json to a lowercase JSON key of the same name.
 */
#nullable disable
using Newtonsoft.Json;

namespace Recipes
{
    class ErrorResponse
    {
        private int code;
        private string message;
        private string owner;
        [JsonProperty("code")]
        public int Code
        {
            get { return code; }
            set { code = value; }
        }
        [JsonProperty("message")]
        public string Message
        {
            get { return message; }
            set { message = value; }
        }
        [JsonProperty("owner")]
        public string Owner
        {
            get { return owner; }
            set { owner = value; }
        }
    }
}
