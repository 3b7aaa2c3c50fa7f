/*
 * Prism event that carries an UpdatePin object, which bundles a title, URL, node id and an
 * IsInsert flag.
 */
using Prism.Events;

namespace midafen
{
    public class UpdatePin
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public int NodeId { get; set; }
        public bool IsInsert { get; set; }
   }
    public class UpdatePinEvent : PubSubEvent<UpdatePin>
    {
        public UpdatePinEvent() { }
    }
}
