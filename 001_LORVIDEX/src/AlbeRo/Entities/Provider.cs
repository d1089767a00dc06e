/*
 * Data class for a provider, serialized by Newtonsoft.Json as id, firstname and lastname.
 */
using Newtonsoft.Json;
using System;

namespace AlbeRo.Entities
{
    public class Provider
    {
        [JsonProperty(PropertyName = "id")]
        public System.Guid Id { get; set; }
        [JsonProperty(PropertyName = "firstname")]
        public string Firstname { get; set; }
        [JsonProperty(PropertyName = "lastname")]
        public string Lastname { get; set; }

        /// <summary>
        /// Stores values unchecked; as the only constructor, it removes the implicit parameterless
        /// one.
        /// </summary>
        public Provider(Guid id, string firstname, string lastname)
        {
            Id = id;
            Firstname = firstname;
            Lastname = lastname;

        }
    }
}
