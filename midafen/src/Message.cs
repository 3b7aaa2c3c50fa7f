using System;
using System.Runtime.Serialization;

namespace midafen
{
    /// <summary>
    /// The short member names "a", "d" and "c" are the serialized keys, so web content must send
    /// exactly these.
    /// </summary>
    [DataContract]
    public class Message
    {
        [DataMember(Name = "a")]
        public string Action { get; set; }    //action to be performed, c.r. Action.cs

        [DataMember(Name = "d")]
        public Link Data { get; set; }   //A link, can be to a html page a uri or a file

        [DataMember(Name = "c")]
        public string Callback { get; set; } //callback Javascript method

        public Message()
        {
        }
    }

    /// <summary>
    /// Link has no contract attributes, so its lowercase property names are themselves the keys;
    /// renaming one changes the format.
    /// </summary>
    public class Link
    {
        public int nodeid { get; set; }
        public string title { get; set; }
        public string href { get; set; }
        public string target { get; set; }
    }
}
